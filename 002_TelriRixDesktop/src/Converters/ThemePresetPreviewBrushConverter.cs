/*
 * Builds preview brushes for a theme preset. The parameter "main" or "reference" selects a text
 * colour, and anything else selects the background. Settings are parsed and normalised first.
 * Wherever a preset, its settings or a colour is missing or invalid, a fixed default brush is used
 * instead.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;
using TelriRix.Application.DTOs;

namespace TelriRix.Desktop.Converters;

public class ThemePresetPreviewBrushConverter : IValueConverter
{
    /// <summary>
    /// These defaults are returned whenever no usable preset or colour exists. Solid colour
    /// fallbacks are built as new brushes from the same colour.
    /// </summary>
    private static readonly SolidColorBrush DefaultBackground = new(Color.Parse("#1a2233"));
    private static readonly SolidColorBrush DefaultMainText = new(Color.Parse("#FFFFFF"));
    private static readonly SolidColorBrush DefaultReferenceText = new(Color.Parse("#FFD700"));

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // A null parameter means "bg". Any value other than "main" or "reference" also selects the
        // background.
        var mode = (parameter as string ?? "bg").Trim().ToLowerInvariant();
        // Wrong value type: the default for the requested role is returned.
        if (value is not StageThemePresetDto preset)
            return mode == "reference" ? DefaultReferenceText : mode == "main" ? DefaultMainText : DefaultBackground;

        if (!StageThemeContract.TryParseAndNormalize(
            preset.SettingsJson,
            out var theme,
            out _,
            out _))
        {
            // Unparseable settings fall back the same way, so a broken preset still renders with
            // defaults.
            return mode == "reference" ? DefaultReferenceText : mode == "main" ? DefaultMainText : DefaultBackground;
        }

        var brush = mode switch
        {
            "main" => ParseSolidBrush(theme.MainText.ColorHex, DefaultMainText),
            "reference" => ParseSolidBrush(theme.ReferenceText.ColorHex, DefaultReferenceText),
            _ => BuildBackgroundBrush(theme)
        };

        return brush;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => AvaloniaProperty.UnsetValue;

    /// <summary>
    /// Only Gradient mode yields a linear gradient. Every other mode, including image or video,
    /// previews as a solid brush of the primary colour.
    /// </summary>
    private static IBrush BuildBackgroundBrush(StageThemeDefinitionDto theme)
    {
        if (theme.Background.Mode == StageBackgroundMode.Gradient)
        {
            // A bad primary falls back to the default background colour. A bad secondary falls
            // back to the primary, giving a flat single-colour gradient.
            var start = ParseColor(theme.Background.PrimaryHex, DefaultBackground.Color);
            var end = ParseColor(theme.Background.SecondaryHex, start);
            var (startPoint, endPoint) = MapDirection(theme.Background.GradientDirection);

            var brush = new LinearGradientBrush
            {
                StartPoint = startPoint,
                EndPoint = endPoint
            };

            // There are two stops at offsets 0 and 1, so the colour blends evenly across the whole
            // brush.
            brush.GradientStops.Add(new GradientStop(start, 0));
            brush.GradientStops.Add(new GradientStop(end, 1));
            return brush;
        }

        return ParseSolidBrush(theme.Background.PrimaryHex, DefaultBackground);
    }

    /// <summary>
    /// Maps a direction phrase to start and end points in relative units. Null, or any phrase not
    /// listed, means top to bottom. Example: "to right" runs from (0, 0.5) to (1, 0.5).
    /// </summary>
    private static (RelativePoint, RelativePoint) MapDirection(string? direction)
    {
        var normalized = direction?.Trim().ToLowerInvariant() ?? "to bottom";
        return normalized switch
        {
            "to top" => (new RelativePoint(0.5, 1, RelativeUnit.Relative), new RelativePoint(0.5, 0, RelativeUnit.Relative)),
            "to right" => (new RelativePoint(0, 0.5, RelativeUnit.Relative), new RelativePoint(1, 0.5, RelativeUnit.Relative)),
            "to left" => (new RelativePoint(1, 0.5, RelativeUnit.Relative), new RelativePoint(0, 0.5, RelativeUnit.Relative)),
            "to bottom right" => (new RelativePoint(0, 0, RelativeUnit.Relative), new RelativePoint(1, 1, RelativeUnit.Relative)),
            "to bottom left" => (new RelativePoint(1, 0, RelativeUnit.Relative), new RelativePoint(0, 1, RelativeUnit.Relative)),
            _ => (new RelativePoint(0.5, 0, RelativeUnit.Relative), new RelativePoint(0.5, 1, RelativeUnit.Relative))
        };
    }

    /// <summary>
    /// A new brush is made even on fallback, so the shared default brush instance is never returned
    /// from here.
    /// </summary>
    private static SolidColorBrush ParseSolidBrush(string? hex, SolidColorBrush fallback)
        => new(ParseColor(hex, fallback.Color));

    /// <summary>
    /// Null, blank or unparseable text all yield the given fallback colour rather than an
    /// exception.
    /// </summary>
    private static Color ParseColor(string? hex, Color fallback)
    {
        if (string.IsNullOrWhiteSpace(hex))
            return fallback;

        try
        {
            return Color.Parse(hex);
        }
        catch
        {
            return fallback;
        }
    }
}
