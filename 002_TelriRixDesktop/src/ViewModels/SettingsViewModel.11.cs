using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TelriRix.Application.DTOs;
using TelriRix.Desktop.ViewModels.Settings;
using TelriRix.Domain.Enums;

namespace TelriRix.Desktop.ViewModels;

public partial class SettingsViewModel : ObservableObject
{
    // Priority fonts (must be first)
    private static readonly string[] PreferredThemeFonts =
    [
        "Inter",
        "Arial",
        "Helvetica",
        "Verdana",
        "Georgia",
        "Times New Roman",
        "Trebuchet MS",
        "Segoe UI"
    ];

    [ObservableProperty]
    private string? _themeDraftMainTextShadowColorHex;
    /// <summary>
    /// The hex-to-Color and Color-to-hex handlers update each other. SyncHexToColor and
    /// SyncColorToHex must stop when the value is unchanged, or the pair would update itself
    /// without end.
    /// </summary>
    partial void OnThemeDraftMainTextShadowColorHexChanged(string? value)
    {
        SyncHexToColor(value, c => ThemeDraftMainTextShadowColor = c);
    }

    [ObservableProperty]
    private string? _themeDraftReferenceStripStyle;
    /// <summary>
    /// The visibility of the strip editors depends on the style, so every dependent Show flag is
    /// raised when it changes.
    /// </summary>
    partial void OnThemeDraftReferenceStripStyleChanged(string? value)
    {
        OnPropertyChanged(nameof(ShowReferenceStripColors));
        OnPropertyChanged(nameof(ShowReferenceStripSolidColor));
        OnPropertyChanged(nameof(ShowReferenceStripGradientColors));
        OnPropertyChanged(nameof(ShowReferenceStripSecondary));
        OnPropertyChanged(nameof(ShowReferenceStripDirection));
        OnPropertyChanged(nameof(ShowReferenceStripPerCornerRadius));
    }

    [ObservableProperty]
    private string? _themeDraftReferenceStripPrimaryHex;
    partial void OnThemeDraftReferenceStripPrimaryHexChanged(string? value)
    {
        SyncHexToColor(value, c => ThemeDraftReferenceStripPrimaryColor = c);
    }

    [ObservableProperty]
    private string? _themeDraftReferenceStripSecondaryHex;
    partial void OnThemeDraftReferenceStripSecondaryHexChanged(string? value)
    {
        SyncHexToColor(value, c => ThemeDraftReferenceStripSecondaryColor = c);
    }

    [ObservableProperty]
    private string? _themeDraftReferenceStripGradientDirection;
    partial void OnThemeDraftReferenceStripGradientDirectionChanged(string? value)
    {
        // Invalidate angle computed property
        OnPropertyChanged(nameof(ThemeDraftReferenceStripGradientAngle));
    }

