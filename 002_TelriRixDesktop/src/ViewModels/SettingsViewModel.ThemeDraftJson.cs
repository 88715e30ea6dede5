/*
 * Converts a theme between two forms: a flat set of ThemeDraft* view-model properties that the
 * editor binds to, and an indented JSON text held in ThemeDraftSettingsJson. RebuildThemeDraftJson
 * goes from the properties to the JSON, building a StageThemeDefinitionDto and clamping the
 * animation values on the way. ParseThemeDraftJsonToStructured goes back: it parses and normalizes
 * the JSON through StageThemeContract, resets every property to the defaults in
 * ResetStructuredDraft and then overwrites them, with _isApplyingThemeDraft raised for the whole
 * assignment run. The media browse command fills ThemeDraftBackgroundImageUrl from a file picker,
 * or from a URL dialog when no file is chosen. Small static helpers parse enum names, normalize
 * font names, classify media paths and build the default theme JSON, and GetRequiredUserIdAsync
 * turns a missing user identity into an exception.
 */
using TelriRix.Application.Services;
using TelriRix.Application.DTOs;
using TelriRix.Application.Interfaces;
using TelriRix.Desktop.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.SignalR.Client;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace TelriRix.Desktop.ViewModels;

public partial class SettingsViewModel : ObservableObject
{
    /// <summary>
    /// Properties-to-JSON direction of the round trip. Animation durations and intensities are
    /// clamped to 50..200 and start delays to 0..5000, so a duration of 30 is written as 50 and a
    /// delay of 6000 as 5000. Only the DTO gets the clamped numbers; the ThemeDraft* properties
    /// keep whatever they held.
    /// </summary>
    [RelayCommand]
    public void RebuildThemeDraftJson()
    {
        // An unknown content type string becomes Verse through ParseContentType, and a blank
        // lyrics reference format becomes "section". Strip radii and border widths are copied as
        // they are here and are only clamped when the JSON is parsed back. In Background, VideoUrl
        // is always null and any media path or address goes out as ImageUrl, with a blank one
        // written as null. Layout.Padding is taken from the top padding value, not from
        // ThemeDraftPadding.
        var normalized = new StageThemeDefinitionDto
        {
            ContentType = ParseContentType(ThemeDraftContentType),
            ContentTransition = ThemeDraftContentTransition,
            ContentAnimationDurationMs = Math.Clamp(ThemeDraftContentAnimationDurationMs, 50, 200),
            ContentAnimationIntensity = Math.Clamp(ThemeDraftContentAnimationIntensity, 50, 200),
            MainStripAnimationDurationMs = Math.Clamp(ThemeDraftMainStripAnimationDurationMs, 50, 200),
            MainStripAnimationIntensity = Math.Clamp(ThemeDraftMainStripAnimationIntensity, 50, 200),
            MainStripInStartDelayMs = Math.Clamp(ThemeDraftMainStripInStartDelayMs, 0, 5000),
            MainStripLoopStartDelayMs = Math.Clamp(ThemeDraftMainStripLoopStartDelayMs, 0, 5000),
            ReferenceStripAnimationDurationMs = Math.Clamp(ThemeDraftReferenceStripAnimationDurationMs, 50, 200),
            ReferenceStripAnimationIntensity = Math.Clamp(ThemeDraftReferenceStripAnimationIntensity, 50, 200),
            ReferenceStripInStartDelayMs = Math.Clamp(ThemeDraftReferenceStripInStartDelayMs, 0, 5000),
            ReferenceStripLoopStartDelayMs = Math.Clamp(ThemeDraftReferenceStripLoopStartDelayMs, 0, 5000),
            ReferenceEnabled = ThemeDraftReferenceEnabled,
            ShowVerseNumber = ThemeDraftShowVerseNumber,
            LyricsReferenceFormat = string.IsNullOrWhiteSpace(ThemeDraftLyricsReferenceFormat) ? "section" : ThemeDraftLyricsReferenceFormat,
            MainText = new StageTextStyleDto
            {
                ColorHex = ThemeDraftMainTextColorHex,
                FontSize = ThemeDraftMainTextFontSize,
                FontWeight = ThemeDraftMainTextFontWeight,
                FontFamily = ThemeDraftMainTextFontFamily,
                FontStyle = ThemeDraftMainTextFontStyle,
                TextDecoration = ThemeDraftMainTextTextDecoration,
                TextTransform = ThemeDraftMainTextTransform,
                Align = ThemeDraftMainTextAlign,
                StripStyle = ThemeDraftMainTextStripStyle,
                StripPrimaryHex = ThemeDraftMainTextStripPrimaryHex,
                StripSecondaryHex = ThemeDraftMainTextStripSecondaryHex,
                StripGradientType = ThemeDraftMainTextStripGradientType,
                StripGradientDirection = ThemeDraftMainTextStripGradientDirection,
                StripRadius = ThemeDraftMainTextStripRadius,
                StripRadiusUnlinked = ThemeDraftMainTextStripRadiusUnlinked,
                StripRadiusTopLeft = ThemeDraftMainTextStripRadiusTopLeft,
                StripRadiusTopRight = ThemeDraftMainTextStripRadiusTopRight,
                StripRadiusBottomRight = ThemeDraftMainTextStripRadiusBottomRight,
                StripRadiusBottomLeft = ThemeDraftMainTextStripRadiusBottomLeft,
                StripBorderWidth = ThemeDraftMainTextStripBorderWidth,
                StripBorderHex = ThemeDraftMainTextStripBorderHex,
                StripFullWidth = ThemeDraftMainTextStripFullWidth,
                StripInAnimation = ThemeDraftMainTextStripInAnimation,
                StripLoopAnimation = ThemeDraftMainTextStripLoopAnimation,
                LineSpacing = ThemeDraftMainTextLineSpacing,
                PaddingTop = ThemeDraftMainTextPaddingTop,
                PaddingRight = ThemeDraftMainTextPaddingRight,
                PaddingBottom = ThemeDraftMainTextPaddingBottom,
                PaddingLeft = ThemeDraftMainTextPaddingLeft,
                MarginTop = ThemeDraftMainTextMarginTop,
                MarginRight = ThemeDraftMainTextMarginRight,
                MarginBottom = ThemeDraftMainTextMarginBottom,
                MarginLeft = ThemeDraftMainTextMarginLeft,
                ShadowEnabled = ThemeDraftMainTextShadowEnabled,
                ShadowColorHex = ThemeDraftMainTextShadowColorHex,
                ShadowBlur = ThemeDraftMainTextShadowBlur,
                ShadowDepth = ThemeDraftMainTextShadowDepth,
                ShadowDirection = ThemeDraftMainTextShadowDirection
            },
            ReferenceText = new StageTextStyleDto
            {
                ColorHex = ThemeDraftReferenceColorHex,
                FontSize = ThemeDraftReferenceFontSize,
                FontWeight = ThemeDraftReferenceFontWeight,
                FontFamily = ThemeDraftReferenceFontFamily,
                FontStyle = ThemeDraftReferenceFontStyle,
                TextDecoration = ThemeDraftReferenceTextDecoration,
                TextTransform = ThemeDraftReferenceTextTransform,
                Align = ThemeDraftReferenceTextAlign,
                StripStyle = ThemeDraftReferenceStripStyle,
                StripPrimaryHex = ThemeDraftReferenceStripPrimaryHex,
                StripSecondaryHex = ThemeDraftReferenceStripSecondaryHex,
                StripGradientType = ThemeDraftReferenceStripGradientType,
                StripGradientDirection = ThemeDraftReferenceStripGradientDirection,
                StripRadius = ThemeDraftReferenceStripRadius,
                StripRadiusUnlinked = ThemeDraftReferenceStripRadiusUnlinked,
                StripRadiusTopLeft = ThemeDraftReferenceStripRadiusTopLeft,
                StripRadiusTopRight = ThemeDraftReferenceStripRadiusTopRight,
                StripRadiusBottomRight = ThemeDraftReferenceStripRadiusBottomRight,
                StripRadiusBottomLeft = ThemeDraftReferenceStripRadiusBottomLeft,
                StripBorderWidth = ThemeDraftReferenceStripBorderWidth,
                StripBorderHex = ThemeDraftReferenceStripBorderHex,
                StripFullWidth = ThemeDraftReferenceStripFullWidth,
                StripInAnimation = ThemeDraftReferenceStripInAnimation,
                StripLoopAnimation = ThemeDraftReferenceStripLoopAnimation,
                LineSpacing = ThemeDraftReferenceLineSpacing,
                PaddingTop = ThemeDraftReferencePaddingTop,
                PaddingRight = ThemeDraftReferencePaddingRight,
                PaddingBottom = ThemeDraftReferencePaddingBottom,
                PaddingLeft = ThemeDraftReferencePaddingLeft,
                MarginTop = ThemeDraftReferenceMarginTop,
                MarginRight = ThemeDraftReferenceMarginRight,
                MarginBottom = ThemeDraftReferenceMarginBottom,
                MarginLeft = ThemeDraftReferenceMarginLeft,
                ShadowEnabled = ThemeDraftReferenceShadowEnabled,
                ShadowColorHex = ThemeDraftReferenceShadowColorHex,
                ShadowBlur = ThemeDraftReferenceShadowBlur,
                ShadowDepth = ThemeDraftReferenceShadowDepth,
                ShadowDirection = ThemeDraftReferenceShadowDirection
            },
            Background = new StageBackgroundStyleDto
            {
                Mode = ParseBackgroundMode(ThemeDraftBackgroundMode),
                PrimaryHex = ThemeDraftBackgroundPrimaryHex,
                SecondaryHex = ThemeDraftBackgroundSecondaryHex,
                GradientType = ThemeDraftBackgroundGradientType,
                GradientDirection = ThemeDraftBackgroundGradientDirection,
                ImageUrl = string.IsNullOrWhiteSpace(ThemeDraftBackgroundImageUrl) ? null : ThemeDraftBackgroundImageUrl,
                ImageBlur = ThemeDraftBackgroundImageBlur,
                VideoUrl = null,
                OverlayEnabled = ThemeDraftBackgroundOverlayEnabled,
                OverlayColorHex = ThemeDraftBackgroundOverlayColorHex
            },
            Layout = new StageLayoutStyleDto
            {
                Padding = ThemeDraftPaddingTop,
                PaddingTop = ThemeDraftPaddingTop,
                PaddingBottom = ThemeDraftPaddingBottom,
                PaddingLeft = ThemeDraftPaddingLeft,
                PaddingRight = ThemeDraftPaddingRight,
                ReferencePosition = ThemeDraftReferencePosition,
                AnchorX = ThemeDraftContentAnchorX,
                AnchorY = ThemeDraftContentAnchorY
            }
        };

        // Apart from indentation this uses default serializer options, so property names are
        // written as declared on the DTOs. This differs from the default theme, which goes through
        // StageThemeContract.Serialize.
        ThemeDraftSettingsJson = JsonSerializer.Serialize(normalized, new JsonSerializerOptions
        {
            WriteIndented = true
        });
    }

