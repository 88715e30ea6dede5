/*
 * Builds cached canvas states for theme preset thumbnails. Each state is parsed from the preset
 * settings, made static by switching off animations and delays, laid over a shared stage fallback
 * background, resized for small previews, and filled with sample content for the verse, quote or
 * lyrics mode. Results live in a process-wide cache. The cache is emptied whenever
 * SetStageFallbackBackground changes the shared background, and its key also changes when the
 * preset or its settings do.
 */
using System.Collections.Concurrent;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;
using TelriRix.Application.DTOs;
using TelriRix.Desktop.Models;

namespace TelriRix.Desktop.Converters;

public class ThemePresetPreviewStateConverter : IValueConverter
{
    /// <summary>
    /// Shared across all instances. Ordinal keys mean the mode and preset parts must match exactly.
    /// </summary>
    private static readonly ConcurrentDictionary<string, StageCanvasState> Cache = new(StringComparer.Ordinal);
    /// <summary>
    /// Part of every cache key. Bumping it makes states built against an older fallback background
    /// unreachable, even if one is written after the clear.
    /// </summary>
    private static int PreviewContextVersion;
    private static StageCanvasState StageFallbackBackground = StageCanvasState.Empty;
    /// <summary>
    /// Also part of the key, so changing this number keeps stale entries out of any lookup.
    /// </summary>
    private const int PreviewCacheSchemaVersion = 15;
    private const int PreviewTextFontSize = 20;
    private const int PreviewVersionFontSize = 16;

    /// <summary>
    /// Call this whenever the stage background changes, so that later thumbnails are rebuilt over
    /// the new fallback.
    /// </summary>
    public static void SetStageFallbackBackground(StageCanvasState state)
    {
        StageFallbackBackground = state;
        PreviewContextVersion++;
        Cache.Clear();
    }

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not StageThemePresetDto preset)
            return StageCanvasState.Empty;

        var mode = (parameter as string ?? "verse").Trim().ToLowerInvariant();
        // Example key: "v15|c0|<id in N form>|verse|<settings hash>". Editing the settings changes
        // the hash, and so the key.
        var cacheKey = $"v{PreviewCacheSchemaVersion}|c{PreviewContextVersion}|{preset.Id:N}|{mode}|{preset.SettingsJson.GetHashCode()}";
        if (Cache.TryGetValue(cacheKey, out var cached))
            return cached;

        // A parse failure is not cached, so the same broken preset is parsed again on every
        // conversion.
        if (!StageThemeContract.TryParseAndNormalize(
            preset.SettingsJson,
            out var theme,
            out _,
            out _))
        {
            return StageCanvasState.Empty;
        }

        // Unknown modes, including the default "verse", render as a verse slide.
        var contentType = mode switch
        {
            "quote" => StageThemeContentType.QuoteSlide,
            "lyrics" => StageThemeContentType.LyricsSlide,
            _ => StageThemeContentType.Verse
        };
        
        var defaultState = StageCanvasStateMapper.DefaultFor(contentType);
        var mappedState = StageCanvasStateMapper.FromThemeDefinition(theme, defaultState);
        
        // All transitions and strip animations are set to "none" and all delays to 0, so the
        // thumbnail is static. Video backgrounds cannot play here, so they switch to Gradient with
        // no image. An empty secondary colour copies the primary.
        var themedState = mappedState with
        {
            ContentTransition = "none",
            MainTextStripInAnimation = "none",
            MainTextStripLoopAnimation = "none",
            ReferenceStripInAnimation = "none",
            ReferenceStripLoopAnimation = "none",
            MainStripInStartDelayMs = 0,
            MainStripLoopStartDelayMs = 0,
            ReferenceStripInStartDelayMs = 0,
            ReferenceStripLoopStartDelayMs = 0,
            IsThemeThumbnail = true,
            BackgroundImageUrl = theme.Background.Mode == StageBackgroundMode.Video ? null : mappedState.BackgroundImageUrl,
            BackgroundMode = theme.Background.Mode == StageBackgroundMode.Video ? "Gradient" : mappedState.BackgroundMode, // Fallback background for video
            BackgroundSecondaryHex = string.IsNullOrWhiteSpace(mappedState.BackgroundSecondaryHex)
                ? mappedState.BackgroundPrimaryHex
                : mappedState.BackgroundSecondaryHex
        };

        // The base background is applied first and the preview sizing last, so the fixed preview
        // fonts, padding and anchors always override the theme's own values.
        var finalState = CreatePreviewSizedState(StageCanvasStateMapper.WithBaseBackground(themedState, StageFallbackBackground));

        // Each content type gets fixed sample text, a title and a reference, plus a version for
        // verses, so previews are comparable across presets.
        var previewState = contentType switch
        {
            StageThemeContentType.QuoteSlide =>
                StageCanvasStateMapper.WithContent(
                    finalState,
                    "quote",
                    "Faith over fear.",
                    "Sample Quote Title"),

            StageThemeContentType.LyricsSlide =>
                StageCanvasStateMapper.WithContent(
                    finalState,
                    "lyrics",
                    "Amazing grace, how sweet the sound\nThat saved a wretch like me",
                    "Amazing Grace - Verse 1",
                    lyricsRenderMode: "default"),

            _ =>
                StageCanvasStateMapper.WithContent(
                    finalState,
                    "verse",
                    "For God so loved\nthe world",
                    "John 3:16",
                    version: "KJV")
        };

        // Two threads converting the same key may both build a state; the indexer keeps whichever
        // write lands last.
        Cache[cacheKey] = previewState;
        return previewState;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => BindingOperations.DoNothing;

    /// <summary>
    /// Replaces the theme's layout with fixed small-scale values: centred content, fonts of 20 and
    /// 16, and uniform padding. Margins are set to zero so thumbnails fit their tile.
    /// </summary>
    private static StageCanvasState CreatePreviewSizedState(StageCanvasState state)
    {
        return state with
        {
            ContentAnchorX = "center",
            ContentAnchorY = "center",
            MainTextFontSize = PreviewTextFontSize,
            ReferenceFontSize = PreviewTextFontSize,
            VersionFontSize = PreviewVersionFontSize,
            MainTextPaddingTop = 6,
            MainTextPaddingRight = 12,
            MainTextPaddingBottom = 10,
            MainTextPaddingLeft = 12,
            MainTextMarginTop = 0,
            MainTextMarginRight = 0,
            MainTextMarginBottom = 0,
            MainTextMarginLeft = 0,
            ReferencePaddingTop = 6,
            ReferencePaddingRight = 12,
            ReferencePaddingBottom = 10,
            ReferencePaddingLeft = 12,
            ReferenceMarginTop = 0,
            ReferenceMarginRight = 0,
            ReferenceMarginBottom = 0,
            ReferenceMarginLeft = 0,
            PaddingTop = 44,
            PaddingRight = 64,
            PaddingBottom = 44,
            PaddingLeft = 64,
            MainTextLineSpacing = 1.24,
            ReferenceLineSpacing = 1.24
        };
    }
}
