/*
 * Keeps the theme editor's paired color properties in step and passes on dependent change
 * notifications, through CommunityToolkit.Mvvm hooks that the source generator calls after an
 * observable property takes a new value. Hex-string hooks pass their text to SyncHexToColor with a
 * setter for the matching Color property. Color hooks pass the value back through SyncColorToHex
 * or SyncColorToHexWithAlpha, so an edit on either side updates the other. Other hooks raise
 * PropertyChanged for members derived from the changed value. The three active-theme-id hooks
 * refresh the selected preset and the theme collections, then, unless _suppressAssignmentTracking
 * is set, mark assignments dirty, raise ThemeSelectionChanged and queue a save, in that order.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TelriRix.Application.DTOs;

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

    /// <summary>
    /// Each hex hook passes the new text, which may be null, with a lambda that writes the paired
    /// Color. What happens to text that does not parse is left to SyncHexToColor.
    /// </summary>
    partial void OnThemeDraftMainTextShadowColorHexChanged(string? value)
    {
        SyncHexToColor(value, c => ThemeDraftMainTextShadowColor = c);
    }

    /// <summary>
    /// Raises notifications for every visibility property tied to the strip style so that bound
    /// views read them again. A new member that depends on the style needs its name added to this
    /// list.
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

    partial void OnThemeDraftReferenceStripPrimaryHexChanged(string? value)
    {
        SyncHexToColor(value, c => ThemeDraftReferenceStripPrimaryColor = c);
    }

    partial void OnThemeDraftReferenceStripSecondaryHexChanged(string? value)
    {
        SyncHexToColor(value, c => ThemeDraftReferenceStripSecondaryColor = c);
    }

    partial void OnThemeDraftReferenceStripGradientDirectionChanged(string? value)
    {
        // Invalidate angle computed property
        OnPropertyChanged(nameof(ThemeDraftReferenceStripGradientAngle));
    }

    /// <summary>
    /// ShowReferenceStripPerCornerRadius is notified here and in the style hook above, so it is
    /// read again when either value changes.
    /// </summary>
    partial void OnThemeDraftReferenceStripRadiusUnlinkedChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowReferenceStripPerCornerRadius));
    }

    partial void OnThemeDraftReferenceStripBorderHexChanged(string? value)
    {
        SyncHexToColor(value, c => ThemeDraftReferenceStripBorderColor = c);
    }

    partial void OnThemeDraftReferenceShadowColorHexChanged(string? value)
    {
        SyncHexToColor(value, c => ThemeDraftReferenceShadowColor = c);
    }

    /// <summary>
    /// Turning the reference on or off changes whether the lyrics format options are shown, so that
    /// visibility is announced again.
    /// </summary>
    partial void OnThemeDraftReferenceEnabledChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowLyricsReferenceFormatOptions));
    }

    /// <summary>
    /// Changing the lyrics reference format announces ThemeDraftCanvasState again so that bindings
    /// on it read it afresh.
    /// </summary>
    partial void OnThemeDraftLyricsReferenceFormatChanged(string? value)
    {
        OnPropertyChanged(nameof(ThemeDraftCanvasState));
    }

    partial void OnActiveVerseThemeIdChanged(Guid? value)
    {
        OnPropertyChanged(nameof(SelectedVerseThemePreset));
        RefreshThemeCollections();
        // When _suppressAssignmentTracking is set, the preset and collections still refresh, but
        // the change is not marked dirty, ThemeSelectionChanged is not raised and no save is
        // queued.
        if (_suppressAssignmentTracking)
        {
            return;
        }

        MarkThemeAssignmentsDirty();
        ThemeSelectionChanged?.Invoke(this, EventArgs.Empty);
        QueueThemeAssignmentSave();
    }

    /// <summary>
    /// Same sequence as the verse hook, for the quote theme.
    /// </summary>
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

    /// <summary>
    /// Same sequence again, for the lyrics theme.
    /// </summary>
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

    /// <summary>
    /// Unlike the other Color hooks in this file, the main text and reference colors go through
    /// SyncColorToHex rather than SyncColorToHexWithAlpha.
    /// </summary>
    partial void OnThemeDraftMainTextColorChanged(Color value) =>
        SyncColorToHex(value, h => ThemeDraftMainTextColorHex = h);

    partial void OnThemeDraftReferenceColorChanged(Color value) =>
        SyncColorToHex(value, h => ThemeDraftReferenceColorHex = h);

    /// <summary>
    /// The generated setters fire their hook only when the new value differs from the stored one.
    /// The color-to-hex and hex-to-color hooks therefore stop calling each other once a write
    /// leaves its target unchanged.
    /// </summary>
    partial void OnThemeDraftBackgroundPrimaryColorChanged(Color value) =>
        SyncColorToHexWithAlpha(value, h => ThemeDraftBackgroundPrimaryHex = h);

    partial void OnThemeDraftBackgroundSecondaryColorChanged(Color value) =>
        SyncColorToHexWithAlpha(value, h => ThemeDraftBackgroundSecondaryHex = h);

    partial void OnThemeDraftBackgroundOverlayColorChanged(Color value) =>
        SyncColorToHexWithAlpha(value, h => ThemeDraftBackgroundOverlayColorHex = h);

    partial void OnThemeDraftMainTextStripPrimaryColorChanged(Color value) =>
        SyncColorToHexWithAlpha(value, h => ThemeDraftMainTextStripPrimaryHex = h);

    partial void OnThemeDraftMainTextStripSecondaryColorChanged(Color value) =>
        SyncColorToHexWithAlpha(value, h => ThemeDraftMainTextStripSecondaryHex = h);

    partial void OnThemeDraftMainTextStripBorderColorChanged(Color value) =>
        SyncColorToHexWithAlpha(value, h => ThemeDraftMainTextStripBorderHex = h);

    partial void OnThemeDraftReferenceStripPrimaryColorChanged(Color value) =>
        SyncColorToHexWithAlpha(value, h => ThemeDraftReferenceStripPrimaryHex = h);

    partial void OnThemeDraftReferenceStripSecondaryColorChanged(Color value) =>
        SyncColorToHexWithAlpha(value, h => ThemeDraftReferenceStripSecondaryHex = h);

    partial void OnThemeDraftReferenceStripBorderColorChanged(Color value) =>
        SyncColorToHexWithAlpha(value, h => ThemeDraftReferenceStripBorderHex = h);

    partial void OnThemeDraftMainTextShadowColorChanged(Color value) =>
        SyncColorToHexWithAlpha(value, h => ThemeDraftMainTextShadowColorHex = h);

    partial void OnThemeDraftReferenceShadowColorChanged(Color value) =>
        SyncColorToHexWithAlpha(value, h => ThemeDraftReferenceShadowColorHex = h);

    /// <summary>
    /// The empty-stage background colors use the same SyncColorToHexWithAlpha path as the theme
    /// draft colors, each writing its own hex property.
    /// </summary>
    partial void OnEmptyStageBackgroundColorChanged(Color value) =>
        SyncColorToHexWithAlpha(value, h => EmptyStageBackgroundColorHex = h);

    partial void OnEmptyStageBackgroundGradientStartColorChanged(Color value) =>
        SyncColorToHexWithAlpha(value, h => EmptyStageBackgroundGradientStartHex = h);

    partial void OnEmptyStageBackgroundGradientEndColorChanged(Color value) =>
        SyncColorToHexWithAlpha(value, h => EmptyStageBackgroundGradientEndHex = h);
}