    /// <summary>
    /// The command parameter is the window or top level that hosts the button. The file picker is
    /// tried first, and the URL dialog is only the fallback when no file path comes back. Both
    /// images and videos end up in ThemeDraftBackgroundImageUrl.
    /// </summary>
    [RelayCommand]
    private async Task BrowseMediaFileAsync(TopLevel? topLevel)
    {
        // Without a TopLevel there is no storage provider to open a picker from and no owner for
        // the dialog, so the command does nothing.
        if (topLevel is null)
        {
            return;
        }

        // Allows a single selection, with one filter entry that groups the video and image
        // extensions together.
        var filePickerOptions = new Avalonia.Platform.Storage.FilePickerOpenOptions
        {
            Title = "Selecionar mídia",
            AllowMultiple = false,
            FileTypeFilter =
            [
                new Avalonia.Platform.Storage.FilePickerFileType("Mídia")
                {
                    Patterns = ["*.mp4", "*.mkv", "*.mov", "*.avi", "*.jpg", "*.jpeg", "*.png", "*.bmp", "*.gif", "*.webp"]
                }
            ]
        };

        // On cancel the picker returns an empty list.
        var files = await topLevel.StorageProvider.OpenFilePickerAsync(filePickerOptions);
        // FirstOrDefault turns an empty result into null. LocalPath converts the chosen file URI
        // into a plain file system path.
        var selectedPath = files.FirstOrDefault()?.Path.LocalPath;
        if (!string.IsNullOrWhiteSpace(selectedPath))
        {
            ThemeDraftBackgroundImageUrl = selectedPath;
            // Returning here keeps the URL dialog from opening after a file has already been
            // chosen.
            return;
        }

        // Reached when the picker was cancelled or the chosen item had no local path. The dialog
        // only opens when the TopLevel is a Window; otherwise the result is null.
        var selectedUrl = await PromptForMediaUrlAsync(topLevel);
        // A blank or cancelled answer leaves the current background value untouched.
        if (!string.IsNullOrWhiteSpace(selectedUrl))
        {
            ThemeDraftBackgroundImageUrl = selectedUrl;
        }
    }

