/*
 * Converts stage display state between several forms: a typed theme definition, a stored settings
 * JSON string, a loose JSON theme object, a dictionary payload, and the user settings for the idle
 * stage. Every method builds a new StageCanvasState with a `with` expression over a
 * caller-supplied fallback, style or default, so any field a source does not set keeps that base
 * value. FromSettingsJson parses stored JSON through StageThemeContract and hands the resulting
 * definition to FromThemeDefinition. WithContent and WithBaseBackground then overlay item text or
 * a second background onto any state. ToThemePayload writes state under camelCase keys that
 * FromThemePayload reads back, and the private TryGet helpers let that reading skip missing or
 * mistyped values.
 */
using System.Text.Json;
using TelriRix.Application.DTOs;

namespace TelriRix.Desktop.Models;

/// <summary>
/// Stateless: every member is static and returns a fresh record, so callers can share and reuse
/// input states without one call changing what another sees.
/// </summary>
public static class StageCanvasStateMapper
{
    /// <summary>
    /// Returns a starting state for a content type, with the reference line switched on in every
    /// branch.
    /// </summary>
    public static StageCanvasState DefaultFor(StageThemeContentType contentType)
    {
        // The parameterless constructor's property defaults are the base for every branch, so any
        // field not named in the switch arms (colours, backgrounds, animation) comes from those
        // defaults.
        var state = new StageCanvasState();
        // Quote and Lyrics get the same 84/55 main and reference font sizes and differ only in
        // DisplayType; any other enum value, including values added later, falls to "verse" and
        // keeps the constructor's font sizes.
        return contentType switch
        {
            StageThemeContentType.Quote => state with
            {
                DisplayType = "quote",
                ReferenceEnabled = true,
                MainTextFontSize = 84,
                ReferenceFontSize = 55
            },
            StageThemeContentType.Lyrics => state with
            {
                DisplayType = "lyrics",
                ReferenceEnabled = true,
                MainTextFontSize = 84,
                ReferenceFontSize = 55
            },
            _ => state with { DisplayType = "verse", ReferenceEnabled = true }
        };
    }

    /// <summary>
    /// Places one item's text onto an existing style without touching its colours, fonts or
    /// backgrounds. The trail line parameters only take effect when the item is lyrics in trail
    /// mode; otherwise the three trail fields are cleared to null.
    /// </summary>
    public static StageCanvasState WithContent(
        StageCanvasState style,
        string displayType,
        string? text,
        string? reference,
        string? version = null,
        string? lyricsRenderMode = null,
        string? trailPreviousLine = null,
        string? trailCurrentLine = null,
        string? trailNextLine = null)
    {
        // Lower-casing lets callers pass "Lyrics" or "LYRICS"; displayType must not be null,
        // because ToLowerInvariant is called on it directly.
        var normalizedType = displayType.ToLowerInvariant();
        // A null, empty or whitespace mode becomes "default"; otherwise surrounding spaces are
        // trimmed, so " Trail " becomes "trail".
        var normalizedLyricsMode = string.IsNullOrWhiteSpace(lyricsRenderMode)
            ? "default"
            : lyricsRenderMode.Trim().ToLowerInvariant();
        // Trail mode needs both conditions. For example, displayType "Lyrics" with mode " Trail "
        // gives true, while displayType "verse" with mode "trail" gives false, and the state is
        // written as "default".
        var isTrailMode = string.Equals(normalizedType, "lyrics", StringComparison.OrdinalIgnoreCase) &&
                          string.Equals(normalizedLyricsMode, "trail", StringComparison.OrdinalIgnoreCase);

        // DisplayType becomes "empty" whenever text is null or whitespace, whatever displayType
        // says. Trail mode is decided separately, so an empty lyrics item in trail mode still gets
        // LyricsRenderMode "trail". TrailCurrentLine falls back to the item's text when no current
        // line is given. For example, text "A" with trailCurrentLine null yields TrailCurrentLine
        // "A".
        return style with
        {
            DisplayType = string.IsNullOrWhiteSpace(text) ? "empty" : normalizedType,
            Text = text,
            Reference = reference,
            Version = version,
            LyricsRenderMode = isTrailMode ? "trail" : "default",
            TrailPreviousLine = isTrailMode ? trailPreviousLine : null,
            TrailCurrentLine = isTrailMode ? (trailCurrentLine ?? text) : null,
            TrailNextLine = isTrailMode ? trailNextLine : null
        };
    }

    /// <summary>
    /// Copies the seven Background* fields of baseBackground into the matching Base* fields of
    /// state. The overlay settings and every other field of state are left as they were. The result
    /// holds two backgrounds side by side, and ToThemePayload and FromThemePayload carry both sets.
    /// </summary>
    public static StageCanvasState WithBaseBackground(StageCanvasState state, StageCanvasState baseBackground)
        => state with
        {
            BaseBackgroundMode = baseBackground.BackgroundMode,
            BaseBackgroundPrimaryHex = baseBackground.BackgroundPrimaryHex,
            BaseBackgroundSecondaryHex = baseBackground.BackgroundSecondaryHex,
            BaseBackgroundGradientType = baseBackground.BackgroundGradientType,
            BaseBackgroundGradientDirection = baseBackground.BackgroundGradientDirection,
            BaseBackgroundImageUrl = baseBackground.BackgroundImageUrl,
            BaseBackgroundImageBlur = baseBackground.BackgroundImageBlur
        };