    [ObservableProperty]
    private bool _themeDraftReferenceStripRadiusUnlinked;
    /// <summary>
    /// Unlinking the radius switches between a single radius and per-corner editing.
    /// </summary>
    partial void OnThemeDraftReferenceStripRadiusUnlinkedChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowReferenceStripPerCornerRadius));
    }

    [ObservableProperty]
    private string? _themeDraftReferenceStripBorderHex;
    partial void OnThemeDraftReferenceStripBorderHexChanged(string? value)
    {
        SyncHexToColor(value, c => ThemeDraftReferenceStripBorderColor = c);
    }

    [ObservableProperty]
    private string? _themeDraftReferenceShadowColorHex;
    partial void OnThemeDraftReferenceShadowColorHexChanged(string? value)
    {
        SyncHexToColor(value, c => ThemeDraftReferenceShadowColor = c);
    }

    [ObservableProperty]
    private bool _themeDraftReferenceEnabled;
    /// <summary>
    /// Lyrics reference format options are shown only when the reference is enabled.
    /// </summary>
    partial void OnThemeDraftReferenceEnabledChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowLyricsReferenceFormatOptions));
    }

    [ObservableProperty]
    private string? _themeDraftLyricsReferenceFormat;
    /// <summary>
    /// The canvas state includes the lyrics reference format, so the preview must refresh when it
    /// changes.
    /// </summary>
    partial void OnThemeDraftLyricsReferenceFormatChanged(string? value)
    {
        OnPropertyChanged(nameof(ThemeDraftCanvasState));
    }

    [ObservableProperty]
    private Guid? _activeVerseThemeId;
    partial void OnActiveVerseThemeIdChanged(Guid? value)
    {
        OnPropertyChanged(nameof(SelectedVerseThemePreset));
        // The collections are refreshed before the suppression check. This keeps per-type lists
        // current even during load and post-save syncs.
        RefreshThemeCollections();
        // While suppressed, as during SaveAsync's own assignment persistence, no dirty mark, event
        // or queued save is raised. This avoids a second write of the same ids.
        if (_suppressAssignmentTracking)
        {
            return;
        }

        MarkThemeAssignmentsDirty();
        ThemeSelectionChanged?.Invoke(this, EventArgs.Empty);
        // The save is queued rather than awaited. Rapid changes may be combined, and
        // SaveThemeDraft cancels a pending one.
        QueueThemeAssignmentSave();
    }

    [ObservableProperty]
    private Guid? _activeQuoteThemeId;
    partial void OnActiveQuoteThemeIdChanged(Guid? value)
    {
        OnPropertyChanged(nameof(SelectedQuoteThemePreset));
        RefreshThemeCollections();
        if (_suppressAssignmentTracking)
        {
            return;
        }

        MarkThemeAssignmentsDirty();
        ThemeSelectionChanged?.Invoke(this, EventArgs.Empty);
        QueueThemeAssignmentSave();
    }

    [ObservableProperty]
    private Guid? _activeLyricsThemeId;
    partial void OnActiveLyricsThemeIdChanged(Guid? value)
    {
        OnPropertyChanged(nameof(SelectedLyricsThemePreset));
        RefreshThemeCollections();
        if (_suppressAssignmentTracking)
        {
            return;
        }

        MarkThemeAssignmentsDirty();
        ThemeSelectionChanged?.Invoke(this, EventArgs.Empty);
        QueueThemeAssignmentSave();
    }

    [ObservableProperty]
    private Color _themeDraftMainTextColor = Colors.White;
    /// <summary>
    /// Main text and reference colors sync without alpha, while strip, background and shadow colors
    /// keep alpha. Re-entering an opaque color's hex therefore round-trips.
    /// </summary>
    partial void OnThemeDraftMainTextColorChanged(Color value) =>
        SyncColorToHex(value, h => ThemeDraftMainTextColorHex = h);

    [ObservableProperty]
    private Color _themeDraftReferenceColor = Colors.White;
    partial void OnThemeDraftReferenceColorChanged(Color value) =>
        SyncColorToHex(value, h => ThemeDraftReferenceColorHex = h);

    [ObservableProperty]
    private Color _themeDraftBackgroundPrimaryColor = Colors.Transparent;
    /// <summary>
    /// These colors default to Transparent. SaveAsync stores Transparent as null rather than as a
    /// hex value.
    /// </summary>
    partial void OnThemeDraftBackgroundPrimaryColorChanged(Color value) =>
        SyncColorToHexWithAlpha(value, h => ThemeDraftBackgroundPrimaryHex = h);

    [ObservableProperty]
    private Color _themeDraftBackgroundSecondaryColor = Colors.Transparent;
    partial void OnThemeDraftBackgroundSecondaryColorChanged(Color value) =>
        SyncColorToHexWithAlpha(value, h => ThemeDraftBackgroundSecondaryHex = h);

    [ObservableProperty]
    private Color _themeDraftBackgroundOverlayColor = Colors.Transparent;
    partial void OnThemeDraftBackgroundOverlayColorChanged(Color value) =>
        SyncColorToHexWithAlpha(value, h => ThemeDraftBackgroundOverlayColorHex = h);

    [ObservableProperty]
    private Color _themeDraftMainTextStripPrimaryColor = Colors.Transparent;
    partial void OnThemeDraftMainTextStripPrimaryColorChanged(Color value) =>
        SyncColorToHexWithAlpha(value, h => ThemeDraftMainTextStripPrimaryHex = h);

    [ObservableProperty]
    private Color _themeDraftMainTextStripSecondaryColor = Colors.Transparent;
    partial void OnThemeDraftMainTextStripSecondaryColorChanged(Color value) =>
        SyncColorToHexWithAlpha(value, h => ThemeDraftMainTextStripSecondaryHex = h);

    [ObservableProperty]
    private Color _themeDraftMainTextStripBorderColor = Colors.Transparent;
    partial void OnThemeDraftMainTextStripBorderColorChanged(Color value) =>
        SyncColorToHexWithAlpha(value, h => ThemeDraftMainTextStripBorderHex = h);

    [ObservableProperty]
    private Color _themeDraftReferenceStripPrimaryColor = Colors.Transparent;
    partial void OnThemeDraftReferenceStripPrimaryColorChanged(Color value) =>
        SyncColorToHexWithAlpha(value, h => ThemeDraftReferenceStripPrimaryHex = h);

    [ObservableProperty]
    private Color _themeDraftReferenceStripSecondaryColor = Colors.Transparent;
    partial void OnThemeDraftReferenceStripSecondaryColorChanged(Color value) =>
        SyncColorToHexWithAlpha(value, h => ThemeDraftReferenceStripSecondaryHex = h);

    [ObservableProperty]
    private Color _themeDraftReferenceStripBorderColor = Colors.Transparent;
    partial void OnThemeDraftReferenceStripBorderColorChanged(Color value) =>
        SyncColorToHexWithAlpha(value, h => ThemeDraftReferenceStripBorderHex = h);

    [ObservableProperty]
    private Color _themeDraftMainTextShadowColor = Colors.Transparent;
    partial void OnThemeDraftMainTextShadowColorChanged(Color value) =>
        SyncColorToHexWithAlpha(value, h => ThemeDraftMainTextShadowColorHex = h);

    [ObservableProperty]
    private Color _themeDraftReferenceShadowColor = Colors.Transparent;
    partial void OnThemeDraftReferenceShadowColorChanged(Color value) =>
        SyncColorToHexWithAlpha(value, h => ThemeDraftReferenceShadowColorHex = h);

    [ObservableProperty]
    private Color _emptyStageBackgroundColor = Colors.Black;
    partial void OnEmptyStageBackgroundColorChanged(Color value) =>
        SyncColorToHexWithAlpha(value, h => EmptyStageBackgroundColorHex = h);

    [ObservableProperty]
    private Color _emptyStageBackgroundGradientStartColor = Colors.Black;
    partial void OnEmptyStageBackgroundGradientStartColorChanged(Color value) =>
        SyncColorToHexWithAlpha(value, h => EmptyStageBackgroundGradientStartHex = h);

    [ObservableProperty]
    private Color _emptyStageBackgroundGradientEndColor = Colors.Black;
    partial void OnEmptyStageBackgroundGradientEndColorChanged(Color value) =>
        SyncColorToHexWithAlpha(value, h => EmptyStageBackgroundGradientEndHex = h);

    // Theme Editor Zoom Commands
    [RelayCommand]
    private void SetThemeEditorTarget(string? targetName)
    {
        // Unknown or blank target names are ignored, and the current target is kept. The parse is
        // case-sensitive.
        if (!string.IsNullOrWhiteSpace(targetName) && Enum.TryParse<ThemeEditorTarget>(targetName, out var target))
            ThemeEditorTarget = target;
    }

    [RelayCommand]
    private void ZoomIn() => ThemeEditorZoom *= 1.25;

    [RelayCommand]
    private void ZoomOut() => ThemeEditorZoom /= 1.25;

    [RelayCommand]
    private void ResetThemeEditorZoom() => ThemeEditorZoom = 1.0;

    [RelayCommand]
    private async Task LoadAsync()
    {
        var tenantId = GetActiveTenantId();
        var settings = await _settingsService.GetAsync(tenantId);

        LanguageCode = settings.LanguageCode;
        // The voice is resolved in this order: the saved voice code, then the first voice for the
        // saved language, then the first option. It is null only when there are no options, which
        // makes SaveAsync refuse to save.
        SelectedLanguageVoice = _languageVoiceOptions.FirstOrDefault(x => x.Code == settings.SelectedTtsVoice)
            ?? _languageVoiceOptions.FirstOrDefault(x => x.LanguageCode == settings.LanguageCode)
            ?? _languageVoiceOptions.FirstOrDefault();
        ApplyTransliterationMode(settings.TransliterationMode);
        DiacriticsEnabled = settings.DiacriticsEnabled;
        VerseAccentColor = settings.VerseAccentColorHex;
        VerseAccentSecondaryColor = settings.VerseAccentSecondaryColorHex;
        VerseThemeTag = settings.VerseThemeTag;
        VerseThemeColorHex = settings.VerseThemeColor;
        BackgroundColor = settings.BackgroundColorHex;
        LyricsInAccentColor = settings.LyricsInAccentColorHex;
        LyricsOutAccentColor = settings.LyricsOutAccentColorHex;
        QuoteTag1 = settings.QuoteTag1;
        QuoteTag2 = settings.QuoteTag2;
        QuoteTag3 = settings.QuoteTag3;
        QuoteTag1ColorHex = settings.QuoteTag1Color;
        QuoteTag2ColorHex = settings.QuoteTag2Color;
        QuoteTag3ColorHex = settings.QuoteTag3Color;
        // A missing accent color falls back to "#4CAF50".
        AccentColor = settings.AccentColorHex ?? "#4CAF50";
        // The font match ignores case. With no match, "Inter" is required to exist among the
        // options; First throws if it does not.
        SelectedFont = _fontOptions.FirstOrDefault(option => string.Equals(option.FontFamilyName, settings.FontFamily, StringComparison.OrdinalIgnoreCase))
            ?? _fontOptions.First(option => option.FontFamilyName == "Inter");
        ReferenceFontSize = settings.ReferenceFontSize;
        ReferenceVerticalOffset = settings.ReferenceVerticalOffset;
        UppercaseMoshesh = settings.UppercaseMoshesh;
        UseParenthesesNotBrackets = settings.UseParenthesesNotBrackets;
        EnglishPunctuationSpacingFix = settings.EnglishPunctuationSpacingFix;

        AppUiScale = settings.AppUiScale;

        BlockTranslationOnError = settings.BlockTranslationOnError;
        RequireConfirmationBeforeTranslate = settings.RequireConfirmationBeforeTranslate;
        TranslationNormalization = settings.TranslationNormalization;
        SaveNormalizedVerse = settings.SaveNormalizedVerse;
        FontBold = settings.FontBold;
        FontItalic = settings.FontItalic;
        FontUnderline = settings.FontUnderline;
        FontStrikethrough = settings.FontStrikethrough;

        ImageBackgroundPath = settings.ImageBackgroundPath;
        ImageOpacity = settings.ImageOpacity;
        ImageStretch = settings.ImageStretch;
        ImageOffsetX = settings.ImageOffsetX;
        ImageOffsetY = settings.ImageOffsetY;
        ImageScale = settings.ImageScale;
        VideoBackgroundPath = settings.VideoBackgroundPath;
        VideoAutoMute = settings.VideoAutoMute;
        IsProjectionWindowOpenAtStartup = settings.IsProjectionWindowOpenAtStartup;
        RestorePreviousControlSize = settings.RestorePreviousControlSize;
        RestoreLivePresentationOnStartup = settings.RestoreLivePresentationOnStartup;
        // A saved display key that is no longer connected falls back to the first available
        // display.
        SelectedDisplayDevice = DisplayOptions.FirstOrDefault(x => x.Key == settings.SelectedDisplayDeviceKey)
             ?? DisplayOptions.FirstOrDefault();
        BackgroundOpacity = settings.BackgroundOpacity;
        BackgroundAnimationSpeed = settings.BackgroundAnimationSpeed;
        BackgroundGradientStartColor = settings.BackgroundGradientStartColorHex;
        BackgroundGradientEndColor = settings.BackgroundGradientEndColorHex;
        BackgroundGradientAngle = settings.BackgroundGradientAngle;
        LiveEcho = settings.LiveEcho;
        LiveTranslate = settings.LiveTranslate;
        AutoProject = settings.AutoProject;
        AutoProjectGestureThresholdSeconds = settings.AutoProjectGestureThresholdSeconds;
        AutoProjectMinInterval = settings.AutoProjectMinInterval;
        AutoTriggerOnUserSpeaking = settings.AutoTriggerOnUserSpeaking;
        TouchArea07TapBehavior = settings.TouchArea07TapBehavior;
        TouchArea07LongPressBehavior = settings.TouchArea07LongPressBehavior;
        TouchArea07LongPressThresholdMs = settings.TouchArea07LongPressThresholdMs;
        AutoTriggerOnUserSpeakingTimeSec = settings.AutoTriggerOnUserSpeakingTimeSec;
        AutoShowReferenceAfterTranslation = settings.AutoShowReferenceAfterTranslation;
        ShowAllQueuedTranslations = settings.ShowAllQueuedTranslations;
        AutoAdvanceToNextVerse = settings.AutoAdvanceToNextVerse;
        IsLiveVerseInformationEnabled = settings.IsLiveVerseInformationEnabled;
        // Any value other than "Reference" is loaded as the fixed highlight mode.
        IsDiacriticsReferenceMode = settings.HighlightDiacritics == "Reference";
        SelectedHighlightColor = _highlightColorOptions.FirstOrDefault(x => x.Key == settings.HighlightColor)
            ?? _highlightColorOptions.First();
        PhoneticEngine = settings.PhoneticEngine;
        VerseTranslationPipeline = settings.VerseTranslationPipeline;
        // The draft text colors are seeded from the verse accent and quote tag 1 colors, not from
        // separate theme fields. Invalid or missing hex uses the given fallback.
        ThemeDraftMainTextColor = ColorFromHex(settings.VerseAccentColorHex, Colors.White);
        ThemeDraftReferenceColor = ColorFromHex(settings.QuoteTag1Color, Color.FromRgb(139, 197, 255));
        ThemeDraftBackgroundPrimaryColor = ColorFromHex(settings.ThemeBackgroundPrimaryColorHex, Colors.Transparent);
        ThemeDraftBackgroundSecondaryColor = ColorFromHex(settings.ThemeBackgroundSecondaryColorHex, Colors.Transparent);
        ThemeDraftBackgroundOverlayColor = ColorFromHex(settings.ThemeBackgroundOverlayColorHex, Colors.Transparent);
        ThemeDraftMainTextStripPrimaryColor = ColorFromHex(settings.ThemeMainTextStripPrimaryColorHex, Colors.Transparent);
        ThemeDraftMainTextStripSecondaryColor = ColorFromHex(settings.ThemeMainTextStripSecondaryColorHex, Colors.Transparent);
        ThemeDraftMainTextStripBorderColor = ColorFromHex(settings.ThemeMainTextStripBorderColorHex, Colors.Transparent);
        ThemeDraftReferenceStripPrimaryColor = ColorFromHex(settings.ThemeReferenceStripPrimaryColorHex, Colors.Transparent);
        ThemeDraftReferenceStripSecondaryColor = ColorFromHex(settings.ThemeReferenceStripSecondaryColorHex, Colors.Transparent);
        ThemeDraftReferenceStripBorderColor = ColorFromHex(settings.ThemeReferenceStripBorderColorHex, Colors.Transparent);
        ThemeDraftMainTextShadowColor = ColorFromHex(settings.ThemeMainTextShadowColorHex, Colors.Transparent);
        ThemeDraftReferenceShadowColor = ColorFromHex(settings.ThemeReferenceShadowColorHex, Colors.Transparent);

        // Assigning the ids here runs their change handlers, which can mark assignments dirty and
        // queue a save during load unless tracking is suppressed.
        ActiveVerseThemeId = settings.ActiveVerseThemeId;
        ActiveQuoteThemeId = settings.ActiveQuoteThemeId;
        ActiveLyricsThemeId = settings.ActiveLyricsThemeId;
        EmptyStageBackgroundColor = ColorFromHex(settings.EmptyStageBackgroundColorHex, Colors.Black);
        EmptyStageBackgroundGradientStartColor = ColorFromHex(settings.EmptyStageBackgroundGradientStartColorHex, Colors.Black);
        EmptyStageBackgroundGradientEndColor = ColorFromHex(settings.EmptyStageBackgroundGradientEndColorHex, Colors.Black);
        EmptyStageBackgroundImagePath = settings.EmptyStageBackgroundImagePath;
        EmptyStageBackgroundType = settings.EmptyStageBackgroundType;
        EmptyStageBackgroundGradientAngle = settings.EmptyStageBackgroundGradientAngle;
        TranslationServiceType = settings.TranslationServiceType;
        TranslationEndpoint = settings.TranslationEndpoint;
        GeminiApiKey = settings.GeminiApiKey;
        GeminiModel = settings.GeminiModel;
        // The preview refresh comes after all draft colors and assignments are set, so it renders
        // once with the final state.
        RefreshThemeEditorPreview();

        // Hydrated after connection settings so the API key is already set for the model call.
        if (string.Equals(TranslationServiceType, "Gemini", StringComparison.OrdinalIgnoreCase))
        {
            // Fire-and-forget: the load does not wait for the remote model list, and errors there
            // do not fail the load.
            _ = HydrateRemoteGeminiModelsAsync();
        }

        // These computed flags have no setters of their own, so the bindings are told to re-read
        // them after the bulk load.
        OnPropertyChanged(nameof(PhoneticBannerText));
        OnPropertyChanged(nameof(HighlightBannerText));
        OnPropertyChanged(nameof(TranslationNormalizationBannerText));
        OnPropertyChanged(nameof(ShowTransliterationMode));
        OnPropertyChanged(nameof(ShowDiacriticsToggle));
        OnPropertyChanged(nameof(IsEnglish));
        OnPropertyChanged(nameof(ShowProjectionBackgroundImageSettings));
        OnPropertyChanged(nameof(ShowBackgroundSolidColorSettings));
        OnPropertyChanged(nameof(ShowBackgroundGradientSettings));
        OnPropertyChanged(nameof(ShowBackgroundVideoSettings));
        OnPropertyChanged(nameof(ShowBackgroundNoneSettings));
        OnPropertyChanged(nameof(ShowProjectionBackgroundSolidColorSettings));
        OnPropertyChanged(nameof(ShowProjectionBackgroundImageSettings));
        OnPropertyChanged(nameof(ShowProjectionBackgroundVideoSettings));
        OnPropertyChanged(nameof(ShowProjectionBackgroundNoneSettings));
        OnPropertyChanged(nameof(IsRetrieveMode));
        OnPropertyChanged(nameof(IsTranslateMode));
        OnPropertyChanged(nameof(IsSmartTranslateMode));
        OnPropertyChanged(nameof(HasVideoBackground));
        OnPropertyChanged(nameof(ShowTapLongPressSettings));
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        if (SelectedLanguageVoice is null)
        {
            MessageText = "? Select a model to continue.";
            return;
        }

        var tenantId = GetActiveTenantId();
        // Hebrew and Arabic force the transliteration mode on every save: "ar" gets "target_only"
        // and "he" gets "target". Other languages keep the chosen mode.
        var languageChanged = string.Equals(LanguageCode, "he", StringComparison.OrdinalIgnoreCase)
            || string.Equals(LanguageCode, "ar", StringComparison.OrdinalIgnoreCase);
        var nextMode = languageChanged
            ? (string.Equals(LanguageCode, "ar", StringComparison.OrdinalIgnoreCase) ? "target_only" : "target")
            : TransliterationMode;

        var dto = new AppSettingsDto
        {
            LanguageCode = LanguageCode,
            SelectedTtsVoice = SelectedLanguageVoice.Code,
            VerseAccentColorHex = VerseAccentColor,
            VerseAccentSecondaryColorHex = VerseAccentSecondaryColor,
            VerseThemeTag = VerseThemeTag,
            VerseThemeColor = VerseThemeColorHex,
            BackgroundColorHex = BackgroundColor,
            LyricsInAccentColorHex = LyricsInAccentColor,
            LyricsOutAccentColorHex = LyricsOutAccentColor,
            QuoteTag1 = QuoteTag1,
            QuoteTag2 = QuoteTag2,
            QuoteTag3 = QuoteTag3,
            QuoteTag1Color = QuoteTag1ColorHex,
            QuoteTag2Color = QuoteTag2ColorHex,
            QuoteTag3Color = QuoteTag3ColorHex,
            AccentColorHex = AccentColor,
            DiacriticsEnabled = nextMode == "target_only" || DiacriticsEnabled,
            TransliterationMode = nextMode,
            FontFamily = SelectedFont?.FontFamilyName ?? "Inter",
            ReferenceFontSize = ReferenceFontSize,
            ReferenceVerticalOffset = ReferenceVerticalOffset,
            UppercaseMoshesh = UppercaseMoshesh,
            UseParenthesesNotBrackets = UseParenthesesNotBrackets,
            EnglishPunctuationSpacingFix = EnglishPunctuationSpacingFix,

            BlockTranslationOnError = BlockTranslationOnError,
            RequireConfirmationBeforeTranslate = RequireConfirmationBeforeTranslate,
            TranslationNormalization = TranslationNormalization,
            SaveNormalizedVerse = SaveNormalizedVerse,
            FontBold = FontBold,
            FontItalic = FontItalic,
            FontUnderline = FontUnderline,
            FontStrikethrough = FontStrikethrough,

            BackgroundMode = BackgroundMode,
            BackgroundGradientStartColorHex = BackgroundGradientStartColor,
            BackgroundGradientEndColorHex = BackgroundGradientEndColor,
            BackgroundGradientAngle = BackgroundGradientAngle,
            ImageBackgroundPath = ImageBackgroundPath,
            ImageOpacity = ImageOpacity,
            ImageStretch = ImageStretch,
            ImageOffsetX = ImageOffsetX,
            ImageOffsetY = ImageOffsetY,
            ImageScale = ImageScale,
            VideoBackgroundPath = VideoBackgroundPath,
            VideoAutoMute = VideoAutoMute,
            IsProjectionWindowOpenAtStartup = IsProjectionWindowOpenAtStartup,
            RestorePreviousControlSize = RestorePreviousControlSize,
            RestoreLivePresentationOnStartup = RestoreLivePresentationOnStartup,
            SelectedDisplayDeviceKey = SelectedDisplayDevice?.Key ?? ProjectionDisplayPlacementService.PrimaryDisplayKey,
            BackgroundOpacity = BackgroundOpacity,
            BackgroundAnimationSpeed = BackgroundAnimationSpeed,
            VerseLayoutMode = VerseLayoutMode,
            LiveEcho = LiveEcho,
            LiveTranslate = LiveTranslate,
            AutoProject = AutoProject,
            AutoProjectGestureThresholdSeconds = AutoProjectGestureThresholdSeconds,
            AutoProjectMinInterval = AutoProjectMinInterval,
            AutoTriggerOnUserSpeaking = AutoTriggerOnUserSpeaking,
            TouchArea07TapBehavior = TouchArea07TapBehavior,
            TouchArea07LongPressBehavior = TouchArea07LongPressBehavior,
            TouchArea07LongPressThresholdMs = TouchArea07LongPressThresholdMs,
            AutoTriggerOnUserSpeakingTimeSec = AutoTriggerOnUserSpeakingTimeSec,
            AutoShowReferenceAfterTranslation = AutoShowReferenceAfterTranslation,
            ShowAllQueuedTranslations = ShowAllQueuedTranslations,
            AutoAdvanceToNextVerse = AutoAdvanceToNextVerse,
            IsLiveVerseInformationEnabled = IsLiveVerseInformationEnabled,
            HighlightColor = SelectedHighlightColor?.Key ?? "Blue",
            HighlightDiacritics = IsDiacriticsReferenceMode ? "Reference" : HighlightDiacriticsFixed,
            MainTextBorderThickness = MainTextBorderThickness,
            ReferenceBorderThickness = ReferenceBorderThickness,
            LyricsStackScale = LyricsStackScale,
            PhoneticEngine = PhoneticEngine,
            VerseTranslationPipeline = VerseTranslationPipeline,
            ThemeBackgroundPrimaryColorHex = ThemeDraftBackgroundPrimaryColor == Colors.Transparent ? null : FormatArgbHex(ThemeDraftBackgroundPrimaryColor),
            ThemeBackgroundSecondaryColorHex = ThemeDraftBackgroundSecondaryColor == Colors.Transparent ? null : FormatArgbHex(ThemeDraftBackgroundSecondaryColor),
            ThemeBackgroundGradientAngle = ThemeDraftBackgroundGradientAngle,
            ThemeBackgroundOverlayColorHex = ThemeDraftBackgroundOverlayColor == Colors.Transparent ? null : FormatArgbHex(ThemeDraftBackgroundOverlayColor),
            ThemeReferenceOpacity = ThemeDraftReferenceOpacity,
            ThemeReferenceFontSize = ThemeDraftReferenceFontSize,
            ThemeReferenceStripPrimaryColorHex = ThemeDraftReferenceStripPrimaryColor == Colors.Transparent ? null : FormatArgbHex(ThemeDraftReferenceStripPrimaryColor),
            ThemeReferenceStripSecondaryColorHex = ThemeDraftReferenceStripSecondaryColor == Colors.Transparent ? null : FormatArgbHex(ThemeDraftReferenceStripSecondaryColor),
            ThemeReferenceStripBorderColorHex = ThemeDraftReferenceStripBorderColor == Colors.Transparent ? null : FormatArgbHex(ThemeDraftReferenceStripBorderColor),
            ThemeMainTextOpacity = ThemeDraftMainTextOpacity,
            ThemeMainTextStripPrimaryColorHex = ThemeDraftMainTextStripPrimaryColor == Colors.Transparent ? null : FormatArgbHex(ThemeDraftMainTextStripPrimaryColor),
            ThemeMainTextStripSecondaryColorHex = ThemeDraftMainTextStripSecondaryColor == Colors.Transparent ? null : FormatArgbHex(ThemeDraftMainTextStripSecondaryColor),
            ThemeMainTextStripBorderColorHex = ThemeDraftMainTextStripBorderColor == Colors.Transparent ? null : FormatArgbHex(ThemeDraftMainTextStripBorderColor),
            ThemeMainTextShadowColorHex = ThemeDraftMainTextShadowColor == Colors.Transparent ? null : FormatArgbHex(ThemeDraftMainTextShadowColor),
            ThemeReferenceShadowColorHex = ThemeDraftReferenceShadowColor == Colors.Transparent ? null : FormatArgbHex(ThemeDraftReferenceShadowColor),
            EmptyStageBackgroundColorHex = EmptyStageBackgroundColor == Colors.Transparent ? null : FormatArgbHex(EmptyStageBackgroundColor),
            EmptyStageBackgroundGradientStartColorHex = EmptyStageBackgroundGradientStartColor == Colors.Transparent ? null : FormatArgbHex(EmptyStageBackgroundGradientStartColor),
            EmptyStageBackgroundGradientEndColorHex = EmptyStageBackgroundGradientEndColor == Colors.Transparent ? null : FormatArgbHex(EmptyStageBackgroundGradientEndColor),
            EmptyStageBackgroundImagePath = EmptyStageBackgroundImagePath,
            EmptyStageBackgroundType = EmptyStageBackgroundType,
            EmptyStageBackgroundGradientAngle = EmptyStageBackgroundGradientAngle,
            TranslationServiceType = TranslationServiceType,
            TranslationEndpoint = TranslationEndpoint,
            GeminiApiKey = GeminiApiKey,
            GeminiModel = GeminiModel
        };
        // The UI scale is read back from the DTO. AppUiScale is not set in the initializer, so
        // this takes the DTO's default value.
        AppUiScale = dto.AppUiScale;

        await _settingsService.SaveAsync(tenantId, dto);
        // Saved settings can change pronunciation, so cached pronunciations are dropped after
        // persisting.
        _pronunciationCache.Clear();
        ThemeChanged?.Invoke(this, EventArgs.Empty);

        var walSync = PersistGeminiWalPreferenceIfChanged();

        // Prevent rebinding from restoring stale color values after a successful save.
        ThemeDraftMainTextColor = ColorFromHex(VerseAccentColor, ThemeDraftMainTextColor);
        ThemeDraftReferenceColor = ColorFromHex(QuoteTag1ColorHex, ThemeDraftReferenceColor);
        ThemeDraftBackgroundPrimaryColor = ColorFromHex(ThemeBackgroundPrimaryColorHex, ThemeDraftBackgroundPrimaryColor);
        ThemeDraftBackgroundSecondaryColor = ColorFromHex(ThemeBackgroundSecondaryColorHex, ThemeDraftBackgroundSecondaryColor);
        ThemeDraftBackgroundOverlayColor = ColorFromHex(ThemeBackgroundOverlayColorHex, ThemeDraftBackgroundOverlayColor);
        ThemeDraftReferenceStripPrimaryColor = ColorFromHex(ThemeReferenceStripPrimaryColorHex, ThemeDraftReferenceStripPrimaryColor);
        ThemeDraftReferenceStripSecondaryColor = ColorFromHex(ThemeReferenceStripSecondaryColorHex, ThemeDraftReferenceStripSecondaryColor);
        ThemeDraftReferenceStripBorderColor = ColorFromHex(ThemeReferenceStripBorderColorHex, ThemeDraftReferenceStripBorderColor);
        ThemeDraftMainTextStripPrimaryColor = ColorFromHex(ThemeMainTextStripPrimaryColorHex, ThemeDraftMainTextStripPrimaryColor);
        ThemeDraftMainTextStripSecondaryColor = ColorFromHex(ThemeMainTextStripSecondaryColorHex, ThemeDraftMainTextStripSecondaryColor);
        ThemeDraftMainTextStripBorderColor = ColorFromHex(ThemeMainTextStripBorderColorHex, ThemeDraftMainTextStripBorderColor);
        ThemeDraftMainTextShadowColor = ColorFromHex(ThemeMainTextShadowColorHex, ThemeDraftMainTextShadowColor);
        ThemeDraftReferenceShadowColor = ColorFromHex(ThemeReferenceShadowColorHex, ThemeDraftReferenceShadowColor);
        EmptyStageBackgroundColor = ColorFromHex(EmptyStageBackgroundColorHex, EmptyStageBackgroundColor);
        EmptyStageBackgroundGradientStartColor = ColorFromHex(EmptyStageBackgroundGradientStartColorHex, EmptyStageBackgroundGradientStartColor);
        EmptyStageBackgroundGradientEndColor = ColorFromHex(EmptyStageBackgroundGradientEndColorHex, EmptyStageBackgroundGradientEndColor);

        // The ids are re-derived from the selected presets. Because tracking is not yet
        // suppressed, these assignments can mark changes dirty and queue a save. The suppression
        // below covers only the direct persist.
        ActiveVerseThemeId = SelectedVerseThemePreset?.Id;
        ActiveQuoteThemeId = SelectedQuoteThemePreset?.Id;
        ActiveLyricsThemeId = SelectedLyricsThemePreset?.Id;
        // Skip redundant assign — save already persisted these ids.
        _suppressAssignmentTracking = true;
        try
        {
            await PersistThemeAssignmentsAsync(tenantId, tenantId);
        }
        finally
        {
            // Suppression is reset in finally, so a failed persist does not permanently disable
            // assignment tracking.
            _suppressAssignmentTracking = false;
        }

        RefreshThemeEditorPreview();

        var choice = SelectedLanguageVoice;
        // Kokoro voices always report the voice. Other voices report a pending load when the code
        // is not among the installed voices, compared case-insensitively.
        MessageText = choice.IsKokoro
            ? $"✅ Settings saved — voice: {choice.DisplayLabel}"
            : installedVoices.Contains(choice.Code, StringComparer.OrdinalIgnoreCase)
                ? walSync
                    ? "✅ Settings saved"
                    : "✅ Settings saved"
                : $"✅ Settings saved — voice «{choice.Code}» will load after installation.";
    }

    [RelayCommand]
    private async Task ExportCreativeDataAsync(TopLevel? topLevel)
    {
        if (topLevel is null)
        {
            MessageText = "? Export failed: UI reference unavailable.";
            return;
        }

        var file = await topLevel.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Export creative backup",
            SuggestedFileName = "telririx-backup.telririx",
            DefaultExtension = "telririx",
            FileTypeChoices =
            [
                new FilePickerFileType("TelriRix backup") { Patterns = ["*.telririx"] }
            ]
        });
        if (file is null)
        {
            MessageText = "Export cancelled.";
            return;
        }

        // The stream is disposed when the method ends, after the export has finished writing.
        await using var stream = await file.OpenWriteAsync();
        var tenantId = GetActiveTenantId();
        await _backup.ExportAsync(stream, tenantId);
        _toast.ShowInfo("Settings backup exported to selected file.");
        MessageText = $"✅ Exported to {file.Name} — includes settings, themes, and program meta.";
    }

    [RelayCommand]
    private async Task ImportCreativeDataAsync(TopLevel? topLevel)
    {
        if (topLevel is null)
        {
            MessageText = "? Import failed: UI reference unavailable.";
            return;
        }

        var files = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Import creative backup",
            AllowMultiple = false,
            FileTypeFilter = [ new FilePickerFileType("TelriRix backup") { Patterns = ["*.telririx", "*.json"] } ]
        });
        var file = files.FirstOrDefault();
        if (file is null)
        {
            MessageText = "Import cancelled.";
            return;
        }

        await using var stream = await file.OpenReadAsync();
        var tenantId = GetActiveTenantId();
        // Import writes straight to storage. LoadAsync then re-reads it so the screen reflects the
        // imported values before ThemeChanged is raised.
        await _backup.ImportAsync(stream, tenantId);

        await LoadAsync();
        ThemeChanged?.Invoke(this, EventArgs.Empty);
        _toast.ShowSuccess("Settings backup imported.");
        MessageText = $"✅ Imported {file.Name} — settings and themes restored.";
        ImportCreativeDataCommand.NotifyCanExecuteChanged();
        NotifyRenewVersionCommandCanExecuteChanged();
    }

    [RelayCommand]
    private async Task BrowseEmptyStageBackgroundFileAsync(TopLevel? topLevel)
    {
        if (topLevel == null) return;

        var fileTypes = new List<FilePickerFileType>();
        // Any type other than Image or Video opens the picker with no filter.
        if (EmptyStageBackgroundType == "Image")
        {
            fileTypes.Add(new FilePickerFileType("Images") { Patterns = ["*.jpg", "*.jpeg", "*.png", "*.webp", "*.bmp"] });
        }
        else if (EmptyStageBackgroundType == "Video")
        {
            fileTypes.Add(new FilePickerFileType("Videos") { Patterns = ["*.mp4", "*.mkv", "*.avi", "*.webm", "*.mov"] });
        }

        var options = new FilePickerOpenOptions
        {
            Title = "Select Media",
            AllowMultiple = false,
            FileTypeFilter = fileTypes
        };

        var files = await topLevel.StorageProvider.OpenFilePickerAsync(options);
        if (files is { Count: > 0 })
        {
            var path = files[0].Path.LocalPath;
            try
            {
                var stored = await _mediaStorage.CopyProgramMediaAsync(path);
                // A null from the copy falls back to the original path. A failed copy also keeps
                // the external path, so the background still works but depends on the source file
                // staying in place.
                EmptyStageBackgroundImagePath = stored ?? path;
                _toast.ShowInfo("Media copied to app storage.");
            }
            catch (Exception ex)
            {
                EmptyStageBackgroundImagePath = path;
                _toast.ShowError($"Could not copy media: {ex.Message}");
            }
        }
    }

    [RelayCommand]
    private void RemoveEmptyStageBackgroundImage() => EmptyStageBackgroundImagePath = null;

    [RelayCommand]
    private void RemoveThemeDraftBackgroundImage() => ThemeDraftBackgroundImagePath = null;

    [RelayCommand]
    private async Task LoadThemesAsync()
    {
        IsThemesLoading = true;
        // The selection id is captured before the collection is replaced, so it can be restored
        // onto the new DTO instances.
        var savedPresetId = SelectedStageThemePreset?.Id;
        try
        {
            var tenantId = GetActiveTenantId();
            var themes = await _themeRepository.GetByTenantIdAsync(tenantId);
            PresetTenantId = tenantId;

            // Seeding never replaces presets that already exist.
            await _builtInPresets.SeedBuiltInPresetsAsync(tenantId);

            themes = await _themeRepository.GetByTenantIdAsync(tenantId);
            // Presets are sorted by name using the default culture-sensitive comparison.
            var orderedThemes = themes.OrderBy(x => x.Name).ToArray();

            StageThemePresets = new ObservableCollection<StageThemePresetDto>(
                orderedThemes.Select(_stageThemePresetMapping.ToDto));

            var settings = await _settingsService.GetAsync(tenantId);
            ActiveStageThemePresetId = settings.ActiveStageThemePresetId;
            ActiveReferenceThemePresetId = settings.ActiveReferenceThemePresetId;
            ApplySelectedPresetFromCollections(savedPresetId);

            // A null or missing assignment is reported as "None".
            var verseThemeName = StageThemePresets.FirstOrDefault(x => x.Id == ActiveVerseThemeId)?.Name ?? "None";
            var quoteThemeName = StageThemePresets.FirstOrDefault(x => x.Id == ActiveQuoteThemeId)?.Name ?? "None";
            var lyricsThemeName = StageThemePresets.FirstOrDefault(x => x.Id == ActiveLyricsThemeId)?.Name ?? "None";
            MessageText = $"✅ {StageThemePresets.Count} preset(s) loaded. Verse: {verseThemeName} | Reference: {quoteThemeName} | Lyrics: {lyricsThemeName}";
        }
        catch (Exception ex)
        {
            MessageText = $"? Failed to load presets: {ex.Message}";
        }
        finally
        {
            IsThemesLoading = false;
        }
    }

    [RelayCommand]
    private async Task CreateThemeFromScratchAsync(string? targetName)
    {
        // A null or unknown name keeps the current editor target. Unlike SetThemeEditorTarget,
        // null is passed straight to TryParse, which returns false.
        if (!Enum.TryParse<ThemeEditorTarget>(targetName, out var target))
        {
            target = ThemeEditorTarget;
        }

        var item = new StageThemeJson
        {
            TargetType = target switch
            {
                ThemeEditorTarget.Quote => "QuoteReference",
                ThemeEditorTarget.Lyrics => "Lyrics",
                _ => "VerseMainText"
            }
        };

        // Both long and short target names are accepted. Any other value is shown as itself.
        var display = (item.TargetType ?? "Custom") switch
        {
            "VerseMainText" or "Main" => "תחום הפסוק הראשי",
            "QuoteReference" or "Reference" => "מקור (רפרנס)",
            "Lyrics" => "שירים (כללי)",
            _ => item.TargetType ?? "Creative",
        };

        // The name carries only the hour and minute, so two drafts created in the same minute get
        // the same name.
        var newName = $"עיצוב {display} חדש {DateTime.Now:HH:mm}";
        item.Name = newName;

        // Seed editor draft with a valid creative theme baseline.
        // Switch selected preset to null so Save creates a fresh row instead of updating the template.
        SelectedStageThemePreset = null;
        LoadThemeIntoRoot(item);
        IsThemeEditMode = true;
        IsCreative = true;
        MessageText = $"יוצרים {item.TargetType}... שנה וזכור שמור בסוף";
        ThemeEditorTarget = target;
        NotifyThemeDraftCanvasChanged();
    }

    [RelayCommand]
    private async Task DuplicateThemeAsync(StageThemePresetDto? preset)
    {
        if (preset is null) return;
        var tenantId = GetActiveTenantId();
        var entity = await _themeRepository.GetByIdAsync(tenantId, preset.Id);
        if (entity is null) return;

        // The copy's media is relocalized before it is loaded, so the new row does not point at
        // the source theme's media paths.
        var item = _stageThemeMapping.DeserializeFromEntity(entity);
        item.Name = $"{preset.Name} (עותק)";
        
        // Ensure all media is localized for safety
        await RelocalizeThemeMediaAsync(item);

        SelectedStageThemePreset = null;
        LoadThemeIntoRoot(item);
        IsThemeEditMode = true;
        IsCreative = true;
        MessageText = $"Duplicating '{preset.Name}'. Adjust and save.";
    }

    [RelayCommand]
    private void BeginThemeEdit(StageThemePresetDto? preset)
    {
        if (preset is null) return;
        SelectedStageThemePreset = preset;
        BeginEditSelectedTheme();
    }

    [RelayCommand]
    private void CancelThemeEdit()
    {
        IsThemeEditMode = false;
        // Cancelling immediately starts a fresh from-scratch draft for the current target. The
        // command is not awaited, and the lowercase name relies on the enum parse in
        // CreateThemeFromScratch.
        CreateThemeFromScratchCommand.ExecuteAsync(ThemeEditorTarget.ToString().ToLowerInvariant());
    }

    [RelayCommand]
    private async Task SaveThemeDraftAsync()
    {
        var tenantId = GetActiveTenantId();
        var currentTarget = ThemeEditorTarget;

        // Single-flight save. Clicking Save while another save is in flight (or a follow-up
        // assign-save is scheduled) would stack row (re)creations; observed in logs as "2
        // themes saved as".
        if (IsThemeDraftSaving)
        {
            MessageText = "Please wait for the previous save to finish.";
            return;
        }
        IsThemeDraftSaving = true;
        SaveThemeDraftCommand.NotifyCanExecuteChanged();

        try
        {
            // Any pending delayed assignment save is cancelled so it cannot write stale
            // assignments while this save rewrites rows. A disposed token source throwing here is
            // ignored.
            _themeAssignmentSaveCts?.Cancel();
        }
        catch
        {
            // Ignore
        }

        StageThemeJson root;
        string? captureTarget;
        StageThemeJson capturedRoot;
        try
        {
            // Build from every committed draft source ONLY - do NOT pull current editor
            // props into background/strip/shadow/border, otherwise mid-edit values from
            // a theme the user did NOT save already leak into that theme's own row on
            // the next Save (looks like saving one item changed another theme).
            root = BuildRootFromDraftJson();
            // Editor props only fill gaps that the draft JSON left empty. They are applied after
            // the draft build, never instead of it.
            BackfillRootFromEditorProps(root);

            // TargetType was resolved BEFORE ApplyThemeColorsToRoot. Verse vs Quote must never
            // cross-contaminate Main (verse text) vs Reference (quote source) color tracks.
            EnsureRootTargetTypeFromEditor(root, currentTarget);
            // Colors must be applied only after the target type is fixed, because the target
            // decides whether they go to the Main or the Reference track.
            ApplyThemeColorsToRoot(root);
            SyncBackgroundFromEditorProps(root);
            SyncAnimationEnabledFromDraft(root);

            // Snapshot voice edits from the BUILT ROOT (not from SelectedStageThemePreset),
            // even when TryMutateSelectedPresetRow fails — otherwise the happy path keeps
            // persisting the stale colors because it chose SelectedStageThemePreset as the
            // row while ignoring the edits that only lived in the editor.
            root.Quote = root.Quote ?? new StageThemeJson();
            root.Lyrics = root.Lyrics ?? new StageThemeJson();
            // The result is kept in a field because the mutation branch later reads it, when
            // fixing up an unresolved verse reference.
            _lastRowSnapshotResult = RowSnapshotApply.ApplyDraftToSnapshots(
                root.Target,
                root.Quote,
                root.Lyrics,
                ThemeDraftReferenceOpacity,
                ThemeDraftReferenceFontSize,
                ThemeDraftReferenceTagOffsetX,
                ThemeDraftReferenceTagOffsetY,
                ThemeDraftLyricsInTagOffsetX,
                ThemeDraftLyricsInTagOffsetY,
                ThemeDraftLyricsOutTagOffsetX,
                ThemeDraftLyricsOutTagOffsetY,
                ThemeDraftReferenceMaxWidth,
                ThemeDraftLyricsReferenceFormat,
                ThemeDraftReferenceBackgroundColor,
                ThemeDraftReferenceMargin,
                ThemeDraftReferenceStripBorderThickness,
                currentTarget,
                ThemeDraftReferenceStripPrimaryColor,
                ThemeDraftReferenceStripSecondaryColor,
                ThemeDraftReferenceStripPrimaryOpacity,
                ThemeDraftReferenceStripSecondaryOpacity,
                ThemeDraftReferenceStripGradientDirection,
                ThemeDraftReferenceStripGradientStops,
                ThemeDraftReferenceStripStyle);

            // IMPORTANT: persist colors from the built root back into the editor draft props so
            // the next Save() call does not read stale values from SettingsViewModel after a
            // Load() call (which rebinds preset colors into selection/editor + triggers previews).
            BackfillEditorPropsFromRoot(root, currentTarget);
            SyncDraftJsonFromRoot(root);

            // CRITICAL: capture the refreshed root into the per-target pending root BEFORE
            // any path that can cancel the save (e.g. Load fails mid-flight). Otherwise its
            // ResolveCurrentTargetThemeRootForSave reads the stale in-memory editor and persists
            // colors that contradict the saved CustomVisualIdentity row.
            captureTarget = root.Target;
            capturedRoot = root;
            // These probes record how the quote background and verse shadow round-trip, using
            // reference opacities of 0.8 and 0.5.
            _lastRoundTripQuoteBackground = RoundTripProbeOpacity(root.Quote?.BackgroundColorHex, 0.8);
            _lastRoundTripVerseShadow = RoundTripProbeOpacity(root.VerseMainText?.ShadowColorHex, 0.5);
            StoreLastThemeEditorRoot(capturedRoot);
            StorePendingRootForTarget(captureTarget, capturedRoot);
        }
        catch (Exception ex)
        {
            _diagnostics.LogWarning("SETTINGS+SAVE", $"Theme root assemble failed for {currentTarget}: {ex}");
            MessageText = $"Failed to save draft for {currentTarget}: {ex.Message}";
            IsThemeDraftSaving = false;
            SyncSaveThemeDraftGate();
            return;
        }

        _diagnostics.LogInfo("SETTINGS+SAVE",
            $"Save click: target={currentTarget}; fields={DescribeThemeFields(root)}");

        // If the user did not pick a preset (or picked the wrong target's built-in), never let
        // SaveThemeDraftCommand overwrite HTML/+ / BuiltInQuote with unrelated props — clear so a
        // NEW CustomVisualIdentity row is created and activated.
        BeginThemeAssetsOwnershipForSave(tenantId, preferExistingRowRename: true);

        if (SelectedStageThemePreset is not null)
        {
            // Reading the row before mutation is diagnostic only. Any failure is logged and never
            // stops the save.
            try
            {
                var entity = await _themeRepository.GetByIdAsync(tenantId, SelectedStageThemePreset.Id);
                var currentJson = entity?.Json ?? string.Empty;
                _diagnostics.LogInfo("SETTINGS+SAVE",
                    $"Pre-mutation selected row snapshot: target={TryReadRootTargetFromJson(currentJson)}; fields={DescribeThemeFieldsFromJson(currentJson)}");
            }
            catch (Exception ex)
            {
                _diagnostics.LogWarning("SETTINGS+SAVE", $"Pre-mutation selected row logging failed: {ex.Message}");
            }

            var mutation = TryMutateSelectedPresetRow(tenantId, captureTarget, root);
            // This path runs only when the mutation left the verse reference unresolved and a
            // VerseTranslation section exists. Failure only logs; the snapshot keeps its fields.
            if (LastMutationHasUnresolvedVerseReference && root.VerseTranslation is not null)
            {
                if (ApplyDraftVerseReferenceToSnapshot(root.VerseTranslation!, _lastRowSnapshotResult))
                {
                    // Quiet: this is only housekeeping for an unresolved-guid guard.
                }
                else
                {
                    _diagnostics.LogWarning("SETTINGS+SAVE",
                        "Theme save: unresolved VerseMainText reference-format; snapshot fields unchanged.");
                }
            }
            // The mutation is stored in a field, so the check below can read one from an earlier
            // save when no preset is selected now.
            _lastMutation = mutation;
            // Do not reload DTO lists before persisting: LoadThemesAsync re-reads rows and previously
            // stomped verse/reference defaults to White even when the user never got HTML back.
        }

        try
        {
            // If the stored JSON differs from the expected JSON after normalization, the expected
            // JSON is written again. Whitespace or ordering differences removed by the normalizer
            // do not trigger a rewrite.
            if (_lastMutation is { Updated: true, ExpectedJson: not null } mutation && SelectedStageThemePreset is not null)
            {
                var entity = await _themeRepository.GetByIdAsync(tenantId, SelectedStageThemePreset.Id);
                var stored = entity?.Json ?? string.Empty;
                if (!string.Equals(NormalizeJsonForCompare(stored), NormalizeJsonForCompare(mutation.ExpectedJson), StringComparison.Ordinal))
                {
                    var guard = await _themeRepository.SaveAsync(tenantId, mutation.EntityExpectedJson ?? mutation.ExpectedJson!, captureTarget.ToString());
                    if (!guard.Isrect)
                    {
                        _diagnostics.LogWarning("SETTINGS+SAVE",
                            $"Theme save: in-place shadow rewrite failed (Update returned false). Retrying Save path.");
                    }
                }
            }

            // The save policy may change SelectedStageThemePreset, for example by activating a new
            // row. Everything below reads the selection after this call.
            await ApplyPresetSavePolicyAsync(captureTarget, tenantId);

            // Pre-refresh root must match what was actually persisted. `root` was built BEFORE
            // ActivatePersistedPresetIfExists() switched SelectedStageThemePreset to the new row,
            // so its TargetType could still point at the ORIGINAL preset's target (e.g. HTML/Default).
            // Keep _lastThemeEditorRoot, the pending root map, the save cache, and Root aligned with
            // the target the app must load: selection when it is a Custom identity row.
            if (SelectedStageThemePreset is not null && SelectedStageThemeIsCustomIdentity)
            {
                var refreshResult = await _themeRepository.GetByIdAsync(tenantId, SelectedStageThemePreset.Id);
                if (refreshResult is not null)
                {
                    var refreshedRoot = TryParseThemeJson(refreshResult.Json);
                    // An empty Target in the stored JSON is filled from the custom identity stored
                    // on the entity, so the pending-root key matches the persisted target.
                    if (refreshedRoot is not null
                        && string.IsNullOrWhiteSpace(refreshedRoot.Target)
                        && StageThemeCustomIdentity.TryReadFromEntityCustomJson(refreshResult.Json, out var identTarget)
                        && !string.IsNullOrWhiteSpace(identTarget))
                    {
                        refreshedRoot.Target = identTarget;
                    }

                    if (refreshedRoot is not null)
                    {
                        var persistedTarget = StageThemeTargetNormalizer.NormalizeRoot(refreshedRoot.Target);
                        _lastThemeEditorRoot = refreshedRoot;
                        StoreLastThemeEditorRoot(refreshedRoot);
                        // A root with a blank normalized target is kept as the last editor root
                        // but is not added to the per-target map.
                        if (!string.IsNullOrWhiteSpace(persistedTarget))
                        {
                            _pendingRootByTarget[persistedTarget] = refreshedRoot;
                            _diagnostics.LogInfo("SETTINGS+SAVE",
                                $"Align root after DTO re-parse: captureTarget={captureTarget}; persistedJsonTarget={persistedTarget}; pendingKey={persistedTarget}");
                        }

                        StoreLastSaveCache(refreshResult);
                    }
                }
            }
            else if (SelectedStageThemePreset is not null)
            {
                _lastThemeEditorRoot = capturedRoot;
                StoreLastThemeEditorRoot(capturedRoot);
            }

            // The reload happens only after persistence. Reloading earlier would rebind preset
            // colors over unsaved edits.
            await LoadThemesAsync();

            ThemeAssetsOwnedDuringSave = false;
            _lastSavedThemeId = SelectedStageThemePreset?.Id;
            // Edit mode stays on only for a selected non-built-in row. After a built-in is saved,
            // the editor leaves edit mode.
            IsThemeEditMode = SelectedStageThemePreset is not null && !SelectedStageThemePreset.IsBuiltIn;
            // The draft JSON is rebuilt and re-parsed into the root so the editor reflects the
            // reloaded selection.
            BuildThemeDraftJson();
            BuildRootFromDraftJson();
            RefreshThemeEditorPreview();

            // Edit mode already requires a non-null selection, so this first branch cannot be
            // reached as written.
            if (IsThemeEditMode && SelectedStageThemePreset is null)
            {
                MessageText = $"Theme row missing after save ({currentTarget}).";
            }
            else if (IsThemeEditMode && SelectedStageThemePreset is not null)
            {
                MessageText = $"Theme «{SelectedStageThemePreset.Name}» saved ({currentTarget}).";
            }
            else
            {
                _diagnostics.LogInfo("SETTINGS+SAVE",
                    $"Theme save: {currentTarget}; presets={StageThemePresets?.Count ?? 0}");
                MessageText = $"Settings saved ({currentTarget}).";
            }

            LogSavedRenderContract(tenantId, captureTarget, SelectedStageThemePreset?.Id, reason: "save-complete");
            LogBrowserRenderIfDebugRequested(tenantId, reason: "save-complete");
        }
        catch (Exception ex)
        {
            _diagnostics.LogWarning("SETTINGS+SAVE", $"Theme draft save failed: {ex}");
            MessageText = $"Failed to save theme draft: {ex.Message}";
        }
        finally
        {
            // The ownership flag and the saving gate are always released, even after a persistence
            // failure, so a later click can save again.
            ThemeAssetsOwnedDuringSave = false;
            IsThemeDraftSaving = false;
            SyncSaveThemeDraftGate();
        }
    }

    [RelayCommand]
    private async Task DuplicateThemeForEditingAsync()
    {
        if (SelectedStageThemePreset is null) return;

        var tenantId = GetActiveTenantId();
        var dto = SelectedStageThemePreset;
        var existing = await _themeRepository.GetByIdAsync(tenantId, dto.Id);
        if (existing == null) return;

        var item = _stageThemeMapping.DeserializeFromEntity(existing);
        
        // Ensure all media is localized
        await RelocalizeThemeMediaAsync(item);

        SelectedStageThemePreset = null;
        LoadThemeIntoRoot(item);
        IsThemeEditMode = true;
        IsCreative = true;

        var baseName = dto.Name;
        // A " (My Copy)" suffix is added only once. Names already ending in either suffix keep
        // their base, and GenerateUniqueName makes it distinct from existing preset names.
        if (!baseName.EndsWith(" (מותאם שלי)", StringComparison.OrdinalIgnoreCase) &&
            !baseName.EndsWith(" (My Copy)", StringComparison.OrdinalIgnoreCase))
        {
            baseName += " (My Copy)";
        }

        var newName = StageThemeDomain.GenerateUniqueName(
            baseName,
            StageThemePresets.Select(x => x.Name));

        ThemeDraftName = newName;
        MessageText = $"Duplicating {dto.Name}. Adjust as needed and save.";
        NotifyThemeDraftCanvasChanged();
    }

    [RelayCommand]
    private async Task ToggleThemeFavoriteAsync(StageThemePresetDto? preset)
    {
        if (preset is null) return;
        var tenantId = GetActiveTenantId();

        try
        {
            await _themeRepository.ToggleFavoriteAsync(tenantId, preset.Id);
            // The list is reloaded to pick up the new favorite state. A failure shows a message
            // and leaves the list unchanged.
            await LoadThemesAsync();
        }
        catch (Exception ex)
        {
            MessageText = $"Favorite toggle failed: {ex.Message}";
        }
    }

    [RelayCommand]
    private async Task DeleteThemeAsync(StageThemePresetDto? preset)
    {
        // Built-in presets cannot be deleted. The command returns quietly without asking for
        // confirmation.
        if (preset == null || preset.IsBuiltIn) return;
        DeletePendingPreset = preset;
        ThemePendingDeleteName = preset.Name;
        ShowDeleteThemeConfirm = true;
    }

    [RelayCommand]
    private void CancelDeleteThemeConfirm()
    {
        ShowDeleteThemeConfirm = false;
        DeletePendingPreset = null;
    }

    [RelayCommand]
    private async Task ConfirmDeleteThemeAsync()
    {
        // The preset is re-checked at confirm time. A missing or built-in pending preset only
        // closes the dialog.
        if (DeletePendingPreset is not { IsBuiltIn: false } toDelete)
        {
            ShowDeleteThemeConfirm = false;
            DeletePendingPreset = null;
            MessageText = "No custom preset selected to delete.";
            return;
        }

        var tenantId = GetActiveTenantId();
        try
        {
            // Which assignments used the preset is captured before deletion. After the reload the
            // id no longer resolves, so it could not be checked then.
            var wasActiveVerse = ActiveVerseThemeId == toDelete.Id;
            var wasActiveQuote = ActiveQuoteThemeId == toDelete.Id;
            var wasActiveLyrics = ActiveLyricsThemeId == toDelete.Id;
            var wasStageWide = ActiveStageThemePresetId == toDelete.Id;
            var wasReference = ActiveReferenceThemePresetId == toDelete.Id;

            await _themeRepository.DeleteAsync(tenantId, toDelete.Id);

            ShowDeleteThemeConfirm = false;
            DeletePendingPreset = null;
            await LoadThemesAsync();

            // Built-ins are preferred as fallbacks, then any option. The fallback is null if the
            // list is empty.
            var fallbackQuote = QuoteThemePresetOptions.FirstOrDefault(p => p.IsBuiltIn)
                ?? QuoteThemePresetOptions.FirstOrDefault();
            var fallbackVerse = VerseThemePresetOptions.FirstOrDefault(p => p.IsBuiltIn)
                ?? VerseThemePresetOptions.FirstOrDefault();
            var fallbackLyrics = LyricsThemePresetOptions.FirstOrDefault(p => p.IsBuiltIn)
                ?? LyricsThemePresetOptions.FirstOrDefault();

            // A preset used stage-wide reassigns all three types. A reference-only preset
            // reassigns only Quote. Each assignment goes through the change handlers and queues a
            // save.
            if (wasActiveQuote || wasStageWide || wasReference)
                ActiveQuoteThemeId = fallbackQuote?.Id;
            if (wasActiveVerse || wasStageWide)
                ActiveVerseThemeId = fallbackVerse?.Id;
            if (wasActiveLyrics || wasStageWide)
                ActiveLyricsThemeId = fallbackLyrics?.Id;

            MessageText = $"Theme \"{toDelete.Name}\" deleted.";
        }
        catch (Exception ex)
        {
            MessageText = $"Delete failed: {ex.Message}";
        }
    }

    [RelayCommand]
    private void AssignThemeToVerse(StageThemePresetDto? preset)
    {
        if (SelectedStageThemePreset is null) return;
        // The parameter only decides assign or clear. The assigned id is always the selected
        // preset's id, not the argument's.
        var nextId = preset is null ? (Guid?)null : SelectedStageThemePreset.Id;
        // The second argument is the slot index: 0 for verse, 1 for quote, 2 for lyrics. A
        // declined overwrite leaves the assignment unchanged.
        if (!ConfirmAssignmentsOverwriteIfNeeded(nextId, 0))
            return;
        ActiveVerseThemeId = nextId;
    }

    [RelayCommand]
    private void AssignThemeToQuote(StageThemePresetDto? preset)
    {
        if (SelectedStageThemePreset is null) return;
        var nextId = preset is null ? (Guid?)null : SelectedStageThemePreset.Id;
        if (!ConfirmAssignmentsOverwriteIfNeeded(nextId, 1))
            return;
        ActiveQuoteThemeId = nextId;
    }

    [RelayCommand]
    private void AssignThemeToLyrics(StageThemePresetDto? preset)
    {
        if (SelectedStageThemePreset is null) return;
        var nextId = preset is null ? (Guid?)null : SelectedStageThemePreset.Id;
        if (!ConfirmAssignmentsOverwriteIfNeeded(nextId, 2))
            return;
        ActiveLyricsThemeId = nextId;
    }

    [RelayCommand]
    private void RebuildThemeDraftJson()
    {
        BuildThemeDraftJson();
    }

    [RelayCommand]
    private async Task BrowseMediaFileAsync(TopLevel? topLevel)
    {
        if (topLevel == null) return;

        var filter = new List<FilePickerFileType>();
        // Any background type other than Image opens the video filter.
        if (ThemeDraftBackgroundType == "Image")
            filter.Add(new FilePickerFileType("🖼️ תמונות") { Patterns = new[] { "*.jpg", "*.jpeg", "*.png", "*.bmp", "*.webp" } });
        else
            filter.Add(new FilePickerFileType("🎬 וידאו") { Patterns = new[] { "*.mp4", "*.webm", "*.mkv", "*.avi" } });

        var files = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "בחר קובץ",
            AllowMultiple = false,
            FileTypeFilter = filter
        });

        var local = files.FirstOrDefault()?.Path?.LocalPath;
        if (string.IsNullOrWhiteSpace(local))
            return;

        string finalPath;
        try
        {
            // Ensure media is copied to local storage
            var storedPath = await _mediaStorage.CopyProgramMediaAsync(local);
            // A failed copy falls back to the external path and logs a warning, instead of showing
            // the toast used for the empty-stage picker.
            finalPath = storedPath ?? local;
        }
        catch (Exception ex)
        {
            _diagnostics.LogWarning("SETTINGS+MEDIA", $"Fallback to external path: {local} because: {ex.Message}");
            finalPath = local;
        }

        // This sets the generic background path. The image and video specific paths are not
        // touched here.
        ThemeDraftBackgroundPath = finalPath;
    }

    [RelayCommand]
    private void ParseThemeDraftJsonToStructured()
    {
        try
        {
            // Deserialization uses the shared cached serializer options. A null result leaves
            // every draft field untouched. Any malformed JSON goes to the catch, so a half-typed
            // document never clears the editor.
            var root = JsonSerializer.Deserialize(ThemeDraftJson, TelriRix.Application.SettingsSql.CachedAppJsonSerializerOptions.Default);
            if (root == null) return;

            // The target is parsed case-insensitively here, unlike CreateThemeFromScratch. "quote"
            // and "Quote" both switch the editor target.
            if (Enum.TryParse<ThemeEditorTarget>(root.Target, ignoreCase: true, out var parsed))
                ThemeEditorTarget = parsed;

            var tv = root.VerseTranslation;
            if (tv is not null)
            {
                // A missing reference format falls back to "Compact" before normalizing. The
                // in-tag format then becomes "Medium" only when the reference format is Medium,
                // and "Compact" otherwise.
                var refFmt = NormalizeReferenceFormat(tv.ReferenceFormat ?? "Compact");
                ThemeDraftReferenceFormat = refFmt;
                ThemeDraftInTagFormat = string.IsNullOrWhiteSpace(tv.LyricsInTagFormat)
                    ? (string.Equals(refFmt, "Medium", StringComparison.OrdinalIgnoreCase) ? "Medium" : "Compact")
                    : NormalizeReferenceFormat(tv.LyricsInTagFormat!);
                // The out-tag format inherits the in-tag format when absent. This means it depends
                // on the line above having run first.
                ThemeDraftOutTagFormat = string.IsNullOrWhiteSpace(tv.LyricsOutTagFormat)
                    ? ThemeDraftInTagFormat
                    : NormalizeReferenceFormat(tv.LyricsOutTagFormat!);
                // Tag languages default to "he" for in-tags and "en" for out-tags, and are trimmed
                // when present.
                ThemeDraftInTagLang = string.IsNullOrWhiteSpace(tv.LyricsInTagLang) ? "he" : tv.LyricsInTagLang!.Trim();
                ThemeDraftOutTagLang = string.IsNullOrWhiteSpace(tv.LyricsOutTagLang) ? "en" : tv.LyricsOutTagLang!.Trim();
            }

            // The order of this array matters. Later items overwrite shared draft fields, such as
            // SelectedFont, written by earlier ones. Null sections are skipped.
            foreach (var item in new[] { root.Quote, root.VerseMainText, root.Lyrics, root.VerseTranslation })
            {
                if (item is null) continue;
                
                var isMain = string.Equals(item.TargetType, "VerseMainText", StringComparison.OrdinalIgnoreCase) || 
                             string.Equals(item.TargetType, "MainText", StringComparison.OrdinalIgnoreCase) ||
                             string.Equals(item.TargetType, "Main", StringComparison.OrdinalIgnoreCase);
                var isRef = string.Equals(item.TargetType, "QuoteReference", StringComparison.OrdinalIgnoreCase) || 
                            string.Equals(item.TargetType, "Reference", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(item.TargetType, "Quote", StringComparison.OrdinalIgnoreCase);
                
                if (!isMain && !isRef) 
                {
                    isRef = string.Equals(ThemeEditorTarget.ToString(), item.TargetType, StringComparison.OrdinalIgnoreCase);
                    isMain = !isRef;
                }

                if (isMain)
                {
                    // In this structured form, BackgroundColorHex is read as the main text color.
                    // Empty values keep the current draft value instead of clearing it.
                    if (!string.IsNullOrWhiteSpace(item.BackgroundColorHex))
                        ThemeDraftMainTextColorHex = item.BackgroundColorHex;
                    if (!string.IsNullOrWhiteSpace(item.ShadowColorHex)) 
                        ThemeDraftMainTextShadowColorHex = item.ShadowColorHex;
                    if (!string.IsNullOrWhiteSpace(item.Style?.PrimaryColorHex)) 
                        ThemeDraftMainTextStripPrimaryHex = item.Style!.PrimaryColorHex;
                    if (!string.IsNullOrWhiteSpace(item.Style?.SecondaryColorHex)) 
                        ThemeDraftMainTextStripSecondaryHex = item.Style!.SecondaryColorHex;
                    if (!string.IsNullOrWhiteSpace(item.Style?.BorderColorHex))
                        ThemeDraftMainTextStripBorderHex = item.Style!.BorderColorHex;
                    // FontHex carries a font family name here. SelectedFont changes only when a
                    // matching option exists, compared case-insensitively.
                    if (!string.IsNullOrWhiteSpace(item.FontHex)) 
                    {
                        SelectedFont = _fontOptions.FirstOrDefault(option => string.Equals(option.FontFamilyName, item.FontHex, StringComparison.OrdinalIgnoreCase)) ?? SelectedFont;
                        ThemeDraftMainTextFontFamily = item.FontHex;
                    }
                    if (item.FontSize.HasValue)
                        ThemeDraftMainTextFontSize = item.FontSize.Value;
                    // Typography values are applied after FontHex and FontSize, so they win when
                    // both are present.
                    if (!string.IsNullOrWhiteSpace(item.Typography?.FontFamily))
                        ThemeDraftMainTextFontFamily = item.Typography!.FontFamily;
                    if (item.Typography?.FontSizePx is double mainFontPx)
                        ThemeDraftMainTextFontSize = mainFontPx;
                    // Any FontStyle other than "Strikethrough" turns strikethrough off, including
                    // "Italic".
                    if (item.Typography?.FontStyle is string mainStyle)
                        ThemeDraftMainTextStrikethrough = string.Equals(mainStyle, "Strikethrough", StringComparison.OrdinalIgnoreCase);
                    // An explicit Opacity wins. Otherwise the alpha of the color hex is used, so
                    // "#80FFFFFF" gives about 0.5.
                    if (item.Opacity.HasValue)
                        ThemeDraftMainTextOpacity = item.Opacity.Value;
                    else if (!string.IsNullOrWhiteSpace(item.BackgroundColorHex) && TryUiColorAlpha(item.BackgroundColorHex!, out var mainA))
                        ThemeDraftMainTextOpacity = mainA;
                    if (item.BorderThickness.HasValue) 
                        MainTextBorderThickness = item.BorderThickness.Value;
                    if (item.BorderRadius.HasValue)
                        ThemeDraftMainTextBorderRadius = item.BorderRadius.Value;
                    // Border colors are assigned even when null, so a missing value clears the
                    // previous draft value. This differs from the guarded fields above.
                    ThemeDraftMainTextBorderColorFirstHex = item.BorderColorFirstHex;
                    ThemeDraftMainTextBorderColorSecondHex = item.BorderColorSecondHex;
                    // These sync helpers read the fields just assigned. They must run after the
                    // border and box-style assignments.
                    SyncMainTextBorderColorFieldsFromStructured();
                    SyncMainTextBorderStyleFromStructured();
                    if (!string.IsNullOrWhiteSpace(item.BoxStyle))
                        ThemeDraftMainTextBoxStyle = NormalizeThemeDraftBoxStyle(item.BoxStyle, ThemeDraftMainTextBoxStyle);
                    SyncMainTextBoxStyleFromStructured();
                    SyncMainTextLyricsFieldsFromStructured();
                    if (!string.IsNullOrWhiteSpace(item.TextAlign)) 
                    {
                        // Parse alignment like "Right Top" → horizontal=Right, vertical=Top
                        var parts = item.TextAlign.Trim().Split(' ');
                        foreach (var part in parts)
                        {
                            if (string.Equals(part, "Left", StringComparison.OrdinalIgnoreCase))
                                ThemeDraftMainTextHorizontalAlign = "Left";
                            else if (string.Equals(part, "Center", StringComparison.OrdinalIgnoreCase) || string.Equals(part, "Centre", StringComparison.OrdinalIgnoreCase))
                                ThemeDraftMainTextHorizontalAlign = "Center";
                            else if (string.Equals(part, "Right", StringComparison.OrdinalIgnoreCase))
                                ThemeDraftMainTextHorizontalAlign = "Right";
                            if (string.Equals(part, "Top", StringComparison.OrdinalIgnoreCase))
                                ThemeDraftMainTextVerticalAlign = "Top";
                            else if (string.Equals(part, "Middle", StringComparison.OrdinalIgnoreCase) || string.Equals(part, "Center", StringComparison.OrdinalIgnoreCase))
                                ThemeDraftMainTextVerticalAlign = "Middle";
                            else if (string.Equals(part, "Bottom", StringComparison.OrdinalIgnoreCase))
                                ThemeDraftMainTextVerticalAlign = "Bottom";
                        }
                    }
                    // Only the layout keys that are present are written. Absent ones keep their
                    // previous margin values.
                    if (item.Layout?.Left.HasValue == true) ThemeDraftMainTextMargin["Left"] = item.Layout!.Left!.Value;
                    if (item.Layout?.Top.HasValue == true) ThemeDraftMainTextMargin["Top"] = item.Layout!.Top!.Value;
                    if (item.Layout?.Width.HasValue == true) ThemeDraftMainTextMargin["Width"] = item.Layout!.Width!.Value;
                    if (item.Layout?.Height.HasValue == true) ThemeDraftMainTextMargin["Height"] = item.Layout!.Height!.Value;
                }
                else // Reference
                {
                    if (!string.IsNullOrWhiteSpace(item.BackgroundColorHex))
                        ThemeDraftReferenceColorHex = item.BackgroundColorHex;
                    if (!string.IsNullOrWhiteSpace(item.ShadowColorHex)) 
                        ThemeDraftReferenceShadowColorHex = item.ShadowColorHex;
                    if (!string.IsNullOrWhiteSpace(item.Style?.PrimaryColorHex)) 
                        ThemeDraftReferenceStripPrimaryHex = item.Style!.PrimaryColorHex;
                    if (!string.IsNullOrWhiteSpace(item.Style?.SecondaryColorHex)) 
                        ThemeDraftReferenceStripSecondaryHex = item.Style!.SecondaryColorHex;
                    if (!string.IsNullOrWhiteSpace(item.Style?.BorderColorHex))
                        ThemeDraftReferenceStripBorderHex = item.Style!.BorderColorHex;
                    if (!string.IsNullOrWhiteSpace(item.FontHex)) 
                    {
                        SelectedFont = _fontOptions.FirstOrDefault(option => string.Equals(option.FontFamilyName, item.FontHex, StringComparison.OrdinalIgnoreCase)) ?? SelectedFont;
                        ThemeDraftReferenceFontFamily = item.FontHex;
                    }
                    if (item.FontSize.HasValue)
                        ThemeDraftReferenceFontSize = item.FontSize.Value;
                    if (!string.IsNullOrWhiteSpace(item.Typography?.FontFamily))
                        ThemeDraftReferenceFontFamily = item.Typography!.FontFamily;
                    if (item.Typography?.FontSizePx is double refFontPx)
                        ThemeDraftReferenceFontSize = refFontPx;
                    if (item.Typography?.FontStyle is string refStyle)
                        ThemeDraftReferenceStrikethrough = string.Equals(refStyle, "Strikethrough", StringComparison.OrdinalIgnoreCase);
                    if (item.Opacity.HasValue)
                        ThemeDraftReferenceOpacity = item.Opacity.Value;
                    else if (!string.IsNullOrWhiteSpace(item.BackgroundColorHex) && TryUiColorAlpha(item.BackgroundColorHex!, out var refA))
                        ThemeDraftReferenceOpacity = refA;
                    if (item.BorderRadius.HasValue)
                        ThemeDraftReferenceStripBorderRadius = item.BorderRadius.Value;
                    // This runs after the single BorderRadius, so per-corner values from the
                    // structured item can refine the uniform radius.
                    ApplyStripCornerRadiusFromStructured(item);
                    if (item.BorderThickness.HasValue)
                        ThemeDraftReferenceStripBorderThickness = item.BorderThickness.Value;
                    if (!string.IsNullOrWhiteSpace(item.TextAlign)) 
                        ThemeDraftReferenceAlignment = item.TextAlign;
                    if (item.Layout?.MaxWidth.HasValue == true) ThemeDraftReferenceMaxWidth = item.Layout!.MaxWidth!.Value;
                    // Unlike the main-text margins, every reference margin is always rewritten.
                    // Layout is preferred, then Style, then 0, so a section without either resets
                    // its margins to zero.
                    ThemeDraftReferenceMargin["Left"] = item.Layout?.Left ?? item.Style?.MarginLeft ?? 0;
                    ThemeDraftReferenceMargin["Top"] = item.Layout?.Top ?? item.Style?.MarginTop ?? 0;
                    ThemeDraftReferenceMargin["Right"] = item.Layout?.Right ?? item.Style?.MarginRight ?? 0;
                    ThemeDraftReferenceMargin["Bottom"] = item.Layout?.Bottom ?? item.Style?.MarginBottom ?? 0;
                    if (item.Inline != null)
                    {
                        if (item.Inline.XOffset.HasValue) ThemeDraftReferenceTagOffsetX = item.Inline.XOffset.Value;
                        if (item.Inline.YOffset.HasValue) ThemeDraftReferenceTagOffsetY = item.Inline.YOffset.Value;
                        if (item.Inline.Format != null) ThemeDraftReferenceFormat = NormalizeReferenceFormat(item.Inline.Format);
                        // Enabled is copied unconditionally whenever an Inline block exists.
                        ThemeDraftReferenceInlineEnabled = item.Inline.Enabled;
                    }
                    // This is called once per reference-type item, so it can run several times per
                    // parse.
                    SyncVerseReferenceTagsFromRoot(root);
                }
            }

            // Extract Global/Background Settings
            if (!string.IsNullOrWhiteSpace(root.Background ?? root.Target))
                ThemeDraftBackgroundType = root.Background ?? root.Target;
            // A Layout block sets the clamped scale. Without one, the current scale is re-clamped,
            // except for VerseTranslation roots, which keep the current value unchanged.
            if (root.Layout != null)
                ThemeEditorPreviewLayoutScale = PreviewZoomControlTokens.ClampLayoutScale(root.Layout.LayoutScale);
            else if (root.Target?.Equals("VerseTranslation", StringComparison.Ordinal) != true)
                ThemeEditorPreviewLayoutScale = PreviewZoomControlTokens.ClampLayoutScale(ThemeEditorPreviewLayoutScale);
            if (root.Animation != null) 
            {
                ThemeDraftAnimationEnabled = root.Animation.Enabled;
                // A missing speed defaults to 1000. The result is clamped to the range 300 to
                // 5000, so 100 becomes 300 and 9000 becomes 5000.
                ThemeDraftAnimationSpeed = Math.Clamp(root.Animation.Speed ?? 1000, 300, 5000);
            }
            else
            {
                // A root without an Animation block explicitly disables animation instead of
                // leaving the previous draft value.
                ThemeDraftAnimationEnabled = false;
            }

            // Scenes are applied after the section fields, so scene data can override values set
            // above.
            JsonThemeDraftApply.ApplyScenesToDraft(
                root,
                scene => ThemeDraftBackgroundScene = scene,
                scene => ThemeDraftReferenceScene = scene,
                this,
                _fontOptions,
                this);

            // Extract Background
            if (root.Background != null)
            {
                // If it looks like a color (from ThemeDraftJson string serialization)
                if (root.Background.StartsWith("#"))
                {
                    ThemeDraftBackgroundColorHex = root.Background;
                    ThemeDraftBackgroundOpacity = root.BackgroundOpacity ?? (TryUiColorAlpha(root.Background!, out var a) ? a : 1.0);
                }
                else if (!string.IsNullOrWhiteSpace(root.BackgroundPath))
                {
                    var lower = root.BackgroundPath.ToLowerInvariant();
                    // Media kind is decided by extension only, compared in lowercase. Video
                    // properties fall back to the current draft values when absent. Paths with any
                    // other extension set neither the video nor the image path.
                    if (lower.EndsWith(".mp4") || lower.EndsWith(".mkv") || lower.EndsWith(".avi") || lower.EndsWith(".webm"))
                    {
                        ThemeDraftBackgroundVideoPath = root.BackgroundPath;
                        ThemeDraftVideoOpacity = root.BackgroundOpacity ?? ThemeDraftVideoOpacity;
                        ThemeDraftVideoSpeed = root.BackgroundSpeed ?? ThemeDraftVideoSpeed;
                        ThemeDraftVideoAutoMute = root.BackgroundAutoMute ?? ThemeDraftVideoAutoMute;
                        ThemeDraftVideoPlaybackMode = root.BackgroundPlaybackMode ?? ThemeDraftVideoPlaybackMode;
                    }
                    else if (lower.EndsWith(".jpg") || lower.EndsWith(".jpeg") || lower.EndsWith(".png") || lower.EndsWith(".webp"))
                    {
                        ThemeDraftBackgroundImagePath = root.BackgroundPath;
                        ThemeDraftImageOpacity = root.BackgroundOpacity ?? ThemeDraftImageOpacity;
                        ThemeDraftImageStretch = root.BackgroundStretch ?? ThemeDraftImageStretch;
                        ThemeDraftImageOffsetX = root.BackgroundOffsetX ?? ThemeDraftImageOffsetX;
                        ThemeDraftImageOffsetY = root.BackgroundOffsetY ?? ThemeDraftImageOffsetY;
                        ThemeDraftImageScale = root.BackgroundScale ?? ThemeDraftImageScale;
                    }
                }
            }

            ThemeImportJson = string.Empty;

            // Preview refresh is suppressed while both strips are rebuilt, so the preview does not
            // render a half-updated pair. The flag is reset only on the success path; an exception
            // inside either refresh leaves it set.
            _suppressThemeEditorPreview = true;
            RefreshMainTextStripStructured();
            RefreshReferenceStripStructured();
            _suppressThemeEditorPreview = false;

            MessageText = "Theme JSON parsed to structured fields.";
        }
        catch (Exception ex)
        {
            MessageText = $"Parse failed: {ex.Message}";
        }
    }
}