    /// <summary>
    /// Asks for an image or video URL in a dialog over the window the picker was opened from;
    /// null when the dialog is cancelled.
    /// </summary>
    private static async Task<string?> PromptForMediaUrlAsync(TopLevel topLevel)
        => topLevel is Window owner ? await new Views.MediaUrlDialog().ShowDialog(owner) : null;

    /// <summary>
    /// JSON-to-properties direction of the round trip, the inverse of RebuildThemeDraftJson. It
    /// applies the same clamping ranges again, plus its own ranges for strip radius, border width
    /// and image blur.
    /// </summary>
    [RelayCommand]
    public void ParseThemeDraftJsonToStructured()
    {
        // The parse also normalizes the theme, so the code below reads a complete DTO. Its two
        // extra outputs are discarded.
        if (!TelriRix.Application.DTOs.StageThemeContract.TryParseAndNormalize(
                ThemeDraftSettingsJson,
                out var normalized,
                out _,
                out _))
        {
            // On failure nothing is assigned, so the properties and the preview keep the last good
            // theme while the JSON text is invalid.
            _logger.LogWarning("Theme draft parse failed; keeping current structured state to avoid preview reset.");
            return;
        }

        // The flag stays raised while dozens of properties change one at a time. The finally block
        // lowers it even if a setter throws, so it cannot stay set.
        _isApplyingThemeDraft = true;
        try
        {
            // Every property first gets its built-in default and is then overwritten below, so the
            // end state depends only on the parsed theme and not on the previous draft.
            ResetStructuredDraft();
            // The enum name written here is read back case-insensitively by ParseContentType on
            // the next rebuild.
            ThemeDraftContentType = normalized.ContentType.ToString();
            // A blank transition becomes "crossfade", the same value ResetStructuredDraft uses.
            ThemeDraftContentTransition = string.IsNullOrWhiteSpace(normalized.ContentTransition) ? "crossfade" : normalized.ContentTransition;
            // Same ranges as in RebuildThemeDraftJson, so a duration of 250 in the JSON shows as
            // 200 in the editor.
            ThemeDraftContentAnimationDurationMs = Math.Clamp(normalized.ContentAnimationDurationMs, 50, 200);
            ThemeDraftContentAnimationIntensity = Math.Clamp(normalized.ContentAnimationIntensity, 50, 200);
            ThemeDraftMainStripAnimationDurationMs = Math.Clamp(normalized.MainStripAnimationDurationMs, 50, 200);
            ThemeDraftMainStripAnimationIntensity = Math.Clamp(normalized.MainStripAnimationIntensity, 50, 200);
            ThemeDraftMainStripInStartDelayMs = Math.Clamp(normalized.MainStripInStartDelayMs, 0, 5000);
            ThemeDraftMainStripLoopStartDelayMs = Math.Clamp(normalized.MainStripLoopStartDelayMs, 0, 5000);
            ThemeDraftReferenceStripAnimationDurationMs = Math.Clamp(normalized.ReferenceStripAnimationDurationMs, 50, 200);
            ThemeDraftReferenceStripAnimationIntensity = Math.Clamp(normalized.ReferenceStripAnimationIntensity, 50, 200);
            ThemeDraftReferenceStripInStartDelayMs = Math.Clamp(normalized.ReferenceStripInStartDelayMs, 0, 5000);
            ThemeDraftReferenceStripLoopStartDelayMs = Math.Clamp(normalized.ReferenceStripLoopStartDelayMs, 0, 5000);
            ThemeDraftReferenceEnabled = normalized.ReferenceEnabled;
            ThemeDraftShowVerseNumber = normalized.ShowVerseNumber;
            ThemeDraftLyricsReferenceFormat = string.IsNullOrWhiteSpace(normalized.LyricsReferenceFormat) ? "section" : normalized.LyricsReferenceFormat;
            // Layout may be absent, hence the null-conditional access and the "below" fallback.
            ThemeDraftReferencePosition = normalized.Layout?.ReferencePosition ?? "below";

            ThemeDraftMainTextColorHex = normalized.MainText.ColorHex;
            ThemeDraftMainTextFontSize = normalized.MainText.FontSize;
            ThemeDraftMainTextFontWeight = normalized.MainText.FontWeight;
            // A blank font family or "inherit" becomes "Inter"; any other name is trimmed.
            ThemeDraftMainTextFontFamily = NormalizeThemeFontFamily(normalized.MainText.FontFamily);
            ThemeDraftMainTextFontStyle = normalized.MainText.FontStyle;
            ThemeDraftMainTextTextDecoration = normalized.MainText.TextDecoration;
            ThemeDraftMainTextTransform = normalized.MainText.TextTransform;
            ThemeDraftMainTextAlign = normalized.MainText.Align;
            ThemeDraftMainTextStripStyle = normalized.MainText.StripStyle;
            ThemeDraftMainTextStripPrimaryHex = normalized.MainText.StripPrimaryHex;
            ThemeDraftMainTextStripSecondaryHex = normalized.MainText.StripSecondaryHex;
            // A blank gradient type or direction falls back to "Linear" and "to right", matching
            // the reset defaults.
            ThemeDraftMainTextStripGradientType = string.IsNullOrWhiteSpace(normalized.MainText.StripGradientType) ? "Linear" : normalized.MainText.StripGradientType;
            ThemeDraftMainTextStripGradientDirection = string.IsNullOrWhiteSpace(normalized.MainText.StripGradientDirection) ? "to right" : normalized.MainText.StripGradientDirection;
            // Radii are limited to 0..200, so -5 becomes 0 and 300 becomes 200. The rebuild
            // direction does not clamp these.
            ThemeDraftMainTextStripRadius = Math.Clamp(normalized.MainText.StripRadius, 0, 200);
            ThemeDraftMainTextStripRadiusUnlinked = normalized.MainText.StripRadiusUnlinked;
            ThemeDraftMainTextStripRadiusTopLeft = Math.Clamp(normalized.MainText.StripRadiusTopLeft, 0, 200);
            ThemeDraftMainTextStripRadiusTopRight = Math.Clamp(normalized.MainText.StripRadiusTopRight, 0, 200);
            ThemeDraftMainTextStripRadiusBottomRight = Math.Clamp(normalized.MainText.StripRadiusBottomRight, 0, 200);
            ThemeDraftMainTextStripRadiusBottomLeft = Math.Clamp(normalized.MainText.StripRadiusBottomLeft, 0, 200);
            // The border width is limited to 0..30, so 45 becomes 30.
            ThemeDraftMainTextStripBorderWidth = Math.Clamp(normalized.MainText.StripBorderWidth, 0, 30);
            // A blank border colour gets the same value ResetStructuredDraft uses.
            ThemeDraftMainTextStripBorderHex = string.IsNullOrWhiteSpace(normalized.MainText.StripBorderHex) ? "#00000000" : normalized.MainText.StripBorderHex;
            ThemeDraftMainTextStripFullWidth = normalized.MainText.StripFullWidth;
            // A missing in or loop animation becomes "none".
            ThemeDraftMainTextStripInAnimation = string.IsNullOrWhiteSpace(normalized.MainText.StripInAnimation) ? "none" : normalized.MainText.StripInAnimation;
            ThemeDraftMainTextStripLoopAnimation = string.IsNullOrWhiteSpace(normalized.MainText.StripLoopAnimation) ? "none" : normalized.MainText.StripLoopAnimation;
            ThemeDraftMainTextLineSpacing = normalized.MainText.LineSpacing;
            ThemeDraftMainTextPaddingTop = normalized.MainText.PaddingTop;
            ThemeDraftMainTextPaddingRight = normalized.MainText.PaddingRight;
            ThemeDraftMainTextPaddingBottom = normalized.MainText.PaddingBottom;
            ThemeDraftMainTextPaddingLeft = normalized.MainText.PaddingLeft;
            ThemeDraftMainTextMarginTop = normalized.MainText.MarginTop;
            ThemeDraftMainTextMarginRight = normalized.MainText.MarginRight;
            ThemeDraftMainTextMarginBottom = normalized.MainText.MarginBottom;
            ThemeDraftMainTextMarginLeft = normalized.MainText.MarginLeft;
            ThemeDraftMainTextShadowEnabled = normalized.MainText.ShadowEnabled;
            ThemeDraftMainTextShadowColorHex = normalized.MainText.ShadowColorHex;
            ThemeDraftMainTextShadowBlur = normalized.MainText.ShadowBlur;
            ThemeDraftMainTextShadowDepth = normalized.MainText.ShadowDepth;
            ThemeDraftMainTextShadowDirection = normalized.MainText.ShadowDirection;

            // The reference text block follows the main text block with the same defaults, clamps
            // and font normalization.
            ThemeDraftReferenceColorHex = normalized.ReferenceText.ColorHex;
            ThemeDraftReferenceFontSize = normalized.ReferenceText.FontSize;
            ThemeDraftReferenceFontWeight = normalized.ReferenceText.FontWeight;
            ThemeDraftReferenceFontFamily = NormalizeThemeFontFamily(normalized.ReferenceText.FontFamily);
            ThemeDraftReferenceFontStyle = normalized.ReferenceText.FontStyle;
            ThemeDraftReferenceTextDecoration = normalized.ReferenceText.TextDecoration;
            ThemeDraftReferenceTextTransform = normalized.ReferenceText.TextTransform;
            ThemeDraftReferenceTextAlign = normalized.ReferenceText.Align;
            ThemeDraftReferenceStripStyle = normalized.ReferenceText.StripStyle;
            ThemeDraftReferenceStripPrimaryHex = normalized.ReferenceText.StripPrimaryHex;
            ThemeDraftReferenceStripSecondaryHex = normalized.ReferenceText.StripSecondaryHex;
            ThemeDraftReferenceStripGradientType = string.IsNullOrWhiteSpace(normalized.ReferenceText.StripGradientType) ? "Linear" : normalized.ReferenceText.StripGradientType;
            ThemeDraftReferenceStripGradientDirection = string.IsNullOrWhiteSpace(normalized.ReferenceText.StripGradientDirection) ? "to right" : normalized.ReferenceText.StripGradientDirection;
            ThemeDraftReferenceStripRadius = Math.Clamp(normalized.ReferenceText.StripRadius, 0, 200);
            ThemeDraftReferenceStripRadiusUnlinked = normalized.ReferenceText.StripRadiusUnlinked;
            ThemeDraftReferenceStripRadiusTopLeft = Math.Clamp(normalized.ReferenceText.StripRadiusTopLeft, 0, 200);
            ThemeDraftReferenceStripRadiusTopRight = Math.Clamp(normalized.ReferenceText.StripRadiusTopRight, 0, 200);
            ThemeDraftReferenceStripRadiusBottomRight = Math.Clamp(normalized.ReferenceText.StripRadiusBottomRight, 0, 200);
            ThemeDraftReferenceStripRadiusBottomLeft = Math.Clamp(normalized.ReferenceText.StripRadiusBottomLeft, 0, 200);
            ThemeDraftReferenceStripBorderWidth = Math.Clamp(normalized.ReferenceText.StripBorderWidth, 0, 30);
            ThemeDraftReferenceStripBorderHex = string.IsNullOrWhiteSpace(normalized.ReferenceText.StripBorderHex) ? "#00000000" : normalized.ReferenceText.StripBorderHex;
            ThemeDraftReferenceStripFullWidth = normalized.ReferenceText.StripFullWidth;
            ThemeDraftReferenceStripInAnimation = string.IsNullOrWhiteSpace(normalized.ReferenceText.StripInAnimation) ? "none" : normalized.ReferenceText.StripInAnimation;
            ThemeDraftReferenceStripLoopAnimation = string.IsNullOrWhiteSpace(normalized.ReferenceText.StripLoopAnimation) ? "none" : normalized.ReferenceText.StripLoopAnimation;
            ThemeDraftReferenceLineSpacing = normalized.ReferenceText.LineSpacing;
            ThemeDraftReferencePaddingTop = normalized.ReferenceText.PaddingTop;
            ThemeDraftReferencePaddingRight = normalized.ReferenceText.PaddingRight;
            ThemeDraftReferencePaddingBottom = normalized.ReferenceText.PaddingBottom;
            ThemeDraftReferencePaddingLeft = normalized.ReferenceText.PaddingLeft;
            ThemeDraftReferenceMarginTop = normalized.ReferenceText.MarginTop;
            ThemeDraftReferenceMarginRight = normalized.ReferenceText.MarginRight;
            ThemeDraftReferenceMarginBottom = normalized.ReferenceText.MarginBottom;
            ThemeDraftReferenceMarginLeft = normalized.ReferenceText.MarginLeft;
            ThemeDraftReferenceShadowEnabled = normalized.ReferenceText.ShadowEnabled;
            ThemeDraftReferenceShadowColorHex = normalized.ReferenceText.ShadowColorHex;
            ThemeDraftReferenceShadowBlur = normalized.ReferenceText.ShadowBlur;
            ThemeDraftReferenceShadowDepth = normalized.ReferenceText.ShadowDepth;
            ThemeDraftReferenceShadowDirection = normalized.ReferenceText.ShadowDirection;

            // Image maps to the literal "Image", and every other mode uses its enum name. Both
            // forms parse back through ParseBackgroundMode.
            ThemeDraftBackgroundMode = normalized.Background.Mode == StageBackgroundMode.Image ? "Image" : normalized.Background.Mode.ToString();
            ThemeDraftBackgroundPrimaryHex = normalized.Background.PrimaryHex;
            ThemeDraftBackgroundSecondaryHex = normalized.Background.SecondaryHex;
            ThemeDraftBackgroundGradientType = string.IsNullOrWhiteSpace(normalized.Background.GradientType) ? "Linear" : normalized.Background.GradientType;
            ThemeDraftBackgroundGradientDirection = normalized.Background.GradientDirection;
            // ImageUrl is preferred, then VideoUrl, then an empty string. A video address
            // therefore lands in the image field, and on the next rebuild it is written out as
            // ImageUrl.
            ThemeDraftBackgroundImageUrl = normalized.Background.ImageUrl ?? normalized.Background.VideoUrl ?? string.Empty;
            // Blur is clamped as a double, so 75.5 becomes 50 and -1 becomes 0.
            ThemeDraftBackgroundImageBlur = Math.Clamp(normalized.Background.ImageBlur, 0d, 50d);
            ThemeDraftBackgroundOverlayEnabled = normalized.Background.OverlayEnabled;
            ThemeDraftBackgroundOverlayColorHex = normalized.Background.OverlayColorHex;

            // With no Layout, Padding is 80 and each side falls back to it, giving 80 on all four
            // sides. With a Layout, the sides take their own values when those are present.
            ThemeDraftPadding = normalized.Layout?.Padding ?? 80;
            ThemeDraftPaddingTop = normalized.Layout?.PaddingTop ?? ThemeDraftPadding;
            ThemeDraftPaddingBottom = normalized.Layout?.PaddingBottom ?? ThemeDraftPadding;
            ThemeDraftPaddingLeft = normalized.Layout?.PaddingLeft ?? ThemeDraftPadding;
            ThemeDraftPaddingRight = normalized.Layout?.PaddingRight ?? ThemeDraftPadding;
            // Missing anchors centre the content on both axes.
            ThemeDraftContentAnchorX = normalized.Layout?.AnchorX ?? "center";
            ThemeDraftContentAnchorY = normalized.Layout?.AnchorY ?? "center";
        }
        finally
        {
            // Lowered before the notification below, so anything reacting to it sees the flag
            // already cleared.
            _isApplyingThemeDraft = false;
        }

        // Raised once after all values are in place, telling bindings on the computed
        // ThemeDraftCanvasState to read it again from the full new state.
        OnPropertyChanged(nameof(ThemeDraftCanvasState));
    }

