/*
 * Holds the settings page's state and its bindable theme-draft editor fields, and wires up the
 * view model when it is constructed. Every [ObservableProperty] field becomes a public property
 * that raises change notifications. The gradient angle properties convert to and from the
 * CSS-style direction strings through ParseGradientDirectionAngle and
 * FormatGradientDirectionFromAngle. The constructor stores its services, seeds the draft JSON,
 * fills the font picker with preferred and system fonts, and only then subscribes to its own
 * PropertyChanged. That handler re-raises ThemeDraftCanvasState for draft and empty-stage changes,
 * and marks the draft dirty unless tracking is suppressed.
 */
using System;
using System.Collections;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TelriRix.Application.DTOs;
using TelriRix.Application.Interfaces;
using TelriRix.Desktop.Models;
using TelriRix.Desktop.Services;
using TelriRix.Desktop.Rendering;
using Avalonia.Media;
using Microsoft.Extensions.Logging;
using System.Net.Http;
using System.Text.Json;
using Avalonia.Platform.Storage;

namespace TelriRix.Desktop.ViewModels;

/// <summary>
/// ViewModel for the user settings page.
/// Loads and persists user preferences including theme and Bible edition.
/// </summary>
public partial class SettingsViewModel : ObservableObject
{
    /// <summary>
    /// The toolkit turns each underscored field below into a notifying public property, so the view
    /// binds to the generated name (for example Theme), not to the field.
    /// </summary>
    [ObservableProperty]
    private string _theme = "dark";

    [ObservableProperty]
    private bool _enableTranscriptVoiceControls = true;

    [ObservableProperty]
    private string _quoteDefaultTitle = string.Empty;

    [ObservableProperty]
    private string _sttProvider = "assemblyai";

    [ObservableProperty]
    private string _emptyStageBackgroundMode = "Gradient";

    [ObservableProperty]
    private string _emptyStageBackgroundImagePath = string.Empty;

    /// <summary>
    /// Colours are kept as hex strings here, and as Avalonia Color values further down, with the
    /// same default values.
    /// </summary>
    [ObservableProperty]
    private string _emptyStageBackgroundColorHex = "#0D283B";

    [ObservableProperty]
    private string _emptyStageBackgroundGradientStartHex = "#0D283B";

    [ObservableProperty]
    private string _emptyStageBackgroundGradientEndHex = "#1A3A5C";

    [ObservableProperty]
    private string _emptyStageBackgroundGradientDirection = "to bottom";

    /// <summary>
    /// Angle view of EmptyStageBackgroundGradientDirection for slider-style editors; it stores
    /// nothing of its own.
    /// </summary>
    public double EmptyStageBackgroundGradientAngle
    {
        // The second argument, 180, is the CSS angle of the field's "to bottom" default.
        get => ParseGradientDirectionAngle(EmptyStageBackgroundGradientDirection, 180);
        set
        {
            // The angle is turned back into a direction string, and the string is the only state
            // that is stored.
            var formatted = FormatGradientDirectionFromAngle(value);
            // Assigning only when the string differs, ignoring case, avoids an extra notification
            // and canvas refresh when several angles format to the same text.
            if (!string.Equals(EmptyStageBackgroundGradientDirection, formatted, StringComparison.OrdinalIgnoreCase))
            {
                EmptyStageBackgroundGradientDirection = formatted;
            }
        }
    }

    [ObservableProperty]
    private string _stageLyricsLayout = "lower-third"; // "lower-third" | "full-stage"

    [ObservableProperty]
    private string _stageLyricsRefPosition = "above"; // "above" | "below"

    [ObservableProperty]
    private bool _diagnosticsImprovementOptIn = true;

    /// <summary>
    /// Kept as a "width x height" string such as "1920x1080", not as two numbers.
    /// </summary>
    [ObservableProperty]
    private string _ndiResolution = "1920x1080";

    [ObservableProperty]
    private string _selectedThemeEditorTarget = "Background";

    [ObservableProperty]
    private string _themeSearchQuery = string.Empty;

    [ObservableProperty]
    private string _selectedPreviewContentType = "Verse";

    [ObservableProperty]
    private string _themeEditorActionMessage = string.Empty;

    [ObservableProperty]
    private double _themeEditorZoomPercent = 100;

    [ObservableProperty]
    private bool _exportCreativeDataIncludeSongs = true;

    [ObservableProperty]
    private bool _exportCreativeDataIncludeThemes = true;

