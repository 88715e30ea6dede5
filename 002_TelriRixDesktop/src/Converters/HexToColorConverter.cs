/*
 * Converts a colour text such as "#RRGGBB" to an Avalonia Color, and converts a Color back to
 * six-digit hex text.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace TelriRix.Desktop.Converters;

public class HexToColorConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is string hexColor && !string.IsNullOrWhiteSpace(hexColor))
        {
            try
            {
                // Any text that Color.Parse rejects yields Transparent instead of an exception,
                // just like null or blank input.
                return Color.Parse(hexColor);
            }
            catch
            {
                return Colors.Transparent;
            }
        }
        return Colors.Transparent;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is Color color)
        {
            // Only R, G and B are written, so alpha is lost. Color.Parse of the result reads it
            // back with full alpha.
            return $"#{color.R:X2}{color.G:X2}{color.B:X2}";
        }
        return "#000000";
    }
}