    /// <summary>
    /// Maps a parsed theme definition onto fallback, clamping numeric values into fixed ranges and
    /// replacing blank strings with defaults.
    /// </summary>
    public static StageCanvasState FromThemeDefinition(StageThemeDefinitionDto dto, StageCanvasState fallback)
    {
        // A blank family or the exact lower-case string "inherit" keeps fallback's family. The
        // comparison is case-sensitive, so "Inherit" would be passed through as a family name.
        var mainFont = string.IsNullOrWhiteSpace(dto.MainText.FontFamily) || dto.MainText.FontFamily == "inherit"
            ? fallback.MainTextFontFamily
            : dto.MainText.FontFamily;
        // Same rule for the reference family. The result is also reused below as the version
        // family, so the version line follows the reference font.
        var refFont = string.IsNullOrWhiteSpace(dto.ReferenceText.FontFamily) || dto.ReferenceText.FontFamily == "inherit"
            ? fallback.ReferenceFontFamily
            : dto.ReferenceText.FontFamily;
        // Fields the definition does not carry, such as DisplayType, Text, Reference, Version, the
        // Base* background and the trail fields, keep fallback's values. Clamps keep values in
        // fixed bounds: animation durations and intensities 50–200, start delays 0–5000, font
        // sizes 10–220, weights 100–900, radii 0–200, border widths 0–30, line spacing 0.8–2.5,
        // text padding and margin 0–260, image blur 0–50, and layout padding 0–800. For example, a
        // duration of 20 becomes 50. The version style is derived from the reference text: its
        // size is the raw reference size minus 13 with a floor of 10, so 55 gives 42 and 20 gives
        // 10. BackgroundMode is the enum name via ToString, for example "Image". The image URL
        // prefers ImageUrl, then VideoUrl, then MediaUrl, and MediaUrl is used only in Image,
        // Video or YouTube mode. Each layout padding side uses its own value only when it is above
        // 0 and otherwise uses the shared Padding. For example, PaddingTop 0 with Padding 40 gives
        // 40, and PaddingTop 25 gives 25.
        return fallback with
        {
            ContentTransition = string.IsNullOrWhiteSpace(dto.ContentTransition) ? "crossfade" : dto.ContentTransition!,
            ContentAnimationDurationMs = Math.Clamp(dto.ContentAnimationDurationMs, 50, 200),
            ContentAnimationIntensity = Math.Clamp(dto.ContentAnimationIntensity, 50, 200),
            MainStripAnimationDurationMs = Math.Clamp(dto.MainStripAnimationDurationMs, 50, 200),
            MainStripAnimationIntensity = Math.Clamp(dto.MainStripAnimationIntensity, 50, 200),
            MainStripInStartDelayMs = Math.Clamp(dto.MainStripInStartDelayMs, 0, 5000),
            MainStripLoopStartDelayMs = Math.Clamp(dto.MainStripLoopStartDelayMs, 0, 5000),
            ReferenceStripAnimationDurationMs = Math.Clamp(dto.ReferenceStripAnimationDurationMs, 50, 200),
            ReferenceStripAnimationIntensity = Math.Clamp(dto.ReferenceStripAnimationIntensity, 50, 200),
            ReferenceStripInStartDelayMs = Math.Clamp(dto.ReferenceStripInStartDelayMs, 0, 5000),
            ReferenceStripLoopStartDelayMs = Math.Clamp(dto.ReferenceStripLoopStartDelayMs, 0, 5000),
            ReferenceEnabled = dto.ReferenceEnabled,
            ShowVerseNumber = dto.ShowVerseNumber,
            LyricsReferenceFormat = string.IsNullOrWhiteSpace(dto.LyricsReferenceFormat) ? "section" : dto.LyricsReferenceFormat!,
            ReferencePosition = string.IsNullOrWhiteSpace(dto.Layout.ReferencePosition) ? "below" : dto.Layout.ReferencePosition,
            ContentAnchorX = string.IsNullOrWhiteSpace(dto.Layout.AnchorX) ? "center" : dto.Layout.AnchorX,
            ContentAnchorY = string.IsNullOrWhiteSpace(dto.Layout.AnchorY) ? "center" : dto.Layout.AnchorY,
            MainTextColorHex = dto.MainText.ColorHex,
            MainTextFontSize = Math.Clamp(dto.MainText.FontSize, 10, 220),
            MainTextFontWeight = Math.Clamp(dto.MainText.FontWeight, 100, 900),
            MainTextFontFamily = mainFont,
            MainTextFontStyle = dto.MainText.FontStyle,
            MainTextTextDecoration = dto.MainText.TextDecoration,
            MainTextTransform = dto.MainText.TextTransform,
            MainTextAlign = dto.MainText.Align,
            MainTextStripStyle = dto.MainText.StripStyle,
            MainTextStripPrimaryHex = dto.MainText.StripPrimaryHex,
            MainTextStripSecondaryHex = dto.MainText.StripSecondaryHex,
            MainTextStripGradientType = string.IsNullOrWhiteSpace(dto.MainText.StripGradientType) ? "Linear" : dto.MainText.StripGradientType!,
            MainTextStripGradientDirection = string.IsNullOrWhiteSpace(dto.MainText.StripGradientDirection) ? "to right" : dto.MainText.StripGradientDirection!,
            MainTextStripRadius = Math.Clamp(dto.MainText.StripRadius, 0, 200),
            MainTextStripRadiusUnlinked = dto.MainText.StripRadiusUnlinked,
            MainTextStripRadiusTopLeft = Math.Clamp(dto.MainText.StripRadiusTopLeft, 0, 200),
            MainTextStripRadiusTopRight = Math.Clamp(dto.MainText.StripRadiusTopRight, 0, 200),
            MainTextStripRadiusBottomRight = Math.Clamp(dto.MainText.StripRadiusBottomRight, 0, 200),
            MainTextStripRadiusBottomLeft = Math.Clamp(dto.MainText.StripRadiusBottomLeft, 0, 200),
            MainTextStripBorderWidth = Math.Clamp(dto.MainText.StripBorderWidth, 0, 30),
            MainTextStripBorderHex = string.IsNullOrWhiteSpace(dto.MainText.StripBorderHex) ? "#00000000" : dto.MainText.StripBorderHex!,
            MainTextStripFullWidth = dto.MainText.StripFullWidth,
            MainTextStripInAnimation = string.IsNullOrWhiteSpace(dto.MainText.StripInAnimation) ? "none" : dto.MainText.StripInAnimation!,
            MainTextStripLoopAnimation = string.IsNullOrWhiteSpace(dto.MainText.StripLoopAnimation) ? "none" : dto.MainText.StripLoopAnimation!,
            MainTextLineSpacing = Math.Clamp(dto.MainText.LineSpacing, 0.8, 2.5),
            MainTextPaddingTop = Math.Clamp(dto.MainText.PaddingTop, 0, 260),
            MainTextPaddingRight = Math.Clamp(dto.MainText.PaddingRight, 0, 260),
            MainTextPaddingBottom = Math.Clamp(dto.MainText.PaddingBottom, 0, 260),
            MainTextPaddingLeft = Math.Clamp(dto.MainText.PaddingLeft, 0, 260),
            MainTextMarginTop = Math.Clamp(dto.MainText.MarginTop, 0, 260),
            MainTextMarginRight = Math.Clamp(dto.MainText.MarginRight, 0, 260),
            MainTextMarginBottom = Math.Clamp(dto.MainText.MarginBottom, 0, 260),
            MainTextMarginLeft = Math.Clamp(dto.MainText.MarginLeft, 0, 260),
            MainTextShadowEnabled = dto.MainText.ShadowEnabled,
            MainTextShadowColorHex = dto.MainText.ShadowColorHex,
            MainTextShadowBlur = dto.MainText.ShadowBlur,
            MainTextShadowDepth = dto.MainText.ShadowDepth,
            MainTextShadowDirection = dto.MainText.ShadowDirection,
            ReferenceColorHex = dto.ReferenceText.ColorHex,
            ReferenceFontSize = Math.Clamp(dto.ReferenceText.FontSize, 10, 220),
            ReferenceFontWeight = Math.Clamp(dto.ReferenceText.FontWeight, 100, 900),
            ReferenceFontFamily = refFont,
            ReferenceFontStyle = dto.ReferenceText.FontStyle,
            ReferenceTextDecoration = dto.ReferenceText.TextDecoration,
            ReferenceTextTransform = dto.ReferenceText.TextTransform,
            ReferenceTextAlign = dto.ReferenceText.Align,
            ReferenceStripStyle = dto.ReferenceText.StripStyle,
            ReferenceStripPrimaryHex = dto.ReferenceText.StripPrimaryHex,
            ReferenceStripSecondaryHex = dto.ReferenceText.StripSecondaryHex,
            ReferenceStripGradientType = string.IsNullOrWhiteSpace(dto.ReferenceText.StripGradientType) ? "Linear" : dto.ReferenceText.StripGradientType!,
            ReferenceStripGradientDirection = string.IsNullOrWhiteSpace(dto.ReferenceText.StripGradientDirection) ? "to right" : dto.ReferenceText.StripGradientDirection!,
            ReferenceStripRadius = Math.Clamp(dto.ReferenceText.StripRadius, 0, 200),
            ReferenceStripRadiusUnlinked = dto.ReferenceText.StripRadiusUnlinked,
            ReferenceStripRadiusTopLeft = Math.Clamp(dto.ReferenceText.StripRadiusTopLeft, 0, 200),
            ReferenceStripRadiusTopRight = Math.Clamp(dto.ReferenceText.StripRadiusTopRight, 0, 200),
            ReferenceStripRadiusBottomRight = Math.Clamp(dto.ReferenceText.StripRadiusBottomRight, 0, 200),
            ReferenceStripRadiusBottomLeft = Math.Clamp(dto.ReferenceText.StripRadiusBottomLeft, 0, 200),
            ReferenceStripBorderWidth = Math.Clamp(dto.ReferenceText.StripBorderWidth, 0, 30),
            ReferenceStripBorderHex = string.IsNullOrWhiteSpace(dto.ReferenceText.StripBorderHex) ? "#00000000" : dto.ReferenceText.StripBorderHex!,
            ReferenceStripFullWidth = dto.ReferenceText.StripFullWidth,
            ReferenceStripInAnimation = string.IsNullOrWhiteSpace(dto.ReferenceText.StripInAnimation) ? "none" : dto.ReferenceText.StripInAnimation!,
            ReferenceStripLoopAnimation = string.IsNullOrWhiteSpace(dto.ReferenceText.StripLoopAnimation) ? "none" : dto.ReferenceText.StripLoopAnimation!,
            ReferenceLineSpacing = Math.Clamp(dto.ReferenceText.LineSpacing, 0.8, 2.5),
            ReferencePaddingTop = Math.Clamp(dto.ReferenceText.PaddingTop, 0, 260),
            ReferencePaddingRight = Math.Clamp(dto.ReferenceText.PaddingRight, 0, 260),
            ReferencePaddingBottom = Math.Clamp(dto.ReferenceText.PaddingBottom, 0, 260),
            ReferencePaddingLeft = Math.Clamp(dto.ReferenceText.PaddingLeft, 0, 260),
            ReferenceMarginTop = Math.Clamp(dto.ReferenceText.MarginTop, 0, 260),
            ReferenceMarginRight = Math.Clamp(dto.ReferenceText.MarginRight, 0, 260),
            ReferenceMarginBottom = Math.Clamp(dto.ReferenceText.MarginBottom, 0, 260),
            ReferenceMarginLeft = Math.Clamp(dto.ReferenceText.MarginLeft, 0, 260),
            ReferenceShadowEnabled = dto.ReferenceText.ShadowEnabled,
            ReferenceShadowColorHex = dto.ReferenceText.ShadowColorHex,
            ReferenceShadowBlur = dto.ReferenceText.ShadowBlur,
            ReferenceShadowDepth = dto.ReferenceText.ShadowDepth,
            ReferenceShadowDirection = dto.ReferenceText.ShadowDirection,
            VersionColorHex = dto.ReferenceText.ColorHex,
            VersionFontSize = Math.Max(10, dto.ReferenceText.FontSize - 13),
            VersionFontWeight = dto.ReferenceText.FontWeight,
            VersionFontFamily = refFont,
            VersionFontStyle = dto.ReferenceText.FontStyle,
            VersionTextDecoration = dto.ReferenceText.TextDecoration,
            VersionAlign = dto.ReferenceText.Align,
            VersionShadowEnabled = dto.ReferenceText.ShadowEnabled,
            VersionShadowColorHex = dto.ReferenceText.ShadowColorHex,
            VersionShadowBlur = dto.ReferenceText.ShadowBlur,
            VersionShadowDepth = dto.ReferenceText.ShadowDepth,
            VersionShadowDirection = dto.ReferenceText.ShadowDirection,
            BackgroundMode = dto.Background.Mode.ToString(),
            BackgroundPrimaryHex = dto.Background.PrimaryHex,
            BackgroundSecondaryHex = dto.Background.SecondaryHex,
            BackgroundGradientType = string.IsNullOrWhiteSpace(dto.Background.GradientType) ? "Linear" : dto.Background.GradientType!,
            BackgroundGradientDirection = dto.Background.GradientDirection,
            BackgroundImageUrl = dto.Background.ImageUrl ?? dto.Background.VideoUrl ?? (
                dto.Background.Mode is StageBackgroundMode.Image or StageBackgroundMode.Video or StageBackgroundMode.YouTube
                    ? dto.Background.MediaUrl
                    : null),
            BackgroundImageBlur = Math.Clamp(dto.Background.ImageBlur, 0, 50),
            BackgroundOverlayEnabled = dto.Background.OverlayEnabled,
            BackgroundOverlayColorHex = dto.Background.OverlayColorHex,
            PaddingTop = Math.Clamp(dto.Layout.PaddingTop > 0 ? dto.Layout.PaddingTop : dto.Layout.Padding, 0, 800),
            PaddingBottom = Math.Clamp(dto.Layout.PaddingBottom > 0 ? dto.Layout.PaddingBottom : dto.Layout.Padding, 0, 800),
            PaddingLeft = Math.Clamp(dto.Layout.PaddingLeft > 0 ? dto.Layout.PaddingLeft : dto.Layout.Padding, 0, 800),
            PaddingRight = Math.Clamp(dto.Layout.PaddingRight > 0 ? dto.Layout.PaddingRight : dto.Layout.Padding, 0, 800)
        };
    }