    [ObservableProperty]
    private bool _importCreativeDataIncludeSongs = true;

    [ObservableProperty]
    private bool _importCreativeDataIncludeThemes = true;

    [ObservableProperty]
    private string _creativeDataExportStatus = string.Empty;

    [ObservableProperty]
    private string _creativeDataImportStatus = string.Empty;

    [ObservableProperty]
    private string _themeDraftName = string.Empty;

    /// <summary>
    /// This default is replaced in the constructor by the output of BuildCanonicalDefaultThemeJson.
    /// </summary>
    [ObservableProperty]
    private string _themeDraftSettingsJson = string.Empty;

    [ObservableProperty]
    private string _themeDraftContentType = "Verse";

    [ObservableProperty]
    private string _themeDraftContentTransition = "crossfade";

    [ObservableProperty]
    private int _themeDraftContentAnimationDurationMs = 100;

    [ObservableProperty]
    private int _themeDraftContentAnimationIntensity = 100;

    [ObservableProperty]
    private string _themeDraftMainTextColorHex = "#FFFFFF";

    [ObservableProperty]
    private int _themeDraftMainTextFontSize = 84;

    [ObservableProperty]
    private int _themeDraftMainTextFontWeight = 400;

    [ObservableProperty]
    private string _themeDraftMainTextFontFamily = "Inter";

    [ObservableProperty]
    private string _themeDraftMainTextAlign = "center";

    [ObservableProperty]
    private string _themeDraftReferenceColorHex = "#FFD700";

    [ObservableProperty]
    private int _themeDraftReferenceFontSize = 55;

    [ObservableProperty]
    private int _themeDraftReferenceOpacityPercent = 100;

    [ObservableProperty]
    private string _themeDraftBackgroundMode = "None";

    [ObservableProperty]
    private string _themeDraftBackgroundPrimaryHex = "#0D283B";

    [ObservableProperty]
    private string _themeDraftBackgroundSecondaryHex = "#1A3A5C";

    [ObservableProperty]
    private string _themeDraftBackgroundGradientType = "Linear";

    [ObservableProperty]
    private string _themeDraftBackgroundGradientDirection = "to bottom";

    /// <summary>
    /// Same pattern as EmptyStageBackgroundGradientAngle, applied to the draft background
    /// direction, with 180 for "to bottom".
    /// </summary>
    public double ThemeDraftBackgroundGradientAngle
    {
        get => ParseGradientDirectionAngle(ThemeDraftBackgroundGradientDirection, 180);
        set
        {
            var formatted = FormatGradientDirectionFromAngle(value);
            if (!string.Equals(ThemeDraftBackgroundGradientDirection, formatted, StringComparison.OrdinalIgnoreCase))
            {
                ThemeDraftBackgroundGradientDirection = formatted;
            }
        }
    }

    [ObservableProperty]
    private string _themeDraftBackgroundImageUrl = string.Empty;

    [ObservableProperty]
    private string _themeDraftBackgroundOverlayColorHex = "#000000";

    [ObservableProperty]
    private int _themeDraftPadding = 80;

    [ObservableProperty]
    private string _themeDraftMainTextFontStyle = "normal";

    [ObservableProperty]
    private string _themeDraftMainTextTextDecoration = "none";

    [ObservableProperty]
    private string _themeDraftMainTextTransform = "none";

    [ObservableProperty]
    private string _themeDraftMainTextStripStyle = "None";

    /// <summary>
    /// Avalonia hex colours are #AARRGGBB, so the 0x80 alpha here is about half opacity and
    /// #00000000 is fully transparent.
    /// </summary>
    [ObservableProperty]
    private string _themeDraftMainTextStripPrimaryHex = "#80000000";

    [ObservableProperty]
    private string _themeDraftMainTextStripSecondaryHex = "#00000000";

    [ObservableProperty]
    private string _themeDraftMainTextStripGradientType = "Linear";

    [ObservableProperty]
    private string _themeDraftMainTextStripGradientDirection = "to right";

    /// <summary>
    /// Strip angles pass 90 as the second argument, the CSS angle of their "to right" default.
    /// </summary>
    public double ThemeDraftMainTextStripGradientAngle
    {
        get => ParseGradientDirectionAngle(ThemeDraftMainTextStripGradientDirection, 90);
        set
        {
            var formatted = FormatGradientDirectionFromAngle(value);
            if (!string.Equals(ThemeDraftMainTextStripGradientDirection, formatted, StringComparison.OrdinalIgnoreCase))
            {
                ThemeDraftMainTextStripGradientDirection = formatted;
            }
        }
    }