    /// <summary>
    /// Built-in defaults for every structured field, used by ParseThemeDraftJsonToStructured before
    /// it applies a parsed theme. Main text defaults to size 84 with 16/24 padding, and reference
    /// text to size 55 with 12/24 padding.
    /// </summary>
    private void ResetStructuredDraft()
    {
        ThemeDraftContentType = "Verse";
        ThemeDraftContentTransition = "crossfade";
        ThemeDraftContentAnimationDurationMs = 100;
        ThemeDraftContentAnimationIntensity = 100;

        // Main text starts with no strip, no shadow and no animation, and all four radii are zero
        // while the radii stay linked.
        ThemeDraftMainTextColorHex = "#FFFFFF";
        ThemeDraftMainTextFontSize = 84;
        ThemeDraftMainTextFontWeight = 400;
        ThemeDraftMainTextFontFamily = "Inter";
        ThemeDraftMainTextFontStyle = "normal";
        ThemeDraftMainTextTextDecoration = "none";
        ThemeDraftMainTextTransform = "none";
        ThemeDraftMainTextAlign = "center";
        ThemeDraftMainTextStripStyle = "None";
        ThemeDraftMainTextStripPrimaryHex = "#80000000";
        ThemeDraftMainTextStripSecondaryHex = "#00000000";
        ThemeDraftMainTextStripGradientType = "Linear";
        ThemeDraftMainTextStripGradientDirection = "to right";
        ThemeDraftMainTextStripRadius = 0;
        ThemeDraftMainTextStripRadiusUnlinked = false;
        ThemeDraftMainTextStripRadiusTopLeft = 0;
        ThemeDraftMainTextStripRadiusTopRight = 0;
        ThemeDraftMainTextStripRadiusBottomRight = 0;
        ThemeDraftMainTextStripRadiusBottomLeft = 0;
        ThemeDraftMainTextStripBorderWidth = 0;
        ThemeDraftMainTextStripBorderHex = "#00000000";
        ThemeDraftMainTextStripFullWidth = false;
        ThemeDraftMainTextStripInAnimation = "none";
        ThemeDraftMainTextStripLoopAnimation = "none";
        ThemeDraftMainStripAnimationDurationMs = 100;
        ThemeDraftMainStripAnimationIntensity = 100;
        ThemeDraftMainStripInStartDelayMs = 0;
        ThemeDraftMainStripLoopStartDelayMs = 0;
        ThemeDraftMainTextLineSpacing = 1.2;
        ThemeDraftMainTextPaddingTop = 16;
        ThemeDraftMainTextPaddingRight = 24;
        ThemeDraftMainTextPaddingBottom = 16;
        ThemeDraftMainTextPaddingLeft = 24;
        ThemeDraftMainTextMarginTop = 0;
        ThemeDraftMainTextMarginRight = 0;
        ThemeDraftMainTextMarginBottom = 0;
        ThemeDraftMainTextMarginLeft = 0;
        ThemeDraftMainTextShadowEnabled = false;
        ThemeDraftMainTextShadowColorHex = "#80000000";
        ThemeDraftMainTextShadowBlur = 4;
        ThemeDraftMainTextShadowDepth = 0;
        ThemeDraftMainTextShadowDirection = 315;

        // The reference block mirrors the main text defaults except for its colour, its font size
        // and a smaller vertical padding.
        ThemeDraftReferenceColorHex = "#FFD700";
        ThemeDraftReferenceFontSize = 55;
        ThemeDraftReferenceFontWeight = 400;
        ThemeDraftReferenceFontFamily = "Inter";
        ThemeDraftReferenceFontStyle = "normal";
        ThemeDraftReferenceTextDecoration = "none";
        ThemeDraftReferenceTextTransform = "none";
        ThemeDraftReferenceTextAlign = "center";
        ThemeDraftReferenceStripStyle = "None";
        ThemeDraftReferenceStripPrimaryHex = "#80000000";
        ThemeDraftReferenceStripSecondaryHex = "#00000000";
        ThemeDraftReferenceStripGradientType = "Linear";
        ThemeDraftReferenceStripGradientDirection = "to right";
        ThemeDraftReferenceStripRadius = 0;
        ThemeDraftReferenceStripRadiusUnlinked = false;
        ThemeDraftReferenceStripRadiusTopLeft = 0;
        ThemeDraftReferenceStripRadiusTopRight = 0;
        ThemeDraftReferenceStripRadiusBottomRight = 0;
        ThemeDraftReferenceStripRadiusBottomLeft = 0;
        ThemeDraftReferenceStripBorderWidth = 0;
        ThemeDraftReferenceStripBorderHex = "#00000000";
        ThemeDraftReferenceStripFullWidth = false;
        ThemeDraftReferenceStripInAnimation = "none";
        ThemeDraftReferenceStripLoopAnimation = "none";
        ThemeDraftReferenceStripAnimationDurationMs = 100;
        ThemeDraftReferenceStripAnimationIntensity = 100;
        ThemeDraftReferenceStripInStartDelayMs = 0;
        ThemeDraftReferenceStripLoopStartDelayMs = 0;
        ThemeDraftReferenceLineSpacing = 1.2;
        ThemeDraftReferencePaddingTop = 12;
        ThemeDraftReferencePaddingRight = 24;
        ThemeDraftReferencePaddingBottom = 12;
        ThemeDraftReferencePaddingLeft = 24;
        ThemeDraftReferenceMarginTop = 0;
        ThemeDraftReferenceMarginRight = 0;
        ThemeDraftReferenceMarginBottom = 0;
        ThemeDraftReferenceMarginLeft = 0;
        ThemeDraftReferenceShadowEnabled = false;
        ThemeDraftReferenceShadowColorHex = "#80000000";
        ThemeDraftReferenceShadowBlur = 4;
        ThemeDraftReferenceShadowDepth = 0;
        ThemeDraftReferenceShadowDirection = 315;

        // No background by default and no media path. The gradient colours and direction are
        // preset so that switching the mode shows something at once.
        ThemeDraftBackgroundMode = "None";
        ThemeDraftBackgroundPrimaryHex = "#0D283B";
        ThemeDraftBackgroundSecondaryHex = "#1A3A5C";
        ThemeDraftBackgroundGradientType = "Linear";
        ThemeDraftBackgroundGradientDirection = "to bottom";
        ThemeDraftBackgroundImageUrl = string.Empty;
        ThemeDraftBackgroundImageBlur = 0;
        ThemeDraftBackgroundOverlayEnabled = false;
        ThemeDraftBackgroundOverlayColorHex = "#000000";

        // The content starts centred inside a uniform 80 padding.
        ThemeDraftPadding = 80;
        ThemeDraftPaddingTop = 80;
        ThemeDraftPaddingBottom = 80;
        ThemeDraftPaddingLeft = 80;
        ThemeDraftPaddingRight = 80;
        ThemeDraftContentAnchorX = "center";
        ThemeDraftContentAnchorY = "center";
        // The reference line is shown below the content, with verse numbers on and the lyrics
        // reference format set to "section".
        ThemeDraftReferenceEnabled = true;
        ThemeDraftShowVerseNumber = true;
        ThemeDraftLyricsReferenceFormat = "section";
        ThemeDraftReferencePosition = "below";
    }

