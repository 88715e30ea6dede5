/*
 * Keeps derived state in step when CommunityToolkit-generated observable properties change: each
 * partial hook runs after its property's value has changed and raises PropertyChanged for the
 * computed flags and values that read it, so bound views re-evaluate them. Hex-string properties
 * are mirrored into their Color counterparts through SyncHexToColor, which each call hands a
 * setter lambda for the matching property. Background mode and image path changes also reload the
 * preview bitmaps, and editor-open, search and preset changes rebuild the theme lists. The zoom
 * hook clamps out-of-range values by reassigning the property, which re-enters that same hook.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using TelriRix.Application.DTOs;

namespace TelriRix.Desktop.ViewModels;

public partial class SettingsViewModel : ObservableObject
{
    /// <summary>
    /// The mode decides which of the color, gradient and image sections are shown, so all three
    /// flags plus the image-file flag are re-raised together before the preview bitmap is reloaded.
    /// </summary>
    partial void OnEmptyStageBackgroundModeChanged(string value)
    {
        OnPropertyChanged(nameof(IsEmptyStageBackgroundColor));
        OnPropertyChanged(nameof(IsEmptyStageBackgroundGradient));
        OnPropertyChanged(nameof(IsEmptyStageBackgroundImage));
        OnPropertyChanged(nameof(HasEmptyStageImageFile));
        ReloadEmptyStageBackgroundImageBitmap();
    }

    /// <summary>
    /// A new path changes both the file-name text and whether a file counts as present, so both are
    /// re-raised before the bitmap reload.
    /// </summary>
    partial void OnEmptyStageBackgroundImagePathChanged(string value)
    {
        OnPropertyChanged(nameof(HasEmptyStageImageFile));
        OnPropertyChanged(nameof(EmptyStageBackgroundImageFileName));
        ReloadEmptyStageBackgroundImageBitmap();
    }

    /// <summary>
    /// Each hex-to-color hook passes only a setter; what happens with the string before the setter
    /// is called is left to SyncHexToColor.
    /// </summary>
    partial void OnEmptyStageBackgroundColorHexChanged(string value)
    {
        SyncHexToColor(value, c => EmptyStageBackgroundColor = c);
    }

    partial void OnEmptyStageBackgroundGradientStartHexChanged(string value)
    {
        SyncHexToColor(value, c => EmptyStageBackgroundGradientStartColor = c);
    }

    partial void OnEmptyStageBackgroundGradientEndHexChanged(string value)
    {
        SyncHexToColor(value, c => EmptyStageBackgroundGradientEndColor = c);
    }

    /// <summary>
    /// The angle is computed from the direction string, so it is re-raised rather than stored.
    /// </summary>
    partial void OnEmptyStageBackgroundGradientDirectionChanged(string value)
    {
        OnPropertyChanged(nameof(EmptyStageBackgroundGradientAngle));
    }

    /// <summary>
    /// Save and duplicate availability depend on whether a save is in progress, so both are
    /// re-evaluated whenever that flag flips.
    /// </summary>
    partial void OnIsSavingThemeChanged(bool value)
    {
        OnPropertyChanged(nameof(CanSaveThemeDraft));
        OnPropertyChanged(nameof(CanDuplicateThemeForEdit));
    }

    partial void OnIsThemeEditorOpenChanged(bool value)
    {
        RefreshThemeCollections();
    }

    /// <summary>
    /// Every per-target tab visibility flag reads the selected target, so all twelve are re-raised
    /// in one pass.
    /// </summary>
    partial void OnSelectedThemeEditorTargetChanged(string value)
    {
        OnPropertyChanged(nameof(IsThemeEditorTargetBackground));
        OnPropertyChanged(nameof(IsThemeEditorTargetMainText));
        OnPropertyChanged(nameof(IsThemeEditorTargetReference));
        OnPropertyChanged(nameof(ShowThemeEditorTextTabBackgroundMessage));
        OnPropertyChanged(nameof(ShowThemeEditorTextTabMainText));
        OnPropertyChanged(nameof(ShowThemeEditorTextTabReference));
        OnPropertyChanged(nameof(ShowThemeEditorBackgroundTabMainBackground));
        OnPropertyChanged(nameof(ShowThemeEditorBackgroundTabMainStrip));
        OnPropertyChanged(nameof(ShowThemeEditorBackgroundTabReferenceStrip));
        OnPropertyChanged(nameof(ShowThemeEditorLayoutTabMainBackground));
        OnPropertyChanged(nameof(ShowThemeEditorLayoutTabMainText));
        OnPropertyChanged(nameof(ShowThemeEditorLayoutTabReference));
    }

    /// <summary>
    /// Each edit of the search text rebuilds the filtered theme lists straight away.
    /// </summary>
    partial void OnThemeSearchQueryChanged(string value) => RefreshThemeCollections();

    /// <summary>
    /// Preview content type and draft content type (further down) raise the same three properties.
    /// </summary>
    partial void OnSelectedPreviewContentTypeChanged(string value)
    {
        OnPropertyChanged(nameof(IsLyricsThemeDraft));
        OnPropertyChanged(nameof(ShowLyricsReferenceFormatOptions));
        OnPropertyChanged(nameof(ThemeDraftCanvasState));
    }

    partial void OnThemeEditorActionMessageChanged(string value)
    {
        OnPropertyChanged(nameof(HasThemeEditorActionMessage));

        // The has-message flag is raised for every change, including clearing it, but only a
        // message with visible text is also shown as a warning toast; with no toast service the
        // message is only surfaced through the bound property.
        if (!string.IsNullOrWhiteSpace(value))
        {
            _toastService?.ShowWarning(value);
        }
    }

    partial void OnThemeEditorZoomPercentChanged(double value)
    {
        // Zoom is kept within 25 to 300 percent.
        var clamped = Math.Clamp(value, 25d, 300d);
        // An out-of-range value such as 400 is replaced with 300; that assignment runs this hook
        // again with 300, which then passes this check and raises the zoom flags, so the early
        // return keeps them from being raised twice. The 0.001 tolerance treats tiny floating
        // differences as in range.
        if (Math.Abs(clamped - value) > 0.001)
        {
            ThemeEditorZoomPercent = clamped;
            return;
        }

        OnPropertyChanged(nameof(CanZoomIn));
        OnPropertyChanged(nameof(CanZoomOut));
    }

    /// <summary>
    /// Theme collections are rebuilt first, then the built-in, editable and save/duplicate flags
    /// and canvas state that read the selected preset are re-raised.
    /// </summary>
    partial void OnSelectedThemePresetChanged(StageThemePresetDto? value)
    {
        RefreshThemeCollections();
        OnPropertyChanged(nameof(IsSelectedThemeBuiltIn));
        OnPropertyChanged(nameof(IsThemeEditorEditable));
        OnPropertyChanged(nameof(CanSaveThemeDraft));
        OnPropertyChanged(nameof(CanDuplicateThemeForEdit));
        OnPropertyChanged(nameof(ThemeDraftCanvasState));
    }

    partial void OnThemeDraftContentTypeChanged(string value)
    {
        OnPropertyChanged(nameof(IsLyricsThemeDraft));
        OnPropertyChanged(nameof(ShowLyricsReferenceFormatOptions));
        OnPropertyChanged(nameof(ThemeDraftCanvasState));
    }

    partial void OnThemeDraftMainTextColorHexChanged(string value)
    {
        SyncHexToColor(value, c => ThemeDraftMainTextColor = c);
    }

    partial void OnThemeDraftReferenceColorHexChanged(string value)
    {
        SyncHexToColor(value, c => ThemeDraftReferenceColor = c);
    }

    /// <summary>
    /// The background mode and the image URL (below) both feed the file-presence flags and the
    /// bitmap reload.
    /// </summary>
    partial void OnThemeDraftBackgroundModeChanged(string value)
    {
        OnPropertyChanged(nameof(IsBackgroundSolid));
        OnPropertyChanged(nameof(IsBackgroundGradient));
        OnPropertyChanged(nameof(IsBackgroundNone));
        OnPropertyChanged(nameof(IsBackgroundMedia));
        OnPropertyChanged(nameof(IsBackgroundImage));
        OnPropertyChanged(nameof(HasImageFile));
        OnPropertyChanged(nameof(HasActiveMediaFile));
        ReloadBackgroundImageBitmap();
    }

    partial void OnThemeDraftBackgroundPrimaryHexChanged(string value)
    {
        SyncHexToColor(value, c => ThemeDraftBackgroundPrimaryColor = c);
    }

    partial void OnThemeDraftBackgroundSecondaryHexChanged(string value)
    {
        SyncHexToColor(value, c => ThemeDraftBackgroundSecondaryColor = c);
    }

    partial void OnThemeDraftBackgroundGradientDirectionChanged(string value)
    {
        OnPropertyChanged(nameof(ThemeDraftBackgroundGradientAngle));
    }

    partial void OnThemeDraftBackgroundImageUrlChanged(string value)
    {
        OnPropertyChanged(nameof(HasImageFile));
        OnPropertyChanged(nameof(HasActiveMediaFile));
        ReloadBackgroundImageBitmap();
    }

    partial void OnThemeDraftBackgroundOverlayColorHexChanged(string value)
    {
        SyncHexToColor(value, c => ThemeDraftBackgroundOverlayColor = c);
    }

    /// <summary>
    /// Strip style governs which color, direction and corner-radius controls show, so all six
    /// visibility flags are re-raised.
    /// </summary>
    partial void OnThemeDraftMainTextStripStyleChanged(string value)
    {
        OnPropertyChanged(nameof(ShowMainTextStripColors));
        OnPropertyChanged(nameof(ShowMainTextStripSolidColor));
        OnPropertyChanged(nameof(ShowMainTextStripGradientColors));
        OnPropertyChanged(nameof(ShowMainTextStripSecondary));
        OnPropertyChanged(nameof(ShowMainTextStripDirection));
        OnPropertyChanged(nameof(ShowMainTextStripPerCornerRadius));
    }

    partial void OnThemeDraftMainTextStripPrimaryHexChanged(string value)
    {
        SyncHexToColor(value, c => ThemeDraftMainTextStripPrimaryColor = c);
    }

    partial void OnThemeDraftMainTextStripSecondaryHexChanged(string value)
    {
        SyncHexToColor(value, c => ThemeDraftMainTextStripSecondaryColor = c);
    }

    partial void OnThemeDraftMainTextStripGradientDirectionChanged(string value)
    {
        OnPropertyChanged(nameof(ThemeDraftMainTextStripGradientAngle));
    }

    /// <summary>
    /// Per-corner radius visibility depends on both the strip style and this unlinked toggle, hence
    /// it is raised from both hooks.
    /// </summary>
    partial void OnThemeDraftMainTextStripRadiusUnlinkedChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowMainTextStripPerCornerRadius));
    }

    partial void OnThemeDraftMainTextStripBorderHexChanged(string value)
    {
        SyncHexToColor(value, c => ThemeDraftMainTextStripBorderColor = c);
    }
}
