/*
 * Holds one immutable snapshot of everything needed to draw a stage canvas: the content to show,
 * style groups for the main text, the reference and the version line, two parallel background
 * groups, and canvas-wide padding and anchoring. Each property is init-only, so a change is made
 * by creating a new instance, for example with a with-expression. Most style properties start with
 * a non-null default, so a bare instance already describes a complete style.
 */
namespace TelriRix.Desktop.Models;

/// <summary>
/// As a record, two instances compare equal when every property matches, and a with-expression
/// copies all properties except those it names.
/// </summary>
public sealed record StageCanvasState
{
    /// <summary>
    /// Builds a new instance on each access instead of caching one, so two reads return different
    /// objects that still compare equal.
    /// </summary>
    public static StageCanvasState Empty => new();

    /// <summary>
    /// "empty" is the default, so a new instance and Empty both start with this display type until
    /// a caller sets another.
    /// </summary>
    public string DisplayType { get; init; } = "empty";

    /// <summary>
    /// Text, Reference and Version have no initializer and stay null unless set, unlike the style
    /// strings below, so readers must allow for null.
    /// </summary>
    public string Text { get; init; }

    public string Reference { get; init; }

    public string Version { get; init; }

    public string LyricsRenderMode { get; init; } = "default";

    public string LyricsReferenceFormat { get; init; } = "section";

    /// <summary>
    /// The three trail lines are separate slots, each null by default, and nothing here keeps them
    /// consistent with Text.
    /// </summary>
    public string TrailPreviousLine { get; init; }

    public string TrailCurrentLine { get; init; }

    public string TrailNextLine { get; init; }

    /// <summary>
    /// Bool properties without an initializer start false.
    /// </summary>
    public bool WrapLongLyricsLines { get; init; }

    public bool IsThemeThumbnail { get; init; }

    /// <summary>
    /// These two flags default to true, so a new instance shows the reference and verse number
    /// unless a caller turns them off.
    /// </summary>
    public bool ReferenceEnabled { get; init; } = true;

    public bool ShowVerseNumber { get; init; } = true;

    public string ReferencePosition { get; init; } = "below";

    public string ContentTransition { get; init; } = "crossfade";

    /// <summary>
    /// Durations are in milliseconds; intensity defaults to 100, and no range is checked for either
    /// value.
    /// </summary>
    public int ContentAnimationDurationMs { get; init; } = 100;

    public int ContentAnimationIntensity { get; init; } = 100;

    public string MainTextColorHex { get; init; } = "#FFFFFF";

    public int MainTextFontSize { get; init; } = 84;

    public int MainTextFontWeight { get; init; } = 400;

    public string MainTextFontFamily { get; init; } = "Inter";

    public string MainTextFontStyle { get; init; } = "normal";

    public string MainTextTextDecoration { get; init; } = "none";

    public string MainTextTransform { get; init; } = "none";

    public string MainTextAlign { get; init; } = "center";

    public string MainTextStripStyle { get; init; } = "None";

    public string MainTextStripPrimaryHex { get; init; } = "#80000000";

    public string MainTextStripSecondaryHex { get; init; } = "#00000000";

    public string MainTextStripGradientType { get; init; } = "Linear";

    public string MainTextStripGradientDirection { get; init; } = "to right";

    /// <summary>
    /// The single radius and the four corner radii are stored side by side with the unlinked flag,
    /// all defaulting to 0; this record does not keep them in step.
    /// </summary>
    public int MainTextStripRadius { get; init; }

    public bool MainTextStripRadiusUnlinked { get; init; }

    public int MainTextStripRadiusTopLeft { get; init; }

    public int MainTextStripRadiusTopRight { get; init; }

    public int MainTextStripRadiusBottomRight { get; init; }

    public int MainTextStripRadiusBottomLeft { get; init; }

    public int MainTextStripBorderWidth { get; init; }

    public string MainTextStripBorderHex { get; init; } = "#00000000";

    public bool MainTextStripFullWidth { get; init; }

    public string MainTextStripInAnimation { get; init; } = "none";

    public string MainTextStripLoopAnimation { get; init; } = "none";

    /// <summary>
    /// These strip animation properties use the prefix MainStrip rather than MainTextStrip, so
    /// searches on the longer prefix miss them.
    /// </summary>
    public int MainStripAnimationDurationMs { get; init; } = 100;

    public int MainStripAnimationIntensity { get; init; } = 100;

    public int MainStripInStartDelayMs { get; init; }

    public int MainStripLoopStartDelayMs { get; init; }

    public double MainTextLineSpacing { get; init; } = 1.2;

    /// <summary>
    /// Main-text padding defaults to 16 top and bottom and 24 left and right, while its margins
    /// default to 0.
    /// </summary>
    public int MainTextPaddingTop { get; init; } = 16;

    public int MainTextPaddingRight { get; init; } = 24;

    public int MainTextPaddingBottom { get; init; } = 16;

    public int MainTextPaddingLeft { get; init; } = 24;

    public int MainTextMarginTop { get; init; }

    public int MainTextMarginRight { get; init; }

    public int MainTextMarginBottom { get; init; }

    public int MainTextMarginLeft { get; init; }

    /// <summary>
    /// The shadow is off by default even though color, blur and direction have defaults; depth
    /// starts at 0.
    /// </summary>
    public bool MainTextShadowEnabled { get; init; }

    public string MainTextShadowColorHex { get; init; } = "#80000000";

    public double MainTextShadowBlur { get; init; } = 4;

    public double MainTextShadowDepth { get; init; }

    public double MainTextShadowDirection { get; init; } = 315;