    /// <summary>
    /// Turns a stored theme JSON string into a state. On any failure it returns fallback itself
    /// rather than a partly mapped copy.
    /// </summary>
    public static StageCanvasState FromSettingsJson(string? settingsJson, StageCanvasState fallback)
    {
        // A null, empty or whitespace string is treated as "no theme", not as an error.
        if (string.IsNullOrWhiteSpace(settingsJson))
            return fallback;

        // Parsing and normalising are delegated to StageThemeContract; only its success flag and
        // the definition are used here, and the other two outputs are discarded.
        if (!StageThemeContract.TryParseAndNormalize(
                settingsJson,
                out var definition,
                out _,
                out _))
        {
            // A failed parse is silent: the caller cannot tell it apart from an empty string,
            // because both return fallback.
            return fallback;
        }

        // Only reached with a successfully parsed definition, so the clamping and defaulting in
        // FromThemeDefinition apply to every stored theme that loads.
        return FromThemeDefinition(definition, fallback);
    }

    /// <summary>
    /// Layers a loose JSON theme object over fallback. theme must be a JSON object, because
    /// JsonElement.TryGetProperty throws InvalidOperationException on any other kind. Property
    /// names are matched case-sensitively. A key that is missing, null or of an unusable kind keeps
    /// fallback's value for that field.
    /// </summary>
    public static StageCanvasState FromThemePayload(JsonElement theme, StageCanvasState fallback)
    {
        // The `with` expression below produces a new record, so fallback is never changed, and a
        // caller can pass a shared default.
        var next = fallback;

        // Where two keys are listed, the first one present and readable wins. For example, with
        // both "mainTextColorHex" and "contentColor", only the former is used. Only the animation
        // timings (50–200 and 0–5000), strip border widths (0–30), line spacing (0.8–2.5) and
        // image blurs (0–50) are clamped here. The clamp also applies when the value comes from
        // fallback, so a fallback duration of 20 comes out as 50. Font sizes, weights, radii and
        // paddings pass through as read. "padding" fills each side that has no side-specific key.
        // For example, {"padding":30,"paddingTop":10} gives top 10 and the other three sides 30.
        // An explicit 0 for a side stays 0, unlike FromThemeDefinition, where 0 defers to the
        // shared value.
        next = next with
        {
            ContentTransition = TryGetString(theme, "contentTransition") ?? next.ContentTransition,
            ContentAnimationDurationMs = Math.Clamp(TryGetInt(theme, "contentAnimationDurationMs") ?? next.ContentAnimationDurationMs, 50, 200),
            ContentAnimationIntensity = Math.Clamp(TryGetInt(theme, "contentAnimationIntensity") ?? next.ContentAnimationIntensity, 50, 200),
            MainStripAnimationDurationMs = Math.Clamp(TryGetInt(theme, "mainStripAnimationDurationMs") ?? next.MainStripAnimationDurationMs, 50, 200),
            MainStripAnimationIntensity = Math.Clamp(TryGetInt(theme, "mainStripAnimationIntensity") ?? next.MainStripAnimationIntensity, 50, 200),
            MainStripInStartDelayMs = Math.Clamp(TryGetInt(theme, "mainStripInStartDelayMs") ?? next.MainStripInStartDelayMs, 0, 5000),
            MainStripLoopStartDelayMs = Math.Clamp(TryGetInt(theme, "mainStripLoopStartDelayMs") ?? next.MainStripLoopStartDelayMs, 0, 5000),
            ReferenceStripAnimationDurationMs = Math.Clamp(TryGetInt(theme, "referenceStripAnimationDurationMs") ?? next.ReferenceStripAnimationDurationMs, 50, 200),
            ReferenceStripAnimationIntensity = Math.Clamp(TryGetInt(theme, "referenceStripAnimationIntensity") ?? next.ReferenceStripAnimationIntensity, 50, 200),
            ReferenceStripInStartDelayMs = Math.Clamp(TryGetInt(theme, "referenceStripInStartDelayMs") ?? next.ReferenceStripInStartDelayMs, 0, 5000),
            ReferenceStripLoopStartDelayMs = Math.Clamp(TryGetInt(theme, "referenceStripLoopStartDelayMs") ?? next.ReferenceStripLoopStartDelayMs, 0, 5000),
            MainTextColorHex = TryGetString(theme, "mainTextColorHex") ?? TryGetString(theme, "contentColor") ?? next.MainTextColorHex,
            ReferenceColorHex = TryGetString(theme, "referenceColorHex") ?? TryGetString(theme, "referenceColor") ?? next.ReferenceColorHex,
            VersionColorHex = TryGetString(theme, "versionColorHex") ?? TryGetString(theme, "versionColor") ?? next.VersionColorHex,
            MainTextFontSize = TryGetInt(theme, "mainTextFontSize") ?? TryGetInt(theme, "contentFontSize") ?? next.MainTextFontSize,
            ReferenceFontSize = TryGetInt(theme, "referenceFontSize") ?? next.ReferenceFontSize,
            VersionFontSize = TryGetInt(theme, "versionFontSize") ?? next.VersionFontSize,
            MainTextFontWeight = TryGetInt(theme, "mainTextFontWeight") ?? next.MainTextFontWeight,
            ReferenceFontWeight = TryGetInt(theme, "referenceFontWeight") ?? next.ReferenceFontWeight,
            VersionFontWeight = TryGetInt(theme, "versionFontWeight") ?? next.VersionFontWeight,
            MainTextFontFamily = TryGetString(theme, "mainTextFontFamily") ?? TryGetString(theme, "contentFontFamily") ?? next.MainTextFontFamily,
            ReferenceFontFamily = TryGetString(theme, "referenceFontFamily") ?? next.ReferenceFontFamily,
            VersionFontFamily = TryGetString(theme, "versionFontFamily") ?? next.VersionFontFamily,
            MainTextFontStyle = TryGetString(theme, "mainTextFontStyle") ?? next.MainTextFontStyle,
            ReferenceFontStyle = TryGetString(theme, "referenceFontStyle") ?? next.ReferenceFontStyle,
            VersionFontStyle = TryGetString(theme, "versionFontStyle") ?? next.VersionFontStyle,
            MainTextTextDecoration = TryGetString(theme, "mainTextTextDecoration") ?? next.MainTextTextDecoration,
            ReferenceTextDecoration = TryGetString(theme, "referenceTextDecoration") ?? next.ReferenceTextDecoration,
            VersionTextDecoration = TryGetString(theme, "versionTextDecoration") ?? next.VersionTextDecoration,
            MainTextTransform = TryGetString(theme, "mainTextTransform") ?? next.MainTextTransform,
            ReferenceTextTransform = TryGetString(theme, "referenceTextTransform") ?? next.ReferenceTextTransform,
            MainTextAlign = TryGetString(theme, "mainTextAlign") ?? TryGetString(theme, "textAlignment") ?? next.MainTextAlign,
            ReferenceTextAlign = TryGetString(theme, "referenceTextAlign") ?? next.ReferenceTextAlign,
            VersionAlign = TryGetString(theme, "versionAlign") ?? next.VersionAlign,
            MainTextStripStyle = TryGetString(theme, "mainTextStripStyle") ?? next.MainTextStripStyle,
            MainTextStripPrimaryHex = TryGetString(theme, "mainTextStripPrimaryHex") ?? next.MainTextStripPrimaryHex,
            MainTextStripSecondaryHex = TryGetString(theme, "mainTextStripSecondaryHex") ?? next.MainTextStripSecondaryHex,
            MainTextStripGradientType = TryGetString(theme, "mainTextStripGradientType") ?? next.MainTextStripGradientType,
            MainTextStripGradientDirection = TryGetString(theme, "mainTextStripGradientDirection") ?? next.MainTextStripGradientDirection,
            MainTextStripRadius = TryGetInt(theme, "mainTextStripRadius") ?? next.MainTextStripRadius,
            MainTextStripRadiusUnlinked = TryGetBool(theme, "mainTextStripRadiusUnlinked") ?? next.MainTextStripRadiusUnlinked,
            MainTextStripRadiusTopLeft = TryGetInt(theme, "mainTextStripRadiusTopLeft") ?? next.MainTextStripRadiusTopLeft,
            MainTextStripRadiusTopRight = TryGetInt(theme, "mainTextStripRadiusTopRight") ?? next.MainTextStripRadiusTopRight,
            MainTextStripRadiusBottomRight = TryGetInt(theme, "mainTextStripRadiusBottomRight") ?? next.MainTextStripRadiusBottomRight,
            MainTextStripRadiusBottomLeft = TryGetInt(theme, "mainTextStripRadiusBottomLeft") ?? next.MainTextStripRadiusBottomLeft,
            MainTextStripBorderWidth = Math.Clamp(TryGetInt(theme, "mainTextStripBorderWidth") ?? next.MainTextStripBorderWidth, 0, 30),
            MainTextStripBorderHex = TryGetString(theme, "mainTextStripBorderHex") ?? next.MainTextStripBorderHex,
            MainTextStripFullWidth = TryGetBool(theme, "mainTextStripFullWidth") ?? next.MainTextStripFullWidth,
            MainTextStripInAnimation = TryGetString(theme, "mainTextStripInAnimation") ?? next.MainTextStripInAnimation,
            MainTextStripLoopAnimation = TryGetString(theme, "mainTextStripLoopAnimation") ?? next.MainTextStripLoopAnimation,
            ReferenceStripStyle = TryGetString(theme, "referenceStripStyle") ?? next.ReferenceStripStyle,
            ReferenceStripPrimaryHex = TryGetString(theme, "referenceStripPrimaryHex") ?? next.ReferenceStripPrimaryHex,
            ReferenceStripSecondaryHex = TryGetString(theme, "referenceStripSecondaryHex") ?? next.ReferenceStripSecondaryHex,
            ReferenceStripGradientType = TryGetString(theme, "referenceStripGradientType") ?? next.ReferenceStripGradientType,
            ReferenceStripGradientDirection = TryGetString(theme, "referenceStripGradientDirection") ?? next.ReferenceStripGradientDirection,
            ReferenceStripRadius = TryGetInt(theme, "referenceStripRadius") ?? next.ReferenceStripRadius,
            ReferenceStripRadiusUnlinked = TryGetBool(theme, "referenceStripRadiusUnlinked") ?? next.ReferenceStripRadiusUnlinked,
            ReferenceStripRadiusTopLeft = TryGetInt(theme, "referenceStripRadiusTopLeft") ?? next.ReferenceStripRadiusTopLeft,
            ReferenceStripRadiusTopRight = TryGetInt(theme, "referenceStripRadiusTopRight") ?? next.ReferenceStripRadiusTopRight,
            ReferenceStripRadiusBottomRight = TryGetInt(theme, "referenceStripRadiusBottomRight") ?? next.ReferenceStripRadiusBottomRight,
            ReferenceStripRadiusBottomLeft = TryGetInt(theme, "referenceStripRadiusBottomLeft") ?? next.ReferenceStripRadiusBottomLeft,
            ReferenceStripBorderWidth = Math.Clamp(TryGetInt(theme, "referenceStripBorderWidth") ?? next.ReferenceStripBorderWidth, 0, 30),
            ReferenceStripBorderHex = TryGetString(theme, "referenceStripBorderHex") ?? next.ReferenceStripBorderHex,
            ReferenceStripFullWidth = TryGetBool(theme, "referenceStripFullWidth") ?? next.ReferenceStripFullWidth,
            ReferenceStripInAnimation = TryGetString(theme, "referenceStripInAnimation") ?? next.ReferenceStripInAnimation,
            ReferenceStripLoopAnimation = TryGetString(theme, "referenceStripLoopAnimation") ?? next.ReferenceStripLoopAnimation,
            MainTextLineSpacing = Math.Clamp(TryGetDouble(theme, "mainTextLineSpacing") ?? next.MainTextLineSpacing, 0.8, 2.5),
            MainTextPaddingTop = TryGetInt(theme, "mainTextPaddingTop") ?? next.MainTextPaddingTop,
            MainTextPaddingRight = TryGetInt(theme, "mainTextPaddingRight") ?? next.MainTextPaddingRight,
            MainTextPaddingBottom = TryGetInt(theme, "mainTextPaddingBottom") ?? next.MainTextPaddingBottom,
            MainTextPaddingLeft = TryGetInt(theme, "mainTextPaddingLeft") ?? next.MainTextPaddingLeft,
            MainTextMarginTop = TryGetInt(theme, "mainTextMarginTop") ?? next.MainTextMarginTop,
            MainTextMarginRight = TryGetInt(theme, "mainTextMarginRight") ?? next.MainTextMarginRight,
            MainTextMarginBottom = TryGetInt(theme, "mainTextMarginBottom") ?? next.MainTextMarginBottom,
            MainTextMarginLeft = TryGetInt(theme, "mainTextMarginLeft") ?? next.MainTextMarginLeft,
            ReferenceLineSpacing = Math.Clamp(TryGetDouble(theme, "referenceLineSpacing") ?? next.ReferenceLineSpacing, 0.8, 2.5),
            ReferencePaddingTop = TryGetInt(theme, "referencePaddingTop") ?? next.ReferencePaddingTop,
            ReferencePaddingRight = TryGetInt(theme, "referencePaddingRight") ?? next.ReferencePaddingRight,
            ReferencePaddingBottom = TryGetInt(theme, "referencePaddingBottom") ?? next.ReferencePaddingBottom,
            ReferencePaddingLeft = TryGetInt(theme, "referencePaddingLeft") ?? next.ReferencePaddingLeft,
            ReferenceMarginTop = TryGetInt(theme, "referenceMarginTop") ?? next.ReferenceMarginTop,
            ReferenceMarginRight = TryGetInt(theme, "referenceMarginRight") ?? next.ReferenceMarginRight,
            ReferenceMarginBottom = TryGetInt(theme, "referenceMarginBottom") ?? next.ReferenceMarginBottom,
            ReferenceMarginLeft = TryGetInt(theme, "referenceMarginLeft") ?? next.ReferenceMarginLeft,
            MainTextShadowEnabled = TryGetBool(theme, "mainTextShadowEnabled") ?? next.MainTextShadowEnabled,
            MainTextShadowColorHex = TryGetString(theme, "mainTextShadowColorHex") ?? next.MainTextShadowColorHex,
            MainTextShadowBlur = TryGetDouble(theme, "mainTextShadowBlur") ?? next.MainTextShadowBlur,
            MainTextShadowDepth = TryGetDouble(theme, "mainTextShadowDepth") ?? next.MainTextShadowDepth,
            MainTextShadowDirection = TryGetDouble(theme, "mainTextShadowDirection") ?? next.MainTextShadowDirection,
            ReferenceShadowEnabled = TryGetBool(theme, "referenceShadowEnabled") ?? next.ReferenceShadowEnabled,
            ReferenceShadowColorHex = TryGetString(theme, "referenceShadowColorHex") ?? next.ReferenceShadowColorHex,
            ReferenceShadowBlur = TryGetDouble(theme, "referenceShadowBlur") ?? next.ReferenceShadowBlur,
            ReferenceShadowDepth = TryGetDouble(theme, "referenceShadowDepth") ?? next.ReferenceShadowDepth,
            ReferenceShadowDirection = TryGetDouble(theme, "referenceShadowDirection") ?? next.ReferenceShadowDirection,
            VersionShadowEnabled = TryGetBool(theme, "versionShadowEnabled") ?? next.VersionShadowEnabled,
            VersionShadowColorHex = TryGetString(theme, "versionShadowColorHex") ?? next.VersionShadowColorHex,
            VersionShadowBlur = TryGetDouble(theme, "versionShadowBlur") ?? next.VersionShadowBlur,
            VersionShadowDepth = TryGetDouble(theme, "versionShadowDepth") ?? next.VersionShadowDepth,
            VersionShadowDirection = TryGetDouble(theme, "versionShadowDirection") ?? next.VersionShadowDirection,
            ReferenceEnabled = TryGetBool(theme, "referenceEnabled") ?? next.ReferenceEnabled,
            ShowVerseNumber = TryGetBool(theme, "showVerseNumber") ?? next.ShowVerseNumber,
            ReferencePosition = TryGetString(theme, "referencePosition") ?? next.ReferencePosition,
            LyricsReferenceFormat = TryGetString(theme, "lyricsReferenceFormat") ?? next.LyricsReferenceFormat,
            BackgroundMode = TryGetString(theme, "backgroundMode") ?? next.BackgroundMode,
            BackgroundPrimaryHex = TryGetString(theme, "backgroundPrimaryHex") ?? TryGetString(theme, "background") ?? next.BackgroundPrimaryHex,
            BackgroundSecondaryHex = TryGetString(theme, "backgroundSecondaryHex") ?? next.BackgroundSecondaryHex,
            BackgroundGradientType = TryGetString(theme, "backgroundGradientType") ?? next.BackgroundGradientType,
            BackgroundGradientDirection = TryGetString(theme, "backgroundGradientDirection") ?? next.BackgroundGradientDirection,
            BackgroundImageUrl = TryGetString(theme, "backgroundImageUrl") ?? next.BackgroundImageUrl,
            BackgroundImageBlur = Math.Clamp(TryGetDouble(theme, "backgroundImageBlur") ?? next.BackgroundImageBlur, 0, 50),
            BackgroundOverlayEnabled = TryGetBool(theme, "backgroundOverlayEnabled") ?? next.BackgroundOverlayEnabled,
            BackgroundOverlayColorHex = TryGetString(theme, "backgroundOverlayColorHex") ?? next.BackgroundOverlayColorHex,
            BaseBackgroundMode = TryGetString(theme, "baseBackgroundMode") ?? next.BaseBackgroundMode,
            BaseBackgroundPrimaryHex = TryGetString(theme, "baseBackgroundPrimaryHex") ?? next.BaseBackgroundPrimaryHex,
            BaseBackgroundSecondaryHex = TryGetString(theme, "baseBackgroundSecondaryHex") ?? next.BaseBackgroundSecondaryHex,
            BaseBackgroundGradientType = TryGetString(theme, "baseBackgroundGradientType") ?? next.BaseBackgroundGradientType,
            BaseBackgroundGradientDirection = TryGetString(theme, "baseBackgroundGradientDirection") ?? next.BaseBackgroundGradientDirection,
            BaseBackgroundImageUrl = TryGetString(theme, "baseBackgroundImageUrl") ?? next.BaseBackgroundImageUrl,
            BaseBackgroundImageBlur = Math.Clamp(TryGetDouble(theme, "baseBackgroundImageBlur") ?? next.BaseBackgroundImageBlur, 0, 50),
            PaddingTop = TryGetInt(theme, "paddingTop") ?? TryGetInt(theme, "padding") ?? next.PaddingTop,
            PaddingBottom = TryGetInt(theme, "paddingBottom") ?? TryGetInt(theme, "padding") ?? next.PaddingBottom,
            PaddingLeft = TryGetInt(theme, "paddingLeft") ?? TryGetInt(theme, "padding") ?? next.PaddingLeft,
            PaddingRight = TryGetInt(theme, "paddingRight") ?? TryGetInt(theme, "padding") ?? next.PaddingRight,
            ContentAnchorX = TryGetString(theme, "contentAnchorX") ?? TryGetString(theme, "anchorX") ?? next.ContentAnchorX,
            ContentAnchorY = TryGetString(theme, "contentAnchorY") ?? TryGetString(theme, "anchorY") ?? next.ContentAnchorY,
            LyricsRenderMode = TryGetString(theme, "lyricsRenderMode") ?? next.LyricsRenderMode,
            TrailPreviousLine = TryGetString(theme, "trailPreviousLine") ?? next.TrailPreviousLine,
            TrailCurrentLine = TryGetString(theme, "trailCurrentLine") ?? next.TrailCurrentLine,
            TrailNextLine = TryGetString(theme, "trailNextLine") ?? next.TrailNextLine,
            WrapLongLyricsLines = TryGetBool(theme, "wrapLongLyricsLines") ?? next.WrapLongLyricsLines
        };

        // The single `with` above is the only change, so the result always differs from fallback
        // in at most the fields whose keys were read.
        return next;
    }

