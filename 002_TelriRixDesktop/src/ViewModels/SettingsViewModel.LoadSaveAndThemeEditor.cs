/*
 * Loads and saves the user's desktop settings, loads and creates stage theme presets, and drives
 * the theme editor's preview, zoom and target selection. LoadAsync fills the audio device list,
 * reads the stored settings into properties, loads the presets and then restores the active theme
 * ids. While it runs, _suppressAssignmentTracking stays set, and HasPendingThemeAssignments is
 * cleared once it finishes. SaveAsync runs under _settingsSaveGate, reads the stored settings,
 * overwrites the fields this view model owns and writes them back. ThemeDraftCanvasState turns the
 * ThemeDraft* properties and the empty-stage background into one preview state with sample text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using TelriRix.Application.DTOs;
using TelriRix.Desktop.Services;
using TelriRix.Desktop.Models;

namespace TelriRix.Desktop.ViewModels;

public partial class SettingsViewModel : ObservableObject
{
    /// <summary>
    /// Adds the draft's main-text and reference font families to ThemeFontFamilyOptions if they are
    /// missing, so the option list always holds both current draft values.
    /// </summary>
    private void EnsureThemeDraftFontsInOptions()
    {
        EnsureThemeFontOptionExists(ThemeDraftMainTextFontFamily);
        EnsureThemeFontOptionExists(ThemeDraftReferenceFontFamily);
    }

    private void EnsureThemeFontOptionExists(string fontFamily)
    {
        // The value is normalized before the lookup, so the entry that gets added is the
        // normalized form, not the raw input.
        var normalized = NormalizeThemeFontFamily(fontFamily);
        // The match ignores case, so a name that differs from an existing option only in case adds
        // nothing. If "Arial" is listed and the input normalizes to "arial", the list is left as
        // it is.
        if (ThemeFontFamilyOptions.Any(option => string.Equals(option, normalized, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        ThemeFontFamilyOptions.Add(normalized);
    }

    /// <summary>
    /// Builds a new StageCanvasState on every get. The content type comes from
    /// SelectedPreviewContentType, or from ThemeDraftContentType when that is blank. "quote" and
    /// "lyrics" get their own sample text and reference. Any other type gets the scripture sample
    /// with reference "John 3:16" and version "KJV". A lyrics reference reads "Verse 1 of 5" only
    /// when the lyrics reference format is "section-count" (any case), otherwise "Verse 1".
    /// </summary>
    public StageCanvasState ThemeDraftCanvasState
    {
        get
        {
            // The empty-stage background state is built once per get and fills only the Base*
            // background fields, so the preview shows the empty-stage background alongside the
            // theme's own background settings.
            var emptyStageState = BuildEmptyStageBackgroundPreviewState();
            // When the editor is not editable (no preset selected, or a built-in one), the display
            // type is "none", the text is empty and the reference and version are null. All style
            // fields are still copied. Version styling reuses the reference values, and its font
            // size is the reference size minus 13 with a floor of 10. For example, a reference
            // size of 30 gives 17, and 20 gives 10 rather than 7.
            return new StageCanvasState
            {
                DisplayType = IsThemeEditorEditable
                    ? (string.IsNullOrWhiteSpace(SelectedPreviewContentType) ? ThemeDraftContentType : SelectedPreviewContentType).ToLowerInvariant()
                    : "none",
                Text = IsThemeEditorEditable
                    ? (string.IsNullOrWhiteSpace(SelectedPreviewContentType) ? ThemeDraftContentType : SelectedPreviewContentType).Trim().ToLowerInvariant() switch
                    {
                        "quote" => "Faith over fear.",
                        "lyrics" => "Amazing grace, how sweet the sound\nThat saved a wretch like me",
                        _ => "For God so loved the world, that he gave his only Son, that whoever believes in him should not perish but have eternal life."
                    }
                    : string.Empty,
                Reference = IsThemeEditorEditable
                    ? (string.IsNullOrWhiteSpace(SelectedPreviewContentType) ? ThemeDraftContentType : SelectedPreviewContentType).Trim().ToLowerInvariant() switch
                    {
                        "quote" => "Sample Quote Title",
                        "lyrics" => string.Equals(ThemeDraftLyricsReferenceFormat, "section-count", StringComparison.OrdinalIgnoreCase) ? "Verse 1 of 5" : "Verse 1",
                        _ => "John 3:16"
                    }
                    : null,
                Version = IsThemeEditorEditable
                    ? (string.IsNullOrWhiteSpace(SelectedPreviewContentType) ? ThemeDraftContentType : SelectedPreviewContentType).Trim().ToLowerInvariant() switch
                    {
                        "quote" => null,
                        "lyrics" => null,
                        _ => "KJV"
                    }
                    : null,
                ContentTransition = ThemeDraftContentTransition,
                ContentAnimationDurationMs = ThemeDraftContentAnimationDurationMs,
                ContentAnimationIntensity = ThemeDraftContentAnimationIntensity,
                ReferenceEnabled = ThemeDraftReferenceEnabled,
                ShowVerseNumber = ThemeDraftShowVerseNumber,
                LyricsReferenceFormat = ThemeDraftLyricsReferenceFormat,
                ReferencePosition = ThemeDraftReferencePosition,
                MainTextColorHex = ThemeDraftMainTextColorHex,
                MainTextFontSize = ThemeDraftMainTextFontSize,
                MainTextFontWeight = ThemeDraftMainTextFontWeight,
                MainTextFontFamily = ThemeDraftMainTextFontFamily,
                MainTextFontStyle = ThemeDraftMainTextFontStyle,
                MainTextTextDecoration = ThemeDraftMainTextTextDecoration,
                MainTextTransform = ThemeDraftMainTextTransform,
                MainTextAlign = ThemeDraftMainTextAlign,
                MainTextStripStyle = ThemeDraftMainTextStripStyle,
                MainTextStripPrimaryHex = ThemeDraftMainTextStripPrimaryHex,
                MainTextStripSecondaryHex = ThemeDraftMainTextStripSecondaryHex,
                MainTextStripGradientType = ThemeDraftMainTextStripGradientType,
                MainTextStripGradientDirection = ThemeDraftMainTextStripGradientDirection,
                MainTextStripRadius = ThemeDraftMainTextStripRadius,
                MainTextStripRadiusUnlinked = ThemeDraftMainTextStripRadiusUnlinked,
                MainTextStripRadiusTopLeft = ThemeDraftMainTextStripRadiusTopLeft,
                MainTextStripRadiusTopRight = ThemeDraftMainTextStripRadiusTopRight,
                MainTextStripRadiusBottomRight = ThemeDraftMainTextStripRadiusBottomRight,
                MainTextStripRadiusBottomLeft = ThemeDraftMainTextStripRadiusBottomLeft,
                MainTextStripBorderWidth = ThemeDraftMainTextStripBorderWidth,
                MainTextStripBorderHex = ThemeDraftMainTextStripBorderHex,
                MainTextStripFullWidth = ThemeDraftMainTextStripFullWidth,
                MainTextStripInAnimation = ThemeDraftMainTextStripInAnimation,
                MainTextStripLoopAnimation = ThemeDraftMainTextStripLoopAnimation,
                MainStripAnimationDurationMs = ThemeDraftMainStripAnimationDurationMs,
                MainStripAnimationIntensity = ThemeDraftMainStripAnimationIntensity,
                MainStripInStartDelayMs = ThemeDraftMainStripInStartDelayMs,
                MainStripLoopStartDelayMs = ThemeDraftMainStripLoopStartDelayMs,
                MainTextLineSpacing = ThemeDraftMainTextLineSpacing,
                MainTextPaddingTop = ThemeDraftMainTextPaddingTop,
                MainTextPaddingRight = ThemeDraftMainTextPaddingRight,
                MainTextPaddingBottom = ThemeDraftMainTextPaddingBottom,
                MainTextPaddingLeft = ThemeDraftMainTextPaddingLeft,
                MainTextMarginTop = ThemeDraftMainTextMarginTop,
                MainTextMarginRight = ThemeDraftMainTextMarginRight,
                MainTextMarginBottom = ThemeDraftMainTextMarginBottom,
                MainTextMarginLeft = ThemeDraftMainTextMarginLeft,
                MainTextShadowEnabled = ThemeDraftMainTextShadowEnabled,
                MainTextShadowColorHex = ThemeDraftMainTextShadowColorHex,
                MainTextShadowBlur = ThemeDraftMainTextShadowBlur,
                MainTextShadowDepth = ThemeDraftMainTextShadowDepth,
                MainTextShadowDirection = ThemeDraftMainTextShadowDirection,
                ReferenceColorHex = ThemeDraftReferenceColorHex,
                ReferenceFontSize = ThemeDraftReferenceFontSize,
                ReferenceFontWeight = ThemeDraftReferenceFontWeight,
                ReferenceFontFamily = ThemeDraftReferenceFontFamily,
                ReferenceFontStyle = ThemeDraftReferenceFontStyle,
                ReferenceTextDecoration = ThemeDraftReferenceTextDecoration,
                ReferenceTextTransform = ThemeDraftReferenceTextTransform,
                ReferenceTextAlign = ThemeDraftReferenceTextAlign,
                ReferenceStripStyle = ThemeDraftReferenceStripStyle,
                ReferenceStripPrimaryHex = ThemeDraftReferenceStripPrimaryHex,
                ReferenceStripSecondaryHex = ThemeDraftReferenceStripSecondaryHex,
                ReferenceStripGradientType = ThemeDraftReferenceStripGradientType,
                ReferenceStripGradientDirection = ThemeDraftReferenceStripGradientDirection,
                ReferenceStripRadius = ThemeDraftReferenceStripRadius,
                ReferenceStripRadiusUnlinked = ThemeDraftReferenceStripRadiusUnlinked,
                ReferenceStripRadiusTopLeft = ThemeDraftReferenceStripRadiusTopLeft,
                ReferenceStripRadiusTopRight = ThemeDraftReferenceStripRadiusTopRight,
                ReferenceStripRadiusBottomRight = ThemeDraftReferenceStripRadiusBottomRight,
                ReferenceStripRadiusBottomLeft = ThemeDraftReferenceStripRadiusBottomLeft,
                ReferenceStripBorderWidth = ThemeDraftReferenceStripBorderWidth,
                ReferenceStripBorderHex = ThemeDraftReferenceStripBorderHex,
                ReferenceStripFullWidth = ThemeDraftReferenceStripFullWidth,
                ReferenceStripInAnimation = ThemeDraftReferenceStripInAnimation,
                ReferenceStripLoopAnimation = ThemeDraftReferenceStripLoopAnimation,
                ReferenceStripAnimationDurationMs = ThemeDraftReferenceStripAnimationDurationMs,
                ReferenceStripAnimationIntensity = ThemeDraftReferenceStripAnimationIntensity,
                ReferenceStripInStartDelayMs = ThemeDraftReferenceStripInStartDelayMs,
                ReferenceStripLoopStartDelayMs = ThemeDraftReferenceStripLoopStartDelayMs,
                ReferenceLineSpacing = ThemeDraftReferenceLineSpacing,
                ReferencePaddingTop = ThemeDraftReferencePaddingTop,
                ReferencePaddingRight = ThemeDraftReferencePaddingRight,
                ReferencePaddingBottom = ThemeDraftReferencePaddingBottom,
                ReferencePaddingLeft = ThemeDraftReferencePaddingLeft,
                ReferenceMarginTop = ThemeDraftReferenceMarginTop,
                ReferenceMarginRight = ThemeDraftReferenceMarginRight,
                ReferenceMarginBottom = ThemeDraftReferenceMarginBottom,
                ReferenceMarginLeft = ThemeDraftReferenceMarginLeft,
                ReferenceShadowEnabled = ThemeDraftReferenceShadowEnabled,
                ReferenceShadowColorHex = ThemeDraftReferenceShadowColorHex,
                ReferenceShadowBlur = ThemeDraftReferenceShadowBlur,
                ReferenceShadowDepth = ThemeDraftReferenceShadowDepth,
                ReferenceShadowDirection = ThemeDraftReferenceShadowDirection,
                VersionColorHex = ThemeDraftReferenceColorHex,
                VersionFontSize = Math.Max(10, ThemeDraftReferenceFontSize - 13),
                VersionFontWeight = ThemeDraftReferenceFontWeight,
                VersionFontFamily = ThemeDraftReferenceFontFamily,
                VersionFontStyle = ThemeDraftReferenceFontStyle,
                VersionTextDecoration = ThemeDraftReferenceTextDecoration,
                VersionAlign = ThemeDraftReferenceTextAlign,
                VersionShadowEnabled = ThemeDraftReferenceShadowEnabled,
                VersionShadowColorHex = ThemeDraftReferenceShadowColorHex,
                VersionShadowBlur = ThemeDraftReferenceShadowBlur,
                VersionShadowDepth = ThemeDraftReferenceShadowDepth,
                VersionShadowDirection = ThemeDraftReferenceShadowDirection,
                BackgroundMode = ThemeDraftBackgroundMode,
                BackgroundPrimaryHex = ThemeDraftBackgroundPrimaryHex,
                BackgroundSecondaryHex = ThemeDraftBackgroundSecondaryHex,
                BackgroundGradientType = ThemeDraftBackgroundGradientType,
                BackgroundGradientDirection = ThemeDraftBackgroundGradientDirection,
                BackgroundImageUrl = ThemeDraftBackgroundImageUrl,
                BackgroundImageBlur = ThemeDraftBackgroundImageBlur,
                BackgroundOverlayEnabled = ThemeDraftBackgroundOverlayEnabled,
                BackgroundOverlayColorHex = ThemeDraftBackgroundOverlayColorHex,
                BaseBackgroundMode = emptyStageState.BackgroundMode,
                BaseBackgroundPrimaryHex = emptyStageState.BackgroundPrimaryHex,
                BaseBackgroundSecondaryHex = emptyStageState.BackgroundSecondaryHex,
                BaseBackgroundGradientType = emptyStageState.BackgroundGradientType,
                BaseBackgroundGradientDirection = emptyStageState.BackgroundGradientDirection,
                BaseBackgroundImageUrl = emptyStageState.BackgroundImageUrl,
                BaseBackgroundImageBlur = emptyStageState.BackgroundImageBlur,
                PaddingTop = ThemeDraftPaddingTop,
                PaddingBottom = ThemeDraftPaddingBottom,
                PaddingLeft = ThemeDraftPaddingLeft,
                PaddingRight = ThemeDraftPaddingRight,
                ContentAnchorX = ThemeDraftContentAnchorX,
                ContentAnchorY = ThemeDraftContentAnchorY
            };
        }
    }

    /// <summary>
    /// False when no preset is selected, as well as when the selected preset is not built in.
    /// </summary>
    public bool IsSelectedThemeBuiltIn => SelectedThemePreset?.IsBuiltIn == true;

    /// <summary>
    /// Needs a selected preset that is not built in. With no selection this and
    /// IsSelectedThemeBuiltIn are both false, so they are not simple opposites.
    /// </summary>
    public bool IsThemeEditorEditable => SelectedThemePreset is { IsBuiltIn: false };

    /// <summary>
    /// Saving needs an editable preset and duplicating needs a built-in one, so at most one of
    /// these two is true, and both are false while a theme save is running.
    /// </summary>
    public bool CanSaveThemeDraft => !IsSavingTheme && IsThemeEditorEditable;
    public bool CanDuplicateThemeForEdit => !IsSavingTheme && IsSelectedThemeBuiltIn;

    public bool HasThemeEditorActionMessage => !string.IsNullOrWhiteSpace(ThemeEditorActionMessage);

    /// <summary>
    /// A blank target is ignored and leaves the current target in place. Matching is exact and
    /// case-sensitive after trimming, so any other value, such as "maintext", selects "Background".
    /// </summary>
    [RelayCommand]
    private void SetThemeEditorTarget(string target)
    {
        if (string.IsNullOrWhiteSpace(target))
        {
            return;
        }

        SelectedThemeEditorTarget = target.Trim() switch
        {
            "MainText" => "MainText",
            "Reference" => "Reference",
            _ => "Background"
        };
    }

    [RelayCommand]
    private void ZoomIn()
    {
        // Zoom moves in steps of 10 percentage points within 25 to 300. From 295 zooming in gives
        // 300, and from 30 zooming out gives 25.
        ThemeEditorZoomPercent = Math.Clamp(ThemeEditorZoomPercent + 10d, 25d, 300d);
    }

    [RelayCommand]
    private void ZoomOut()
    {
        ThemeEditorZoomPercent = Math.Clamp(ThemeEditorZoomPercent - 10d, 25d, 300d);
    }

    [RelayCommand]
    private void ResetThemeEditorZoom()
    {
        // Resetting also leaves pan mode, so the editor returns to its default view and
        // interaction state.
        ThemeEditorZoomPercent = 100;
        IsThemeEditorPanMode = false;
    }

    [RelayCommand]
    public async Task LoadAsync()
    {
        // Devices are listed first so the stored device id below can be matched against the
        // current list.
        LoadAudioInputDevices();
        // Set before any property is assigned from storage and cleared on the null-settings exit
        // and at the end, so the loading itself is not tracked as theme assignment changes.
        _suppressAssignmentTracking = true;
        var userId = await GetRequiredUserIdAsync();
        var settings = await _settingsService.GetSettingsAsync(userId);
        // With no stored settings, every property keeps its current value and themes are not
        // loaded.
        if (settings is null)
        {
            _suppressAssignmentTracking = false;
            return;
        }

        // A null stored theme falls back to "dark".
        Theme = settings.Theme ?? "dark";
        AutoSendToStage = settings.AutoSendToStage;
        EnableTranscriptVoiceControls = settings.EnableTranscriptVoiceControls;
        QuoteDefaultTitle = settings.QuoteDefaultTitle ?? string.Empty;
        // A stored "video" mode (any case) is loaded as "Color", and a null mode becomes
        // "Gradient". SaveAsync always clears the stored video path, which matches this mapping.
        EmptyStageBackgroundMode = string.Equals(settings.EmptyStageBackgroundMode, "video", StringComparison.OrdinalIgnoreCase)
            ? "Color"
            : settings.EmptyStageBackgroundMode ?? "Gradient";
        EmptyStageBackgroundImagePath = settings.EmptyStageBackgroundImagePath ?? string.Empty;
        // A null stored color or gradient value keeps the property's current value instead of
        // clearing it.
        EmptyStageBackgroundColorHex = settings.StageEmptyColorHex ?? EmptyStageBackgroundColorHex;
        EmptyStageBackgroundGradientStartHex = settings.EmptyStageBackgroundGradientStartHex ?? EmptyStageBackgroundGradientStartHex;
        EmptyStageBackgroundGradientEndHex = settings.EmptyStageBackgroundGradientEndHex ?? EmptyStageBackgroundGradientEndHex;
        EmptyStageBackgroundGradientDirection = settings.EmptyStageBackgroundGradientDirection ?? EmptyStageBackgroundGradientDirection;
        // Runs only after every empty-stage background field is assigned, so it works from the
        // loaded values rather than a mix of old and new ones.
        UpdateThemePreviewFallbackBackground();
        // Anything other than "full-stage" in any case, including null, is loaded as
        // "lower-third", so the property only ever holds one of the two lowercase values.
        StageLyricsLayout = string.Equals(settings.StageLyricsLayout, "full-stage", StringComparison.OrdinalIgnoreCase)
            ? "full-stage"
            : "lower-third";
        // The same rule applies here: only "below" (any case) is kept, and every other value
        // becomes "above".
        StageLyricsRefPosition = string.Equals(settings.StageLyricsRefPosition, "below", StringComparison.OrdinalIgnoreCase)
            ? "below"
            : "above";
        StageLyricsTitleHide = settings.StageLyricsTitleHide;
        DiagnosticsImprovementOptIn = settings.DiagnosticsImprovementOptIn;
        // The stored ids are copied into a new set, so duplicates collapse into one. A null or
        // empty list gives an empty set.
        _favoriteThemeIds = settings.FavoriteThemeIds is { Count: > 0 }
            ? settings.FavoriteThemeIds.ToHashSet()
            : new HashSet<Guid>();

        // The stored device id takes precedence over the device marked as the system default. The
        // default is only used when no stored id is set or the stored id matches no device.
        var defaultDevice = AudioInputDevices.FirstOrDefault(d => d.IsDefault);
        if (!string.IsNullOrWhiteSpace(settings.AudioInputDeviceId))
        {
            SelectedAudioInputDevice = AudioInputDevices.FirstOrDefault(
                d => string.Equals(d.Id, settings.AudioInputDeviceId, StringComparison.OrdinalIgnoreCase))
                ?? defaultDevice;
        }
        else if (defaultDevice is not null)
        {
            SelectedAudioInputDevice = defaultDevice;
        }

        // Assigns only when no device is selected yet. It picks the first listed device, and stays
        // null when the list is empty.
        SelectedAudioInputDevice ??= AudioInputDevices.FirstOrDefault();

        // Presets are loaded before the active ids are restored, so the fallback check and the
        // selected-preset properties can resolve those ids against ThemePresets.
        await LoadThemesAsync();
        ActiveVerseThemeId = settings.ActiveVerseThemeId;
        ActiveQuoteThemeId = settings.ActiveQuoteThemeId;
        ActiveLyricsThemeId = settings.ActiveLyricsThemeId;
        EnsureThemeAssignmentsHaveFallbacks();
        // These change notifications are raised after the ids are set, so bindings read the
        // presets again for the restored ids.
        OnPropertyChanged(nameof(SelectedVerseThemePreset));
        OnPropertyChanged(nameof(SelectedQuoteThemePreset));
        OnPropertyChanged(nameof(SelectedLyricsThemePreset));
        // Tracking is lifted before the pending flag is cleared, so assignments made while loading
        // leave no pending state.
        _suppressAssignmentTracking = false;
        HasPendingThemeAssignments = false;
    }

    /// <summary>
    /// Saves one at a time through _settingsSaveGate. lockTaken ensures the gate is released only
    /// if it was actually acquired. Any exception is logged and not rethrown, and IsSaving is reset
    /// in finally on every path.
    /// </summary>
    [RelayCommand]
    public async Task SaveAsync()
    {
        var lockTaken = false;
        IsSaving = true;
        try
        {
            await _settingsSaveGate.WaitAsync();
            lockTaken = true;
            var userId = await GetRequiredUserIdAsync();
            // Starts from the stored settings so fields this method does not set keep their stored
            // values. A new DTO is used when nothing is stored.
            var existingSettings = await _settingsService.GetSettingsAsync(userId) ?? new UserSettingsDto();
            existingSettings.Theme = Theme;
            existingSettings.AutoSendToStage = AutoSendToStage;
            existingSettings.EnableTranscriptVoiceControls = EnableTranscriptVoiceControls;
            // A blank title is stored as null, and any other title is trimmed.
            existingSettings.QuoteDefaultTitle = string.IsNullOrWhiteSpace(QuoteDefaultTitle) ? null : QuoteDefaultTitle.Trim();
            existingSettings.AudioInputDeviceId = SelectedAudioInputDevice?.Id;
            existingSettings.EmptyStageBackgroundMode = EmptyStageBackgroundMode;
            // An empty image path, including one cleared by RemoveEmptyStageBackgroundImage, is
            // stored as null.
            existingSettings.EmptyStageBackgroundImagePath = string.IsNullOrWhiteSpace(EmptyStageBackgroundImagePath) ? null : EmptyStageBackgroundImagePath;
            existingSettings.EmptyStageBackgroundVideoPath = null;
            existingSettings.StageEmptyColorHex = EmptyStageBackgroundColorHex;
            existingSettings.EmptyStageBackgroundGradientStartHex = EmptyStageBackgroundGradientStartHex;
            existingSettings.EmptyStageBackgroundGradientEndHex = EmptyStageBackgroundGradientEndHex;
            existingSettings.EmptyStageBackgroundGradientDirection = EmptyStageBackgroundGradientDirection;
            existingSettings.StageLyricsLayout = StageLyricsLayout;
            existingSettings.StageLyricsRefPosition = StageLyricsRefPosition;
            existingSettings.StageLyricsTitleHide = StageLyricsTitleHide;
            existingSettings.DiagnosticsImprovementOptIn = DiagnosticsImprovementOptIn;
            existingSettings.ActiveVerseThemeId = ActiveVerseThemeId;
            existingSettings.ActiveQuoteThemeId = ActiveQuoteThemeId;
            existingSettings.ActiveLyricsThemeId = ActiveLyricsThemeId;
            // Ids are sorted so the stored list has a stable order whatever the set's order is.
            existingSettings.FavoriteThemeIds = _favoriteThemeIds.OrderBy(id => id).ToList();

            // Logs only whether an image path is set, not the path itself.
            _logger.LogDebug(
                "Saving desktop settings emptyMode={Mode} emptyColor={Color} gradStart={GradStart} gradEnd={GradEnd} gradDir={GradDir} imagePathSet={HasImage}",
                existingSettings.EmptyStageBackgroundMode,
                existingSettings.StageEmptyColorHex,
                existingSettings.EmptyStageBackgroundGradientStartHex,
                existingSettings.EmptyStageBackgroundGradientEndHex,
                existingSettings.EmptyStageBackgroundGradientDirection,
                !string.IsNullOrWhiteSpace(existingSettings.EmptyStageBackgroundImagePath));

            await _settingsService.SaveSettingsAsync(userId, existingSettings);
            // Cleared only after the write succeeds. A failed save leaves pending assignments
            // marked.
            HasPendingThemeAssignments = false;
        }
        catch (Exception ex)
        {
            // Logs the kind of the image path from DescribeMediaPathKind rather than the path.
            _logger.LogError(ex, "Failed to save settings. emptyMode={Mode} imagePathKind={ImagePathKind}", EmptyStageBackgroundMode, DescribeMediaPathKind(EmptyStageBackgroundImagePath));
        }
        finally
        {
            if (lockTaken)
            {
                _settingsSaveGate.Release();
            }

            IsSaving = false;
        }
    }

    /// <summary>
    /// Export and import keep separate song and theme selections, so each direction builds its
    /// options from its own pair of flags.
    /// </summary>
    private CreativeDataBackupOptions BuildExportCreativeDataOptions()
    {
        return new CreativeDataBackupOptions
        {
            IncludeSongs = ExportCreativeDataIncludeSongs,
            IncludeThemes = ExportCreativeDataIncludeThemes
        };
    }

    private CreativeDataBackupOptions BuildImportCreativeDataOptions()
    {
        return new CreativeDataBackupOptions
        {
            IncludeSongs = ImportCreativeDataIncludeSongs,
            IncludeThemes = ImportCreativeDataIncludeThemes
        };
    }

    /// <summary>
    /// Returns an empty suffix only for exactly 1. Every other count, including 0, gets "s", as in
    /// "0 songs" and "1 song".
    /// </summary>
    private static string Plural(int count) => count == 1 ? string.Empty : "s";

    /// <summary>
    /// Replaces the whole device list with a fresh enumeration. On failure it logs a warning and
    /// clears the list, so a failed enumeration leaves no partial list.
    /// </summary>
    private void LoadAudioInputDevices()
    {
        try
        {
            var devices = NativeAudioCaptureService.GetInputDevices();
            AudioInputDevices.Clear();
            foreach (var device in devices)
            {
                AudioInputDevices.Add(device);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to enumerate audio input devices");
            AudioInputDevices.Clear();
        }
    }

    [RelayCommand]
    private async Task BrowseEmptyStageBackgroundFileAsync(TopLevel topLevel)
    {
        // Without a storage provider the command does nothing.
        if (topLevel.StorageProvider is null)
        {
            return;
        }

        // Allows one file at a time and shows only the listed image extensions.
        var pick = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Choose stage background image",
            AllowMultiple = false,
            FileTypeFilter =
            [
                new FilePickerFileType("Media")
                {
                    Patterns = ["*.png", "*.jpg", "*.jpeg", "*.webp", "*.bmp"]
                }
            ]
        });

        // A cancelled picker gives an empty result, and that, like a missing local path, leaves
        // the current image path unchanged.
        if (pick.FirstOrDefault()?.Path.LocalPath is not { } selectedPath)
        {
            return;
        }

        EmptyStageBackgroundImagePath = selectedPath;
    }

    [RelayCommand]
    private void RemoveEmptyStageBackgroundImage()
    {
        // Set to an empty string, which SaveAsync stores as null.
        EmptyStageBackgroundImagePath = string.Empty;
    }

    [RelayCommand]
    private void RemoveThemeDraftBackgroundImage()
    {
        // Clears only the draft theme's image. The empty-stage background image is a separate
        // property.
        ThemeDraftBackgroundImageUrl = string.Empty;
    }

    [RelayCommand]
    public async Task LoadThemesAsync()
    {
        // Without a theme service the list and the selection are left untouched.
        if (_stageThemeService is null)
        {
            return;
        }

        IsLoadingThemes = true;
        try
        {
            var userId = await GetRequiredUserIdAsync();
            var presets = await _stageThemeService.GetPresetsAsync(userId);
            // The collection is cleared and refilled in place rather than replaced with a new one.
            ThemePresets.Clear();
            foreach (var preset in presets)
            {
                ThemePresets.Add(preset);
            }

            if (SelectedThemePreset is not null)
            {
                // Re-points the selection to the reloaded preset with the same Id. If that Id is
                // gone, the old object stays selected.
                SelectedThemePreset = ThemePresets.FirstOrDefault(p => p.Id == SelectedThemePreset.Id)
                    ?? SelectedThemePreset;
            }

            RefreshThemeCollections();
            OnPropertyChanged(nameof(SelectedVerseThemePreset));
            OnPropertyChanged(nameof(SelectedQuoteThemePreset));
            OnPropertyChanged(nameof(SelectedLyricsThemePreset));
            // Runs after the collections are refreshed so the fallbacks are chosen from the
            // reloaded presets. LoadAsync calls it again once the stored ids are restored.
            EnsureThemeAssignmentsHaveFallbacks();
        }
        catch (Exception ex)
        {
            // A failure is logged and not rethrown. IsLoadingThemes is still reset in finally.
            _logger.LogError(ex, "Failed to load stage theme presets");
        }
        finally
        {
            IsLoadingThemes = false;
        }
    }

    [RelayCommand]
    public async Task CreateThemeFromScratchAsync(string name)
    {
        if (_stageThemeService is null)
        {
            return;
        }

        try
        {
            // The left tab switches before the save, so it has switched even if creation fails.
            ThemeEditorLeftTabIndex = 2;
            var userId = await GetRequiredUserIdAsync();
            // A blank name becomes "New Theme", and other names are trimmed. The new preset starts
            // from the canonical default settings JSON.
            var created = await _stageThemeService.SavePresetAsync(userId, new StageThemePresetDto
            {
                Name = string.IsNullOrWhiteSpace(name) ? "New Theme" : name.Trim(),
                SettingsJson = BuildCanonicalDefaultThemeJson()
            });

            // The list is reloaded before selecting, so the created preset is found by Id among
            // the fresh instances.
            await LoadThemesAsync();
            SelectedThemePreset = ThemePresets.FirstOrDefault(p => p.Id == created.Id);
            // If the created Id is not in the reloaded list, the selection becomes null and no
            // edit begins.
            if (SelectedThemePreset is not null)
            {
                BeginThemeEdit(SelectedThemePreset);
            }
        }
        catch (Exception ex)
        {
            // Errors are logged with the requested name and are not rethrown to the command
            // caller.
            _logger.LogError(ex, "Failed to create theme from scratch. requestedName={Name}", name);
        }
    }
}