    [ObservableProperty]
    private string _themeDraftMainTextStripBorderHex = "#00000000";

    [ObservableProperty]
    private string _themeDraftMainTextStripInAnimation = "none";

    [ObservableProperty]
    private string _themeDraftMainTextStripLoopAnimation = "none";

    [ObservableProperty]
    private int _themeDraftMainStripAnimationDurationMs = 100;

    [ObservableProperty]
    private int _themeDraftMainStripAnimationIntensity = 100;

    [ObservableProperty]
    private double _themeDraftMainTextLineSpacing = 1.2;

    [ObservableProperty]
    private int _themeDraftMainTextPaddingTop = 16;

    [ObservableProperty]
    private int _themeDraftMainTextPaddingRight = 24;

    [ObservableProperty]
    private int _themeDraftMainTextPaddingBottom = 16;

    [ObservableProperty]
    private int _themeDraftMainTextPaddingLeft = 24;

    [ObservableProperty]
    private string _themeDraftMainTextShadowColorHex = "#80000000";

    [ObservableProperty]
    private double _themeDraftMainTextShadowBlur = 4;

    [ObservableProperty]
    private double _themeDraftMainTextShadowDirection = 315;

    [ObservableProperty]
    private int _themeDraftReferenceFontWeight = 400;

    [ObservableProperty]
    private string _themeDraftReferenceFontFamily = "Inter";

    [ObservableProperty]
    private string _themeDraftReferenceTextAlign = "center";

    [ObservableProperty]
    private string _themeDraftReferenceFontStyle = "normal";

    [ObservableProperty]
    private string _themeDraftReferenceTextDecoration = "none";

    [ObservableProperty]
    private string _themeDraftReferenceTextTransform = "none";

    [ObservableProperty]
    private string _themeDraftReferenceStripStyle = "None";

    [ObservableProperty]
    private string _themeDraftReferenceStripPrimaryHex = "#80000000";

    [ObservableProperty]
    private string _themeDraftReferenceStripSecondaryHex = "#00000000";

    [ObservableProperty]
    private string _themeDraftReferenceStripGradientType = "Linear";

    [ObservableProperty]
    private string _themeDraftReferenceStripGradientDirection = "to right";

    public double ThemeDraftReferenceStripGradientAngle
    {
        get => ParseGradientDirectionAngle(ThemeDraftReferenceStripGradientDirection, 90);
        set
        {
            var formatted = FormatGradientDirectionFromAngle(value);
            if (!string.Equals(ThemeDraftReferenceStripGradientDirection, formatted, StringComparison.OrdinalIgnoreCase))
            {
                ThemeDraftReferenceStripGradientDirection = formatted;
            }
        }
    }

    [ObservableProperty]
    private string _themeDraftReferenceStripBorderHex = "#00000000";

    [ObservableProperty]
    private string _themeDraftReferenceStripInAnimation = "none";

    [ObservableProperty]
    private string _themeDraftReferenceStripLoopAnimation = "none";

    [ObservableProperty]
    private int _themeDraftReferenceStripAnimationDurationMs = 100;

    [ObservableProperty]
    private int _themeDraftReferenceStripAnimationIntensity = 100;

    [ObservableProperty]
    private double _themeDraftReferenceLineSpacing = 1.2;

    [ObservableProperty]
    private int _themeDraftReferencePaddingTop = 12;

    [ObservableProperty]
    private int _themeDraftReferencePaddingRight = 24;

    [ObservableProperty]
    private int _themeDraftReferencePaddingBottom = 12;

    [ObservableProperty]
    private int _themeDraftReferencePaddingLeft = 24;

    [ObservableProperty]
    private string _themeDraftReferenceShadowColorHex = "#80000000";

    [ObservableProperty]
    private double _themeDraftReferenceShadowBlur = 4;

    [ObservableProperty]
    private double _themeDraftReferenceShadowDirection = 315;

    [ObservableProperty]
    private int _themeDraftPaddingTop = 80;

    [ObservableProperty]
    private int _themeDraftPaddingBottom = 80;

    [ObservableProperty]
    private int _themeDraftPaddingLeft = 80;

    [ObservableProperty]
    private int _themeDraftPaddingRight = 80;

    [ObservableProperty]
    private string _themeDraftContentAnchorX = "center";

    [ObservableProperty]
    private string _themeDraftContentAnchorY = "center";