    /// <summary>
    /// Flattens a state into a dictionary, using the same camelCase names that FromThemePayload
    /// looks up first, so serialising the dictionary to JSON and reading it back restores those
    /// fields. DisplayType, Text, Reference and Version are not written; the payload carries
    /// styling, backgrounds, padding, anchors and the lyrics trail fields. Null values are kept as
    /// entries. After a JSON round trip they read back as null and so keep the reader's fallback
    /// value rather than clearing it.
    /// </summary>
    public static Dictionary<string, object?> ToThemePayload(StageCanvasState state)
        => new()
        {
            ["contentTransition"] = state.ContentTransition,
            ["contentAnimationDurationMs"] = state.ContentAnimationDurationMs,
            ["contentAnimationIntensity"] = state.ContentAnimationIntensity,
            ["mainStripAnimationDurationMs"] = state.MainStripAnimationDurationMs,
            ["mainStripAnimationIntensity"] = state.MainStripAnimationIntensity,
            ["mainStripInStartDelayMs"] = state.MainStripInStartDelayMs,
            ["mainStripLoopStartDelayMs"] = state.MainStripLoopStartDelayMs,
            ["referenceStripAnimationDurationMs"] = state.ReferenceStripAnimationDurationMs,
            ["referenceStripAnimationIntensity"] = state.ReferenceStripAnimationIntensity,
            ["referenceStripInStartDelayMs"] = state.ReferenceStripInStartDelayMs,
            ["referenceStripLoopStartDelayMs"] = state.ReferenceStripLoopStartDelayMs,
            ["mainTextColorHex"] = state.MainTextColorHex,
            ["mainTextFontSize"] = state.MainTextFontSize,
            ["mainTextFontWeight"] = state.MainTextFontWeight,
            ["mainTextFontFamily"] = state.MainTextFontFamily,
            ["mainTextFontStyle"] = state.MainTextFontStyle,
            ["mainTextTextDecoration"] = state.MainTextTextDecoration,
            ["mainTextTransform"] = state.MainTextTransform,
            ["mainTextAlign"] = state.MainTextAlign,
            ["mainTextStripStyle"] = state.MainTextStripStyle,
            ["mainTextStripPrimaryHex"] = state.MainTextStripPrimaryHex,
            ["mainTextStripSecondaryHex"] = state.MainTextStripSecondaryHex,
            ["mainTextStripGradientType"] = state.MainTextStripGradientType,
            ["mainTextStripGradientDirection"] = state.MainTextStripGradientDirection,
            ["mainTextStripRadius"] = state.MainTextStripRadius,
            ["mainTextStripRadiusUnlinked"] = state.MainTextStripRadiusUnlinked,
            ["mainTextStripRadiusTopLeft"] = state.MainTextStripRadiusTopLeft,
            ["mainTextStripRadiusTopRight"] = state.MainTextStripRadiusTopRight,
            ["mainTextStripRadiusBottomRight"] = state.MainTextStripRadiusBottomRight,
            ["mainTextStripRadiusBottomLeft"] = state.MainTextStripRadiusBottomLeft,
            ["mainTextStripBorderWidth"] = state.MainTextStripBorderWidth,
            ["mainTextStripBorderHex"] = state.MainTextStripBorderHex,
            ["mainTextStripFullWidth"] = state.MainTextStripFullWidth,
            ["mainTextStripInAnimation"] = state.MainTextStripInAnimation,
            ["mainTextStripLoopAnimation"] = state.MainTextStripLoopAnimation,
            ["mainTextLineSpacing"] = state.MainTextLineSpacing,
            ["mainTextPaddingTop"] = state.MainTextPaddingTop,
            ["mainTextPaddingRight"] = state.MainTextPaddingRight,
            ["mainTextPaddingBottom"] = state.MainTextPaddingBottom,
            ["mainTextPaddingLeft"] = state.MainTextPaddingLeft,
            ["mainTextMarginTop"] = state.MainTextMarginTop,
            ["mainTextMarginRight"] = state.MainTextMarginRight,
            ["mainTextMarginBottom"] = state.MainTextMarginBottom,
            ["mainTextMarginLeft"] = state.MainTextMarginLeft,
            ["mainTextShadowEnabled"] = state.MainTextShadowEnabled,
            ["mainTextShadowColorHex"] = state.MainTextShadowColorHex,
            ["mainTextShadowBlur"] = state.MainTextShadowBlur,
            ["mainTextShadowDepth"] = state.MainTextShadowDepth,
            ["mainTextShadowDirection"] = state.MainTextShadowDirection,
            ["referenceColorHex"] = state.ReferenceColorHex,
            ["referenceFontSize"] = state.ReferenceFontSize,
            ["referenceFontWeight"] = state.ReferenceFontWeight,
            ["referenceFontFamily"] = state.ReferenceFontFamily,
            ["referenceFontStyle"] = state.ReferenceFontStyle,
            ["referenceTextDecoration"] = state.ReferenceTextDecoration,
            ["referenceTextTransform"] = state.ReferenceTextTransform,
            ["referenceTextAlign"] = state.ReferenceTextAlign,
            ["referenceStripStyle"] = state.ReferenceStripStyle,
            ["referenceStripPrimaryHex"] = state.ReferenceStripPrimaryHex,
            ["referenceStripSecondaryHex"] = state.ReferenceStripSecondaryHex,
            ["referenceStripGradientType"] = state.ReferenceStripGradientType,
            ["referenceStripGradientDirection"] = state.ReferenceStripGradientDirection,
            ["referenceStripRadius"] = state.ReferenceStripRadius,
            ["referenceStripRadiusUnlinked"] = state.ReferenceStripRadiusUnlinked,
            ["referenceStripRadiusTopLeft"] = state.ReferenceStripRadiusTopLeft,
            ["referenceStripRadiusTopRight"] = state.ReferenceStripRadiusTopRight,
            ["referenceStripRadiusBottomRight"] = state.ReferenceStripRadiusBottomRight,
            ["referenceStripRadiusBottomLeft"] = state.ReferenceStripRadiusBottomLeft,
            ["referenceStripBorderWidth"] = state.ReferenceStripBorderWidth,
            ["referenceStripBorderHex"] = state.ReferenceStripBorderHex,
            ["referenceStripFullWidth"] = state.ReferenceStripFullWidth,
            ["referenceStripInAnimation"] = state.ReferenceStripInAnimation,
            ["referenceStripLoopAnimation"] = state.ReferenceStripLoopAnimation,
            ["referenceLineSpacing"] = state.ReferenceLineSpacing,
            ["referencePaddingTop"] = state.ReferencePaddingTop,
            ["referencePaddingRight"] = state.ReferencePaddingRight,
            ["referencePaddingBottom"] = state.ReferencePaddingBottom,
            ["referencePaddingLeft"] = state.ReferencePaddingLeft,
            ["referenceMarginTop"] = state.ReferenceMarginTop,
            ["referenceMarginRight"] = state.ReferenceMarginRight,
            ["referenceMarginBottom"] = state.ReferenceMarginBottom,
            ["referenceMarginLeft"] = state.ReferenceMarginLeft,
            ["referenceShadowEnabled"] = state.ReferenceShadowEnabled,
            ["referenceShadowColorHex"] = state.ReferenceShadowColorHex,
            ["referenceShadowBlur"] = state.ReferenceShadowBlur,
            ["referenceShadowDepth"] = state.ReferenceShadowDepth,
            ["referenceShadowDirection"] = state.ReferenceShadowDirection,
            ["versionColorHex"] = state.VersionColorHex,
            ["versionFontSize"] = state.VersionFontSize,
            ["versionFontWeight"] = state.VersionFontWeight,
            ["versionFontFamily"] = state.VersionFontFamily,
            ["versionFontStyle"] = state.VersionFontStyle,
            ["versionTextDecoration"] = state.VersionTextDecoration,
            ["versionAlign"] = state.VersionAlign,
            ["versionShadowEnabled"] = state.VersionShadowEnabled,
            ["versionShadowColorHex"] = state.VersionShadowColorHex,
            ["versionShadowBlur"] = state.VersionShadowBlur,
            ["versionShadowDepth"] = state.VersionShadowDepth,
            ["versionShadowDirection"] = state.VersionShadowDirection,
            ["referenceEnabled"] = state.ReferenceEnabled,
            ["showVerseNumber"] = state.ShowVerseNumber,
            ["referencePosition"] = state.ReferencePosition,
            ["lyricsReferenceFormat"] = state.LyricsReferenceFormat,
            ["backgroundMode"] = state.BackgroundMode,
            ["backgroundPrimaryHex"] = state.BackgroundPrimaryHex,
            ["backgroundSecondaryHex"] = state.BackgroundSecondaryHex,
            ["backgroundGradientType"] = state.BackgroundGradientType,
            ["backgroundGradientDirection"] = state.BackgroundGradientDirection,
            ["backgroundImageUrl"] = state.BackgroundImageUrl,
            ["backgroundImageBlur"] = state.BackgroundImageBlur,
            ["backgroundOverlayEnabled"] = state.BackgroundOverlayEnabled,
            ["backgroundOverlayColorHex"] = state.BackgroundOverlayColorHex,
            ["baseBackgroundMode"] = state.BaseBackgroundMode,
            ["baseBackgroundPrimaryHex"] = state.BaseBackgroundPrimaryHex,
            ["baseBackgroundSecondaryHex"] = state.BaseBackgroundSecondaryHex,
            ["baseBackgroundGradientType"] = state.BaseBackgroundGradientType,
            ["baseBackgroundGradientDirection"] = state.BaseBackgroundGradientDirection,
            ["baseBackgroundImageUrl"] = state.BaseBackgroundImageUrl,
            ["baseBackgroundImageBlur"] = state.BaseBackgroundImageBlur,
            ["paddingTop"] = state.PaddingTop,
            ["paddingBottom"] = state.PaddingBottom,
            ["paddingLeft"] = state.PaddingLeft,
            ["paddingRight"] = state.PaddingRight,
            ["contentAnchorX"] = state.ContentAnchorX,
            ["contentAnchorY"] = state.ContentAnchorY,
            ["lyricsRenderMode"] = state.LyricsRenderMode,
            ["trailPreviousLine"] = state.TrailPreviousLine,
            ["trailCurrentLine"] = state.TrailCurrentLine,
            ["trailNextLine"] = state.TrailNextLine,
            ["wrapLongLyricsLines"] = state.WrapLongLyricsLines
        };