    /// <summary>
    /// The reference group mirrors the main-text group property for property, with different
    /// defaults, such as font size 55 against 84 and padding 12 against 16 top and bottom.
    /// </summary>
    public string ReferenceColorHex { get; init; } = "#FFD700";

    public int ReferenceFontSize { get; init; } = 55;

    public int ReferenceFontWeight { get; init; } = 400;

    public string ReferenceFontFamily { get; init; } = "Inter";

    public string ReferenceFontStyle { get; init; } = "normal";

    public string ReferenceTextDecoration { get; init; } = "none";

    public string ReferenceTextTransform { get; init; } = "none";

    public string ReferenceTextAlign { get; init; } = "center";

    public string ReferenceStripStyle { get; init; } = "None";

    public string ReferenceStripPrimaryHex { get; init; } = "#80000000";

    public string ReferenceStripSecondaryHex { get; init; } = "#00000000";

    public string ReferenceStripGradientType { get; init; } = "Linear";

    public string ReferenceStripGradientDirection { get; init; } = "to right";

    public int ReferenceStripRadius { get; init; }

    public bool ReferenceStripRadiusUnlinked { get; init; }

    public int ReferenceStripRadiusTopLeft { get; init; }

    public int ReferenceStripRadiusTopRight { get; init; }

    public int ReferenceStripRadiusBottomRight { get; init; }

    public int ReferenceStripRadiusBottomLeft { get; init; }

    public int ReferenceStripBorderWidth { get; init; }

    public string ReferenceStripBorderHex { get; init; } = "#00000000";

    public bool ReferenceStripFullWidth { get; init; }

    public string ReferenceStripInAnimation { get; init; } = "none";

    public string ReferenceStripLoopAnimation { get; init; } = "none";

    public int ReferenceStripAnimationDurationMs { get; init; } = 100;

    public int ReferenceStripAnimationIntensity { get; init; } = 100;

    public int ReferenceStripInStartDelayMs { get; init; }

    public int ReferenceStripLoopStartDelayMs { get; init; }

    public double ReferenceLineSpacing { get; init; } = 1.2;

    public int ReferencePaddingTop { get; init; } = 12;

    public int ReferencePaddingRight { get; init; } = 24;

    public int ReferencePaddingBottom { get; init; } = 12;

    public int ReferencePaddingLeft { get; init; } = 24;

    public int ReferenceMarginTop { get; init; }

    public int ReferenceMarginRight { get; init; }

    public int ReferenceMarginBottom { get; init; }

    public int ReferenceMarginLeft { get; init; }

    public bool ReferenceShadowEnabled { get; init; }

    public string ReferenceShadowColorHex { get; init; } = "#80000000";

    public double ReferenceShadowBlur { get; init; } = 4;

    public double ReferenceShadowDepth { get; init; }

    public double ReferenceShadowDirection { get; init; } = 315;

    /// <summary>
    /// The version group is smaller than the other two: it has no strip, padding, margin, line
    /// spacing or transform, and its alignment is named VersionAlign.
    /// </summary>
    public string VersionColorHex { get; init; } = "#D1D5DB";

    public int VersionFontSize { get; init; } = 42;

    public int VersionFontWeight { get; init; } = 500;

    public string VersionFontFamily { get; init; } = "Inter";

    public string VersionFontStyle { get; init; } = "normal";

    public string VersionTextDecoration { get; init; } = "none";

    public string VersionAlign { get; init; } = "center";

    public bool VersionShadowEnabled { get; init; }

    public string VersionShadowColorHex { get; init; } = "#80000000";

    public double VersionShadowBlur { get; init; } = 4;

    public double VersionShadowDepth { get; init; }

    public double VersionShadowDirection { get; init; } = 315;

    /// <summary>
    /// The Background and BaseBackground groups share the same defaults; only the first has overlay
    /// properties.
    /// </summary>
    public string BackgroundMode { get; init; } = "Solid";

    public string BackgroundPrimaryHex { get; init; } = "#0D283B";

    public string BackgroundSecondaryHex { get; init; } = "#1A3A5C";

    public string BackgroundGradientType { get; init; } = "Linear";

    public string BackgroundGradientDirection { get; init; } = "to bottom";

    /// <summary>
    /// The image URL is null by default and its blur starts at 0.
    /// </summary>
    public string BackgroundImageUrl { get; init; }

    public double BackgroundImageBlur { get; init; }

    /// <summary>
    /// The overlay is off by default; its color property applies once it is enabled.
    /// </summary>
    public bool BackgroundOverlayEnabled { get; init; }

    public string BackgroundOverlayColorHex { get; init; } = "#000000";

    public string BaseBackgroundMode { get; init; } = "Solid";

    public string BaseBackgroundPrimaryHex { get; init; } = "#0D283B";

    public string BaseBackgroundSecondaryHex { get; init; } = "#1A3A5C";

    public string BaseBackgroundGradientType { get; init; } = "Linear";

    public string BaseBackgroundGradientDirection { get; init; } = "to bottom";

    public string BaseBackgroundImageUrl { get; init; }

    public double BaseBackgroundImageBlur { get; init; }

    /// <summary>
    /// Canvas-wide padding defaults to 80 on every side and is separate from the per-element
    /// padding above.
    /// </summary>
    public int PaddingTop { get; init; } = 80;

    public int PaddingBottom { get; init; } = 80;

    public int PaddingLeft { get; init; } = 80;

    public int PaddingRight { get; init; } = 80;

    /// <summary>
    /// Both anchors default to "center"; they are plain strings, so nothing restricts them to a
    /// fixed set of values.
    /// </summary>
    public string ContentAnchorX { get; init; } = "center";

    public string ContentAnchorY { get; init; } = "center";
}