    [ObservableProperty]
    private bool _themeDraftReferenceEnabled = true;

    [ObservableProperty]
    private string _themeDraftReferencePosition = "below";

    [ObservableProperty]
    private bool _themeDraftShowVerseNumber = true;

    [ObservableProperty]
    private string _themeDraftLyricsReferenceFormat = "section";

    /// <summary>
    /// Color counterparts of the hex fields, with matching defaults (for example #FFD700 for the
    /// reference colour).
    /// </summary>
    [ObservableProperty]
    private Color _themeDraftMainTextColor = Colors.White;

    [ObservableProperty]
    private Color _themeDraftReferenceColor = Color.Parse("#FFD700");

    [ObservableProperty]
    private Color _themeDraftBackgroundPrimaryColor = Color.Parse("#0D283B");

    [ObservableProperty]
    private Color _themeDraftBackgroundSecondaryColor = Color.Parse("#1A3A5C");

    [ObservableProperty]
    private Color _themeDraftBackgroundOverlayColor = Colors.Black;

    [ObservableProperty]
    private Color _themeDraftMainTextStripPrimaryColor = Color.Parse("#80000000");

    [ObservableProperty]
    private Color _themeDraftMainTextStripSecondaryColor = Color.Parse("#00000000");

    [ObservableProperty]
    private Color _themeDraftMainTextStripBorderColor = Color.Parse("#00000000");

    [ObservableProperty]
    private Color _themeDraftReferenceStripPrimaryColor = Color.Parse("#80000000");

    [ObservableProperty]
    private Color _themeDraftReferenceStripSecondaryColor = Color.Parse("#00000000");

    [ObservableProperty]
    private Color _themeDraftReferenceStripBorderColor = Color.Parse("#00000000");

    [ObservableProperty]
    private Color _themeDraftMainTextShadowColor = Color.Parse("#80000000");

    [ObservableProperty]
    private Color _themeDraftReferenceShadowColor = Color.Parse("#80000000");

    [ObservableProperty]
    private Color _emptyStageBackgroundColor = Color.Parse("#0D283B");

    [ObservableProperty]
    private Color _emptyStageBackgroundGradientStartColor = Color.Parse("#0D283B");

    [ObservableProperty]
    private Color _emptyStageBackgroundGradientEndColor = Color.Parse("#1A3A5C");

    /// <summary>
    /// A get-only collection instance, so bindings keep working when its contents are replaced.
    /// </summary>
    public ObservableCollection<AudioInputDeviceDescriptor> AudioInputDevices { get; } = [];

    /// <summary>
    /// Computed on each read; it is null when no device is selected.
    /// </summary>
    public string? SelectedAudioInputDeviceId => SelectedAudioInputDevice?.Id;

    public ObservableCollection<StageThemePresetDto> ThemePresets { get; } = [];

    /// <summary>
    /// Favourite, built-in and user presets are separate collections, so each list in the view
    /// binds to its own source.
    /// </summary>
    public ObservableCollection<StageThemePresetDto> FavoriteThemePresets { get; } = [];
    public ObservableCollection<StageThemePresetDto> BuiltInThemePresets { get; } = [];
    public ObservableCollection<StageThemePresetDto> UserThemePresets { get; } = [];
    /// <summary>
    /// Favourite preset ids; a HashSet ignores duplicate ids.
    /// </summary>
    private HashSet<Guid> _favoriteThemeIds = [];
    /// <summary>
    /// With an initial and maximum count of 1, only one caller at a time can hold this gate, so
    /// work that waits on it runs one save after another.
    /// </summary>
    private readonly SemaphoreSlim _settingsSaveGate = new(1, 1);
    /// <summary>
    /// Fixed picker choices; each matching draft field's default (for example "Verse", "crossfade",
    /// "Linear") is one of these values.
    /// </summary>
    public ObservableCollection<string> ThemeContentTypeOptions { get; } =
        new(["Verse", "Quote", "Lyrics"]);

    public ObservableCollection<string> ThemeLyricsReferenceFormatOptions { get; } =
        new(["section", "section-count"]);

    public ObservableCollection<string> ThemeTextAlignOptions { get; } =
        new(["left", "center", "right"]);

    public ObservableCollection<string> ThemeBackgroundModeOptions { get; } =
        new(["None", "Solid", "Gradient", "Image"]);

    public ObservableCollection<string> EmptyStageBackgroundModeOptions { get; } =
        new(["Color", "Gradient", "Image"]);