    /// <summary>
    /// Builds the state shown when nothing is on stage, from the user's empty-stage settings,
    /// starting from StageCanvasState.Empty.
    /// </summary>
    public static StageCanvasState EmptyBackgroundFromSettings(TelriRix.Application.DTOs.UserSettingsDto settings)
    {
        // Empty supplies the last-resort primary colour and gradient direction used below when the
        // settings leave them unset.
        var empty = StageCanvasState.Empty;
        // The stored mode is trimmed and compared in lower case, then mapped to the capitalised
        // names that FromThemeDefinition produces from the enum. A null or unrecognised mode, such
        // as " GRADIENT " → "Gradient" but "video" → "Solid", becomes "Solid".
        var mode = settings.EmptyStageBackgroundMode?.Trim().ToLowerInvariant() switch
        {
            "gradient" => "Gradient",
            "image" => "Image",
            _ => "Solid"
        };

        // The two colour settings act as fallbacks for each other, in an order that depends on the
        // mode. Gradient prefers the gradient start colour; every other mode, including Image,
        // prefers the plain empty colour. For example, in Gradient mode with no start colour but a
        // plain colour X, primary is X.
        var primary = mode == "Gradient"
            ? settings.EmptyStageBackgroundGradientStartHex ?? settings.StageEmptyColorHex ?? empty.BackgroundPrimaryHex
            : settings.StageEmptyColorHex ?? settings.EmptyStageBackgroundGradientStartHex ?? empty.BackgroundPrimaryHex;
        // Outside Gradient mode, secondary equals primary. In Gradient mode with no end colour it
        // also equals primary, which gives a gradient between two equal colours.
        var secondary = mode == "Gradient"
            ? settings.EmptyStageBackgroundGradientEndHex ?? primary
            : primary;
        // A blank direction keeps Empty's direction instead of storing whitespace.
        var direction = string.IsNullOrWhiteSpace(settings.EmptyStageBackgroundGradientDirection)
            ? empty.BackgroundGradientDirection
            : settings.EmptyStageBackgroundGradientDirection;
        // Normalising a blank path to null lets the single null check below cover both a missing
        // and a whitespace path.
        var imagePath = string.IsNullOrWhiteSpace(settings.EmptyStageBackgroundImagePath)
            ? null
            : settings.EmptyStageBackgroundImagePath;

        // Image mode without a path falls back to Solid. This runs after primary was chosen, and
        // Image already used the non-gradient colour order, so the solid colour is the one picked
        // above.
        if (mode == "Image" && imagePath is null)
            mode = "Solid";

        // Content fields are cleared and the reference is turned off, so no leftover text shows on
        // the idle stage. The image URL is set only when the final mode is Image, and the overlay
        // is forced off.
        return empty with
        {
            DisplayType = "empty",
            Text = null,
            Reference = null,
            Version = null,
            ReferenceEnabled = false,
            BackgroundMode = mode,
            BackgroundPrimaryHex = primary,
            BackgroundSecondaryHex = secondary,
            BackgroundGradientDirection = direction,
            BackgroundImageUrl = mode == "Image" ? imagePath : null,
            BackgroundOverlayEnabled = false,
            BackgroundOverlayColorHex = "#000000"
        };
    }

