/*
 * Validates, repairs and re-serializes stage theme settings JSON into a typed definition.
 * TryParseAndNormalize first parses the raw text to confirm it is an object holding the four
 * sections mainText, referenceText, background and layout, matched ignoring case. It then
 * deserializes with case-insensitive property names, passes the result through Normalize, and
 * writes compact JSON with Serialize. Normalize mutates and returns the instance it is given: it
 * fills null sections, forces Version, maps enumerated strings to the canonical spellings held in
 * the static option sets, and clamps numeric fields. The DTO classes supply the defaults used when
 * a JSON property is absent.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TelriRix.Application.DTOs;

public static class StageThemeContract
{
    /// <summary>
    /// Every option set uses an ordinal ignore-case comparer, and Coerce returns the entry as
    /// written here, so these spellings become the stored values: "SOLID" is saved as "Solid" and
    /// "Crossfade" as "crossfade".
    /// </summary>
    private static readonly HashSet<string> ContentTransitions = new(StringComparer.OrdinalIgnoreCase)
    {
        "none",
        "crossfade",
        "fade-through",
        "slide-left",
        "slide-up"
    };

    private static readonly HashSet<string> TextAlignOptions = new(StringComparer.OrdinalIgnoreCase)
    {
        "left",
        "center",
        "right"
    };

    private static readonly HashSet<string> FontStyleOptions = new(StringComparer.OrdinalIgnoreCase)
    {
        "normal",
        "italic"
    };

    private static readonly HashSet<string> StripStyleOptions = new(StringComparer.OrdinalIgnoreCase)
    {
        "None",
        "Solid",
        "Gradient"
    };

    /// <summary>
    /// Besides these keywords, NormalizeGradientDirection also accepts angle strings such as
    /// "45deg", so a direction outside this set is not necessarily rejected.
    /// </summary>
    private static readonly HashSet<string> GradientDirections = new(StringComparer.OrdinalIgnoreCase)
    {
        "to bottom",
        "to top",
        "to right",
        "to left",
        "to bottom right",
        "to bottom left"
    };

    /// <summary>
    /// Shared by the background gradient and the text strip gradient, which both fall back to
    /// "Linear".
    /// </summary>
    private static readonly HashSet<string> GradientTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "Linear",
        "Radial",
        "Conical"
    };

    private static readonly HashSet<string> StripInAnimationOptions = new(StringComparer.OrdinalIgnoreCase)
    {
        "none",
        "fade-up",
        "fade-down",
        "slide-left",
        "slide-right",
        "pop-in"
    };

    private static readonly HashSet<string> StripLoopAnimationOptions = new(StringComparer.OrdinalIgnoreCase)
    {
        "none",
        "breathe",
        "pulse",
        "swing",
        "glow"
    };

    private static readonly HashSet<string> TextDecorationOptions = new(StringComparer.OrdinalIgnoreCase)
    {
        "none",
        "underline",
        "underline dotted",
        "underline dashed",
        "underline double",
        "overline",
        "line-through"
    };

    private static readonly HashSet<string> TextTransformOptions = new(StringComparer.OrdinalIgnoreCase)
    {
        "none",
        "uppercase"
    };

    private static readonly HashSet<string> AnchorXOptions = new(StringComparer.OrdinalIgnoreCase)
    {
        "left",
        "center",
        "right"
    };

    private static readonly HashSet<string> AnchorYOptions = new(StringComparer.OrdinalIgnoreCase)
    {
        "top",
        "center",
        "bottom"
    };

    private static readonly HashSet<string> ReferencePositionOptions = new(StringComparer.OrdinalIgnoreCase)
    {
        "below",
        "above"
    };

    private static readonly HashSet<string> LayoutModeOptions = new(StringComparer.OrdinalIgnoreCase)
    {
        "full-stage",
        "lower-third"
    };

    private static readonly HashSet<string> LyricsReferenceFormatOptions = new(StringComparer.OrdinalIgnoreCase)
    {
        "section",
        "section-count"
    };

    /// <summary>
    /// On any failure it returns false with a message, and the out values stay at the empty DTO,
    /// "{}" and the empty error set below, so callers can read them unconditionally.
    /// </summary>
    public static bool TryParseAndNormalize(
        string settingsJson,
        out StageThemeDefinitionDto dto,
        out string normalizedJson,
        out string error)
    {
        dto = new StageThemeDefinitionDto();
        normalizedJson = "{}";
        error = string.Empty;

        if (string.IsNullOrWhiteSpace(settingsJson))
        {
            error = "Theme JSON cannot be empty.";
            return false;
        }

        try
        {
            // The document is used only for the structural checks and is disposed at the end of
            // this block; the text is parsed a second time by the deserializer.
            using var doc = JsonDocument.Parse(settingsJson);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
            {
                error = "Theme JSON root must be an object.";
                return false;
            }

            // Only the presence of each key is checked, so "mainText": null passes here and
            // Normalize later replaces the null section. Output from Serialize uses PascalCase
            // names, which still pass because the match ignores case.
            if (!HasPropertyIgnoreCase(doc.RootElement, "mainText") ||
                !HasPropertyIgnoreCase(doc.RootElement, "referenceText") ||
                !HasPropertyIgnoreCase(doc.RootElement, "background") ||
                !HasPropertyIgnoreCase(doc.RootElement, "layout"))
            {
                error = "Theme JSON must be structured (mainText/referenceText/background/layout).";
                return false;
            }
        }
        catch (Exception ex)
        {
            // Malformed text, for example a missing brace, throws a JsonException from Parse and
            // ends here.
            error = $"Theme JSON is invalid: {ex.Message}";
            return false;
        }

        try
        {
            // The root check has already rejected a literal null, so the fallback is only a guard.
            // Type mismatches such as a string for fontSize, or an unknown ContentType name, throw
            // and are reported by the catch below.
            dto = JsonSerializer.Deserialize<StageThemeDefinitionDto>(
                      settingsJson,
                      new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                  ?? new StageThemeDefinitionDto();
        }
        catch (Exception ex)
        {
            error = $"Theme JSON could not be parsed as {nameof(StageThemeDefinitionDto)}: {ex.Message}";
            return false;
        }

        // Normalize returns the same object it was given, so normalized and dto refer to one
        // instance and the reassignment below changes nothing but makes the intent explicit.
        var normalized = Normalize(dto);
        normalizedJson = Serialize(normalized);
        dto = normalized;

        return true;
    }

    /// <summary>
    /// A null input yields a fresh default DTO; otherwise the caller's object is modified in place,
    /// so callers that need the original values must copy them first.
    /// </summary>
    public static StageThemeDefinitionDto Normalize(StageThemeDefinitionDto input)
    {
        var dto = input ?? new StageThemeDefinitionDto();

        dto.MainText ??= new StageTextStyleDto();
        dto.ReferenceText ??= new StageTextStyleDto();
        dto.Background ??= new StageBackgroundStyleDto();
        dto.Layout ??= new StageLayoutStyleDto();

        // Version is overwritten on every call, so the class default "1.0" only survives on
        // instances that were never normalized.
        dto.Version = "2.0";
        dto.ContentTransition = Coerce(dto.ContentTransition, ContentTransitions, "crossfade");
        // Durations and intensities are limited to 50..200, so 300 becomes 200 and 0 becomes 50;
        // the class default of 100 lies inside the range.
        dto.ContentAnimationDurationMs = Math.Clamp(dto.ContentAnimationDurationMs, 50, 200);
        dto.ContentAnimationIntensity = Math.Clamp(dto.ContentAnimationIntensity, 50, 200);
        dto.MainStripAnimationDurationMs = Math.Clamp(dto.MainStripAnimationDurationMs, 50, 200);
        dto.MainStripAnimationIntensity = Math.Clamp(dto.MainStripAnimationIntensity, 50, 200);
        // Start delays accept 0..5000, and a negative value becomes 0.
        dto.MainStripInStartDelayMs = Math.Clamp(dto.MainStripInStartDelayMs, 0, 5000);
        dto.MainStripLoopStartDelayMs = Math.Clamp(dto.MainStripLoopStartDelayMs, 0, 5000);
        dto.ReferenceStripAnimationDurationMs = Math.Clamp(dto.ReferenceStripAnimationDurationMs, 50, 200);
        dto.ReferenceStripAnimationIntensity = Math.Clamp(dto.ReferenceStripAnimationIntensity, 50, 200);
        dto.ReferenceStripInStartDelayMs = Math.Clamp(dto.ReferenceStripInStartDelayMs, 0, 5000);
        dto.ReferenceStripLoopStartDelayMs = Math.Clamp(dto.ReferenceStripLoopStartDelayMs, 0, 5000);
        dto.LyricsReferenceFormat = Coerce(dto.LyricsReferenceFormat, LyricsReferenceFormatOptions, "section");

        // Both text styles get identical rules; they cannot be null here because the section
        // defaults above run first.
        NormalizeTextStyle(dto.MainText);
        NormalizeTextStyle(dto.ReferenceText);

        // Any undefined numeric enum value, for example 99, becomes StageBackgroundMode.None.
        dto.Background.Mode = NormalizeBackgroundMode(dto.Background.Mode);
        dto.Background.PrimaryHex = EnsureNonEmpty(dto.Background.PrimaryHex, "#0D283B");
        // This step must run after PrimaryHex is resolved: a blank secondary copies the final
        // primary, so primary "#112233" with secondary "" gives "#112233". Colours are only
        // trimmed, not checked as hex.
        dto.Background.SecondaryHex = EnsureNonEmpty(dto.Background.SecondaryHex, dto.Background.PrimaryHex);
        dto.Background.GradientType = Coerce(
            dto.Background.GradientType,
            GradientTypes,
            "Linear");
        // Keywords and angles are accepted; anything else, such as "diagonal", becomes "to
        // bottom".
        dto.Background.GradientDirection = NormalizeGradientDirection(
            dto.Background.GradientDirection,
            "to bottom");
        dto.Background.ImageBlur = Math.Clamp(dto.Background.ImageBlur, 0.0, 50.0);
        dto.Background.OverlayColorHex = EnsureNonEmpty(dto.Background.OverlayColorHex, "#000000");
        // MediaUrl is cleared on every normalize, while ImageUrl and VideoUrl are kept as
        // received.
        dto.Background.MediaUrl = null;

        dto.Layout.LayoutMode = Coerce(dto.Layout.LayoutMode, LayoutModeOptions, "full-stage");
        dto.Layout.ReferencePosition = Coerce(dto.Layout.ReferencePosition, ReferencePositionOptions, "below");
        dto.Layout.AnchorX = Coerce(dto.Layout.AnchorX, AnchorXOptions, "center");
        dto.Layout.AnchorY = Coerce(dto.Layout.AnchorY, AnchorYOptions, "center");
        // The overall Padding and each side are clamped independently to 0..800; no side is
        // derived from Padding.
        dto.Layout.Padding = Math.Clamp(dto.Layout.Padding, 0, 800);
        dto.Layout.PaddingTop = Math.Clamp(dto.Layout.PaddingTop, 0, 800);
        dto.Layout.PaddingBottom = Math.Clamp(dto.Layout.PaddingBottom, 0, 800);
        dto.Layout.PaddingLeft = Math.Clamp(dto.Layout.PaddingLeft, 0, 800);
        dto.Layout.PaddingRight = Math.Clamp(dto.Layout.PaddingRight, 0, 800);
        // Strip paddings use a smaller 0..260 range than the outer layout paddings.
        dto.Layout.ContentStripPaddingHorizontal = Math.Clamp(dto.Layout.ContentStripPaddingHorizontal, 0, 260);
        dto.Layout.ContentStripPaddingVertical = Math.Clamp(dto.Layout.ContentStripPaddingVertical, 0, 260);
        dto.Layout.ReferenceStripPaddingHorizontal = Math.Clamp(dto.Layout.ReferenceStripPaddingHorizontal, 0, 260);
        dto.Layout.ReferenceStripPaddingVertical = Math.Clamp(dto.Layout.ReferenceStripPaddingVertical, 0, 260);

        return dto;
    }

    /// <summary>
    /// Default naming is kept, so property names are written in PascalCase; enums become numbers
    /// except ContentType, whose property carries a string converter.
    /// </summary>
    public static string Serialize(StageThemeDefinitionDto dto)
    {
        return JsonSerializer.Serialize(dto, new JsonSerializerOptions
        {
            WriteIndented = false
        });
    }

    /// <summary>
    /// Enum.IsDefined matches only declared values, so a cast integer outside the enum falls back
    /// to None.
    /// </summary>
    private static StageBackgroundMode NormalizeBackgroundMode(StageBackgroundMode mode)
    {
        if (!Enum.IsDefined(typeof(StageBackgroundMode), mode))
            return StageBackgroundMode.None;
        return mode;
    }

    private static void NormalizeTextStyle(StageTextStyleDto style)
    {
        style.ColorHex = EnsureNonEmpty(style.ColorHex, "#FFFFFF");
        style.ShadowColorHex = EnsureNonEmpty(style.ShadowColorHex, "#80000000");
        style.ShadowBlur = Math.Clamp(style.ShadowBlur, 0.0, 60.0);
        style.ShadowDepth = Math.Clamp(style.ShadowDepth, 0.0, 60.0);
        style.ShadowDirection = Math.Clamp(style.ShadowDirection, 0.0, 360.0);
        // The font weight is clamped but not snapped to hundreds, so 450 stays 450 and 50 becomes
        // 100.
        style.FontSize = Math.Clamp(style.FontSize, 10, 220);
        style.FontWeight = Math.Clamp(style.FontWeight, 100, 900);
        // A blank family becomes "Inter", unlike the class default "inherit", which is not blank
        // and therefore survives. Family names are trimmed but not checked against any list.
        style.FontFamily = string.IsNullOrWhiteSpace(style.FontFamily) ? "Inter" : style.FontFamily.Trim();
        style.FontStyle = Coerce(style.FontStyle, FontStyleOptions, "normal");
        style.TextDecoration = Coerce(style.TextDecoration, TextDecorationOptions, "none");
        style.TextTransform = Coerce(style.TextTransform, TextTransformOptions, "none");
        style.Align = Coerce(style.Align, TextAlignOptions, "center");
        // Opacity is a 0..1 fraction, so 1.5 becomes 1.0 and -0.2 becomes 0.0.
        style.Opacity = Math.Clamp(style.Opacity, 0.0, 1.0);
        style.StripStyle = Coerce(style.StripStyle, StripStyleOptions, "None");
        style.StripPrimaryHex = EnsureNonEmpty(style.StripPrimaryHex, "#80000000");
        style.StripSecondaryHex = EnsureNonEmpty(style.StripSecondaryHex, "#00000000");
        style.StripGradientType = Coerce(style.StripGradientType, GradientTypes, "Linear");
        // Strip gradients fall back to "to right", while the background falls back to "to bottom".
        style.StripGradientDirection = NormalizeGradientDirection(style.StripGradientDirection, "to right");
        // The shared radius and all four corner radii are clamped whatever StripRadiusUnlinked
        // holds.
        style.StripRadius = Math.Clamp(style.StripRadius, 0, 200);
        style.StripRadiusTopLeft = Math.Clamp(style.StripRadiusTopLeft, 0, 200);
        style.StripRadiusTopRight = Math.Clamp(style.StripRadiusTopRight, 0, 200);
        style.StripRadiusBottomRight = Math.Clamp(style.StripRadiusBottomRight, 0, 200);
        style.StripRadiusBottomLeft = Math.Clamp(style.StripRadiusBottomLeft, 0, 200);
        style.StripBorderWidth = Math.Clamp(style.StripBorderWidth, 0, 30);
        style.StripBorderHex = EnsureNonEmpty(style.StripBorderHex, "#00000000");
        style.StripInAnimation = Coerce(style.StripInAnimation, StripInAnimationOptions, "none");
        style.StripLoopAnimation = Coerce(style.StripLoopAnimation, StripLoopAnimationOptions, "none");
        // Line spacing is a multiplier kept between 0.8 and 2.5.
        style.LineSpacing = Math.Clamp(style.LineSpacing, 0.8, 2.5);
        style.PaddingTop = Math.Clamp(style.PaddingTop, 0, 260);
        style.PaddingRight = Math.Clamp(style.PaddingRight, 0, 260);
        style.PaddingBottom = Math.Clamp(style.PaddingBottom, 0, 260);
        style.PaddingLeft = Math.Clamp(style.PaddingLeft, 0, 260);
        style.MarginTop = Math.Clamp(style.MarginTop, 0, 260);
        style.MarginRight = Math.Clamp(style.MarginRight, 0, 260);
        style.MarginBottom = Math.Clamp(style.MarginBottom, 0, 260);
        style.MarginLeft = Math.Clamp(style.MarginLeft, 0, 260);
    }

    /// <summary>
    /// Trims the value and scans the set for a case-insensitive match, returning the set's own
    /// spelling: "  Pulse " gives "pulse", while "spin", null or whitespace gives the fallback.
    /// </summary>
    private static string Coerce(string value, HashSet<string> allowed, string fallback)
    {
        if (string.IsNullOrWhiteSpace(value))
            return fallback;

        foreach (var item in allowed)
        {
            if (string.Equals(item, value.Trim(), StringComparison.OrdinalIgnoreCase))
                return item;
        }

        return fallback;
    }

    /// <summary>
    /// Only blankness is tested; a non-blank value is trimmed and kept even if it is not a valid
    /// colour.
    /// </summary>
    private static string EnsureNonEmpty(string value, string fallback)
    {
        return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
    }

    /// <summary>
    /// Lower-cases the value before matching, so "To Bottom" becomes "to bottom". Spacing must
    /// match exactly, so "to  bottom" with two spaces falls through to the degree parser and then
    /// to the fallback.
    /// </summary>
    private static string NormalizeGradientDirection(string value, string fallback)
    {
        if (string.IsNullOrWhiteSpace(value))
            return fallback;

        var normalized = value.Trim().ToLowerInvariant();
        foreach (var option in GradientDirections)
        {
            if (string.Equals(option, normalized, StringComparison.OrdinalIgnoreCase))
                return option;
        }

        if (TryParseGradientDegrees(normalized, out var degrees))
        {
            // The angle is already a whole number, so the "0" format prints it without decimals
            // using invariant digits, for example "270deg".
            return $"{degrees.ToString("0", CultureInfo.InvariantCulture)}deg";
        }

        return fallback;
    }

    /// <summary>
    /// Strips a trailing "deg" and parses the rest with invariant culture, allowing exponents. The
    /// angle is rounded with Math.Round's default to-even rule, so "12.5deg" gives 12 and "12.6deg"
    /// gives 13. A bare "deg" leaves an empty string that fails to parse.
    /// </summary>
    private static bool TryParseGradientDegrees(string value, out double angle)
    {
        angle = 0;
        if (!value.EndsWith("deg", StringComparison.OrdinalIgnoreCase))
            return false;

        var raw = value[..^3].Trim();
        if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out angle))
            return false;

        var normalized = Math.Round(angle);
        // 0..360 is kept as is, including 360. Other values wrap: -90 gives -90 % 360 = -90, plus
        // 360 is 270, and 720 becomes 0.
        if (normalized >= 0 && normalized <= 360)
        {
            angle = normalized;
            return true;
        }

        var wrapped = normalized % 360;
        if (wrapped < 0)
            wrapped += 360;
        angle = wrapped;
        return true;
    }

    /// <summary>
    /// JsonElement.TryGetProperty matches names case-sensitively, so the top-level properties are
    /// scanned with an ordinal ignore-case comparison instead.
    /// </summary>
    private static bool HasPropertyIgnoreCase(JsonElement root, string propertyName)
    {
        foreach (var prop in root.EnumerateObject())
        {
            if (string.Equals(prop.Name, propertyName, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }
}

/// <summary>
/// Property initializers are the values used when a key is missing from the JSON.
/// </summary>
public sealed class StageThemeDefinitionDto
{
    public string Version { get; set; } = "1.0";

    /// <summary>
    /// The string enum converter reads and writes ContentType by name. Normalize never changes this
    /// property.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter<StageThemeContentType>))]
    public StageThemeContentType ContentType { get; set; }
    public string ContentTransition { get; set; } = "crossfade";
    public int ContentAnimationDurationMs { get; set; } = 100;
    public int ContentAnimationIntensity { get; set; } = 100;
    public int MainStripAnimationDurationMs { get; set; } = 100;
    public int MainStripAnimationIntensity { get; set; } = 100;
    public int MainStripInStartDelayMs { get; set; } = 0;
    public int MainStripLoopStartDelayMs { get; set; } = 0;
    public int ReferenceStripAnimationDurationMs { get; set; } = 100;
    public int ReferenceStripAnimationIntensity { get; set; } = 100;
    public int ReferenceStripInStartDelayMs { get; set; } = 0;
    public int ReferenceStripLoopStartDelayMs { get; set; } = 0;
    /// <summary>
    /// These flags and ShowVerseNumber pass through Normalize unchanged.
    /// </summary>
    public bool ReferenceEnabled { get; set; } = true;
    public bool ShowVerseNumber { get; set; } = true;
    public string LyricsReferenceFormat { get; set; } = "section";

    /// <summary>
    /// The sections start non-null, but an explicit JSON null replaces them with null until
    /// Normalize runs.
    /// </summary>
    public StageTextStyleDto MainText { get; set; } = new();
    public StageTextStyleDto ReferenceText { get; set; } = new();
    public StageBackgroundStyleDto Background { get; set; } = new();
    public StageLayoutStyleDto Layout { get; set; } = new();
}

/// <summary>
/// The same shape serves main and reference text, and NormalizeTextStyle applies the same limits to
/// both.
/// </summary>
public sealed class StageTextStyleDto
{
    public string ColorHex { get; set; } = "#FFFFFF";
    public bool ShadowEnabled { get; set; }
    public string ShadowColorHex { get; set; } = "#80000000";
    public double ShadowBlur { get; set; } = 4.0;
    public double ShadowDepth { get; set; } = 0.0;
    public double ShadowDirection { get; set; } = 315.0;
    public int FontSize { get; set; } = 84;
    public int FontWeight { get; set; } = 400;
    public string FontFamily { get; set; } = "inherit";
    public string FontStyle { get; set; } = "normal";
    public string TextDecoration { get; set; } = "none";
    public string TextTransform { get; set; } = "none";
    public string Align { get; set; } = "center";
    public double Opacity { get; set; } = 1.0;
    public string StripStyle { get; set; } = "None";
    public string StripPrimaryHex { get; set; } = "#80000000";
    public string StripSecondaryHex { get; set; } = "#00000000";
    public string StripGradientType { get; set; } = "Linear";
    public string StripGradientDirection { get; set; } = "to right";
    public int StripRadius { get; set; } = 0;
    public bool StripRadiusUnlinked { get; set; } = false;
    public int StripRadiusTopLeft { get; set; } = 0;
    public int StripRadiusTopRight { get; set; } = 0;
    public int StripRadiusBottomRight { get; set; } = 0;
    public int StripRadiusBottomLeft { get; set; } = 0;
    public int StripBorderWidth { get; set; } = 0;
    public string StripBorderHex { get; set; } = "#00000000";
    public bool StripFullWidth { get; set; } = false;
    public string StripInAnimation { get; set; } = "none";
    public string StripLoopAnimation { get; set; } = "none";
    public double LineSpacing { get; set; } = 1.2;
    public int PaddingTop { get; set; } = 12;
    public int PaddingRight { get; set; } = 24;
    public int PaddingBottom { get; set; } = 12;
    public int PaddingLeft { get; set; } = 24;
    public int MarginTop { get; set; } = 0;
    public int MarginRight { get; set; } = 0;
    public int MarginBottom { get; set; } = 0;
    public int MarginLeft { get; set; } = 0;
}

/// <summary>
/// Mode has no converter attribute, so under default serializer options it is read and written as a
/// number.
/// </summary>
public sealed class StageBackgroundStyleDto
{
    public StageBackgroundMode Mode { get; set; } = StageBackgroundMode.None;
    public string PrimaryHex { get; set; } = "#0D283B";
    public string SecondaryHex { get; set; } = "#1A3A5C";
    public string GradientType { get; set; } = "Linear";
    public string GradientDirection { get; set; } = "to bottom";
    public string? ImageUrl { get; set; }
    public double ImageBlur { get; set; } = 0;
    public string? VideoUrl { get; set; }
    public string? MediaUrl { get; set; }
    public bool OverlayEnabled { get; set; }
    public string OverlayColorHex { get; set; } = "#000000";
}

public sealed class StageLayoutStyleDto
{
    public string LayoutMode { get; set; } = "full-stage";
    public string ReferencePosition { get; set; } = "below";
    public string AnchorX { get; set; } = "center";
    public string AnchorY { get; set; } = "center";
    public int Padding { get; set; } = 80;
    public int PaddingTop { get; set; } = 80;
    public int PaddingBottom { get; set; } = 80;
    public int PaddingLeft { get; set; } = 80;
    public int PaddingRight { get; set; } = 80;
    public int ContentStripPaddingHorizontal { get; set; } = 24;
    public int ContentStripPaddingVertical { get; set; } = 16;
    public int ReferenceStripPaddingHorizontal { get; set; } = 24;
    public int ReferenceStripPaddingVertical { get; set; } = 12;
}