    /// <summary>
    /// Case-insensitive, so "verse" and "VERSE" both parse. Null, empty or unknown text falls back
    /// to Verse. Enum.TryParse also accepts numeric strings.
    /// </summary>
    private static StageThemeContentType ParseContentType(string? value)
        => Enum.TryParse<StageThemeContentType>(value, true, out var parsed) ? parsed : StageThemeContentType.Verse;

    /// <summary>
    /// Same parsing rules as ParseContentType, with None as the fallback.
    /// </summary>
    private static StageBackgroundMode ParseBackgroundMode(string? value)
        => Enum.TryParse<StageBackgroundMode>(value, true, out var parsed) ? parsed : StageBackgroundMode.None;

    /// <summary>
    /// True only for non-blank text that JsonDocument can parse. Any exception from the parse
    /// yields false.
    /// </summary>
    private static bool IsValidJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return false;
        }

        try
        {
            JsonDocument.Parse(json);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Normalizes a freshly constructed DTO through StageThemeContract and serializes it with the
    /// contract's own serializer, so the defaults come from the contract rather than from
    /// ResetStructuredDraft.
    /// </summary>
    private static string BuildCanonicalDefaultThemeJson()
    {
        var canonical = TelriRix.Application.DTOs.StageThemeContract.Normalize(new StageThemeDefinitionDto());
        return TelriRix.Application.DTOs.StageThemeContract.Serialize(canonical);
    }

    /// <summary>
    /// Classifies a media value for logging or branching. Blank gives "empty" and text that is not
    /// an absolute URI gives "local", for example "media/a.png". A file URI gives "file", an http
    /// or https address gives "url", and any other scheme returns its own name, so an ftp address
    /// gives "ftp".
    /// </summary>
    private static string DescribeMediaPathKind(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "empty";
        }

        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri))
        {
            return "local";
        }

        if (uri.IsFile)
        {
            return "file";
        }

        if (string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
            || string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            return "url";
        }

        return uri.Scheme;
    }

    /// <summary>
    /// Maps blank text and "inherit" in any letter case to "Inter". Other names are only trimmed,
    /// so "  Roboto " becomes "Roboto".
    /// </summary>
    private static string NormalizeThemeFontFamily(string? value)
    {
        if (string.IsNullOrWhiteSpace(value) || string.Equals(value, "inherit", StringComparison.OrdinalIgnoreCase))
        {
            return "Inter";
        }

        return value.Trim();
    }

    /// <summary>
    /// Callers either get a non-blank user id or an exception, never an empty id. The warning
    /// records the guard's reason, or "unknown" when the guard service or its reason is null.
    /// </summary>
    private async Task<string> GetRequiredUserIdAsync()
    {
        var userId = await _currentUserService.GetUserIdAsync();
        if (!string.IsNullOrWhiteSpace(userId))
        {
            return userId;
        }

        _logger.LogWarning(
            "Settings operation blocked: unresolved user identity. authReason={AuthReason}",
            _authGuardService?.Reason ?? "unknown");
        throw new InvalidOperationException("Unable to resolve current user identity for settings operation.");
    }
}