    public ObservableCollection<string> StageLyricsLayoutOptions { get; } =
        new(["lower-third", "full-stage"]);

    public ObservableCollection<string> StageLyricsRefPositionOptions { get; } =
        new(["above", "below"]);

    public ObservableCollection<string> ThemeFontStyleOptions { get; } =
        new(["normal", "italic"]);

    /// <summary>
    /// Starts empty and is filled by PopulateThemeFontFamilyOptions during construction.
    /// </summary>
    public ObservableCollection<string> ThemeFontFamilyOptions { get; } = [];

    public ObservableCollection<string> ThemeContentTransitionOptions { get; } =
        new(["none", "crossfade", "fade-through", "slide-left", "slide-up"]);

    public ObservableCollection<string> ThemeStripInAnimationOptions { get; } =
        new(["none", "fade-up", "fade-down", "slide-left", "slide-right", "pop-in"]);

    public ObservableCollection<string> ThemeStripLoopAnimationOptions { get; } =
        new(["none", "breathe", "pulse", "swing", "glow"]);

    public ObservableCollection<string> ThemeTextDecorationOptions { get; } =
        new(["none", "underline", "underline dotted", "underline dashed", "underline double", "overline", "line-through"]);

    public ObservableCollection<string> ThemeTextTransformOptions { get; } =
        new(["none", "uppercase"]);

    public ObservableCollection<string> ThemeReferencePositionOptions { get; } =
        new(["below", "above"]);

    public ObservableCollection<string> ThemeStripStyleOptions { get; } =
        new(["None", "Solid", "Gradient"]);

    public ObservableCollection<string> ThemeGradientTypeOptions { get; } =
        new(["Linear", "Radial", "Conical"]);

    /// <summary>
    /// CSS gradient keywords; "to bottom" and "to right" equal 180 and 90 degrees, the fallbacks
    /// used by the angle properties.
    /// </summary>
    public ObservableCollection<string> ThemeGradientDirectionOptions { get; } =
        new(["to bottom", "to top", "to right", "to left", "to bottom right", "to bottom left"]);

    public ObservableCollection<string> ThemeAnchorXOptions { get; } =
        new(["left", "center", "right"]);

    public ObservableCollection<string> ThemeAnchorYOptions { get; } =
        new(["top", "center", "bottom"]);

    /// <summary>
    /// The first three services are required; the others default to null, so the view model can be
    /// built without them.
    /// </summary>
    public SettingsViewModel(
        IUserSettingsService settingsService,
        ICurrentUserService currentUserService,
        ILogger<SettingsViewModel> logger,
        IBibleCatalogService? catalogService = null,
        IStageThemeService? stageThemeService = null,
        ICloudApiClient? cloudApiClient = null,
        IAuthGuardService? authGuardService = null,
        DesktopToastService? toastService = null,
        ICreativeDataBackupService? creativeDataBackupService = null)
    {
        _settingsService = settingsService;
        _currentUserService = currentUserService;
        _catalogService = catalogService;
        _stageThemeService = stageThemeService;
        _cloudApiClient = cloudApiClient;
        _authGuardService = authGuardService;
        _toastService = toastService;
        _creativeDataBackupService = creativeDataBackupService;
        _logger = logger;
        // Writing the backing field directly raises no change notification, and the handler below
        // is not attached yet, so the draft does not start dirty.
        _themeDraftSettingsJson = BuildCanonicalDefaultThemeJson();
        // Font options are filled and the fallback background is computed before the handler is
        // attached, so any notifications they raise do not set IsThemeDraftDirty.
        PopulateThemeFontFamilyOptions();
        UpdateThemePreviewFallbackBackground();
        // This handler listens to the view model's own notifications and turns draft or
        // empty-stage edits into one canvas refresh.
        PropertyChanged += (_, e) =>
        {
            // ThemeDraftCanvasState starts with "ThemeDraft" and is raised by this same handler,
            // so without this early return each refresh would trigger itself again without end.
            if (e.PropertyName == nameof(ThemeDraftCanvasState))
            {
                return;
            }

            // While a draft is being applied in bulk, per-property notifications are ignored, so
            // they neither refresh the canvas nor mark the draft dirty.
            if (_isApplyingThemeDraft)
            {
                return;
            }

            // A font family typed or loaded into either text role is added to the picker options
            // when missing, so the combo box can show it.
            if (e.PropertyName is nameof(ThemeDraftMainTextFontFamily) or nameof(ThemeDraftReferenceFontFamily))
            {
                EnsureThemeFontOptionExists(e.PropertyName == nameof(ThemeDraftMainTextFontFamily)
                    ? ThemeDraftMainTextFontFamily
                    : ThemeDraftReferenceFontFamily!);
            }

            // Only names with these prefixes, plus three media-related names, affect the preview
            // canvas; all other changes fall through and do nothing.
            if (e.PropertyName is not null &&
                (e.PropertyName.StartsWith("ThemeDraft", StringComparison.Ordinal) ||
                 e.PropertyName.StartsWith("EmptyStageBackground", StringComparison.Ordinal) ||
                 e.PropertyName == "BackgroundImageBitmap" ||
                 e.PropertyName == "HasImageFile" ||
                 e.PropertyName == "HasActiveMediaFile"))
            {
                // Empty-stage edits also recompute the fallback preview background, for example
                // after EmptyStageBackgroundColorHex changes.
                if (e.PropertyName.StartsWith("EmptyStageBackground", StringComparison.Ordinal))
                {
                    UpdateThemePreviewFallbackBackground();
                }

                // One ThemeDraftCanvasState notification tells the preview to re-read its full
                // state, whichever input changed.
                OnPropertyChanged(nameof(ThemeDraftCanvasState));
                // Only ThemeDraft edits make the draft dirty: changing ThemeDraftPadding sets it,
                // while changing EmptyStageBackgroundColorHex refreshes the canvas but leaves it
                // clean.
                if (!_suppressDraftDirtyTracking &&
                    e.PropertyName.StartsWith("ThemeDraft", StringComparison.Ordinal) &&
                    !string.Equals(e.PropertyName, nameof(IsThemeDraftDirty), StringComparison.Ordinal))
                {
                    IsThemeDraftDirty = true;
                }
            }
        };
    }