    /// <summary>
    /// Returns the string value of prop, or null when the property is missing or holds anything
    /// other than a JSON string. A number, boolean or JSON null all give null, so callers fall
    /// through to their next alias or the fallback.
    /// </summary>
    private static string? TryGetString(JsonElement root, string prop)
    {
        // TryGetProperty matches the name exactly, so "MainTextColorHex" would not be found for
        // "mainTextColorHex".
        if (!root.TryGetProperty(prop, out var el) || el.ValueKind != JsonValueKind.String)
            return null;
        // An empty JSON string "" is returned as an empty string, not null, so it replaces the
        // fallback value.
        return el.GetString();
    }

    /// <summary>
    /// Reads an int from either a JSON number or a numeric string, and returns null for anything
    /// else so the caller keeps its fallback.
    /// </summary>
    private static int? TryGetInt(JsonElement root, string prop)
    {
        // A missing property is the common case and yields null before any kind checks.
        if (!root.TryGetProperty(prop, out var el)) return null;
        // TryGetInt32 fails for numbers with a fraction or outside the 32-bit range, for example
        // 12.5 or 3000000000, so those return null instead of throwing.
        if (el.ValueKind == JsonValueKind.Number && el.TryGetInt32(out var value)) return value;
        // Numeric strings such as "42" are accepted. int.TryParse uses the current culture's
        // number format.
        if (el.ValueKind == JsonValueKind.String && int.TryParse(el.GetString(), out value)) return value;
        // Booleans, arrays, objects, JSON null and unparsable strings all end here, and the field
        // keeps its fallback value.
        return null;
    }