    /// <summary>
    /// Builds the font list with preferred fonts first, in their given order, followed by system
    /// fonts in sorted order, with each name appearing once.
    /// </summary>
    private void PopulateThemeFontFamilyOptions()
    {
        var collected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var merged = new List<string>();

        // A name is kept only when UiFontCatalog accepts it, and only the first spelling is kept,
        // because collected ignores case when it compares.
        void Add(string? raw)
        {
            if (!UiFontCatalog.TryNormalizePickableFontName(raw, out var name) || !collected.Add(name))
            {
                return;
            }

            merged.Add(name);
        }

        // Preferred fonts are added first, so a system font whose normalized name matches one of
        // them is dropped and the preferred entry keeps its place near the top.
        foreach (var font in PreferredThemeFonts)
        {
            Add(font);
        }

        foreach (var family in EnumerateSystemFontNames())
        {
            Add(family);
        }

        // The existing collection is cleared and refilled rather than replaced, because the
        // property is get-only and the view stays bound to this instance.
        ThemeFontFamilyOptions.Clear();
        foreach (var family in merged)
        {
            ThemeFontFamilyOptions.Add(family);
        }

        // Runs after the rebuild because Clear removed every earlier entry, so any check against
        // the options sees the final list.
        EnsureThemeDraftFontsInOptions();
    }

    /// <summary>
    /// Returns trimmed, non-blank system font names, deduplicated ignoring case and sorted; on any
    /// exception it returns an empty array, leaving only the preferred fonts.
    /// </summary>
    private static IEnumerable<string> EnumerateSystemFontNames()
    {
        try
        {
            // SystemFonts is read through the non-generic IEnumerable, so each item is handled as
            // object and tested by type below.
            IEnumerable systemFonts = FontManager.Current.SystemFonts;
            if (systemFonts is null)
            {
                return Array.Empty<string>();
            }

            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (object font in systemFonts)
            {
                if (font is null)
                {
                    continue;
                }

                // An item is used directly if it is a string, through Name if it is a FontFamily,
                // and otherwise through a public Name property found by reflection, which may give
                // null.
                var name = font is string s
                    ? s
                    : font is FontFamily ff
                        ? ff.Name
                        : font.GetType().GetProperty("Name")?.GetValue(font)?.ToString();

                if (!string.IsNullOrWhiteSpace(name))
                {
                    names.Add(name.Trim());
                }
            }

            // For example, "Zed", " arial " and "Arial" give "arial" and "Zed": the first spelling
            // added is kept, and the sort ignores case.
            return names.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray();
        }
        catch
        {
            // Font enumeration failures are swallowed here, so building the view model does not
            // fail because of them.
            return Array.Empty<string>();
        }
    }
}