    /// <summary>
    /// Same approach as TryGetInt, for fractional values such as line spacing, shadow values and
    /// blur.
    /// </summary>
    private static double? TryGetDouble(JsonElement root, string prop)
    {
        // A missing property gives null, so the caller's ?? chain moves on to its next key or the
        // fallback.
        if (!root.TryGetProperty(prop, out var el)) return null;
        // Any JSON number is accepted, including integers, so 2 reads as 2.0.
        if (el.ValueKind == JsonValueKind.Number && el.TryGetDouble(out var value)) return value;
        // String input goes through double.TryParse with the current culture, so whether "1.5" or
        // "1,5" parses depends on the machine's settings.
        if (el.ValueKind == JsonValueKind.String && double.TryParse(el.GetString(), out value)) return value;
        // Non-numeric kinds and unparsable strings give null, never an exception.
        return null;
    }

    /// <summary>
    /// Reads a bool from a JSON true/false literal or from a string, and returns null otherwise so
    /// the caller keeps its fallback.
    /// </summary>
    private static bool? TryGetBool(JsonElement root, string prop)
    {
        // A missing property gives null before the kind checks, matching the other readers.
        if (!root.TryGetProperty(prop, out var el)) return null;
        // JSON true and false are separate value kinds, so each literal is checked directly rather
        // than through GetBoolean.
        if (el.ValueKind == JsonValueKind.True) return true;
        if (el.ValueKind == JsonValueKind.False) return false;
        // bool.TryParse accepts "true" or "false" in any letter case, with surrounding whitespace;
        // "yes" or "1" are rejected.
        if (el.ValueKind == JsonValueKind.String && bool.TryParse(el.GetString(), out var value)) return value;
        // Numbers are not treated as booleans: 1 or 0 give null and leave the fallback value in
        // place.
        return null;
    }
}
