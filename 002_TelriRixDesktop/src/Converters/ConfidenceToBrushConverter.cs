/*
 * Picks one of nine shared brushes from a confidence score and a brush role. The score is sorted
 * into high, medium or low bands. The converter parameter chooses background, border or
 * foreground. Binding back is refused with an exception.
 */
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace TelriRix.Desktop.Converters;

public class ConfidenceToBrushConverter : IValueConverter
{
    /// <summary>
    /// The brushes are static, so every instance and binding shares the same brush objects instead
    /// of allocating new ones per conversion.
    /// </summary>
    private static readonly IBrush HighBackground = new SolidColorBrush(Color.Parse("#1f16a34a"));
    private static readonly IBrush HighBorder = new SolidColorBrush(Color.Parse("#22c55e"));
    private static readonly IBrush HighForeground = new SolidColorBrush(Color.Parse("#86efac"));
    
    private static readonly IBrush MediumBackground = new SolidColorBrush(Color.Parse("#1f7c5a12"));
    private static readonly IBrush MediumBorder = new SolidColorBrush(Color.Parse("#d4a853"));
    private static readonly IBrush MediumForeground = new SolidColorBrush(Color.Parse("#f4d78a"));
    
    private static readonly IBrush LowBackground = new SolidColorBrush(Color.Parse("#1f7f1d1d"));
    private static readonly IBrush LowBorder = new SolidColorBrush(Color.Parse("#ef4444"));
    private static readonly IBrush LowForeground = new SolidColorBrush(Color.Parse("#fda4a4"));

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Decimal is cast to double. Null or any other type counts as 0, which lands in the low
        // band.
        var confidence = value switch
        {
            float f => f,
            double d => d,
            decimal dec => (double)dec,
            _ => 0d
        };
        
        // A missing or non-string parameter means "background". Lower-casing makes "Border" and
        // "border" match.
        var mode = (parameter as string ?? "background").ToLowerInvariant();

        // Example: 0.8 is high, 0.65 is medium, and 0.49 is low.
        var level = confidence >= 0.8 ? "high" : confidence >= 0.5 ? "medium" : "low";

        // An unrecognised role, such as "fill", returns the medium background whatever the
        // confidence.
        return (level, mode) switch
        {
            ("high", "background") => HighBackground,
            ("high", "border") => HighBorder,
            ("high", "foreground") => HighForeground,
            ("medium", "background") => MediumBackground,
            ("medium", "border") => MediumBorder,
            ("medium", "foreground") => MediumForeground,
            ("low", "background") => LowBackground,
            ("low", "border") => LowBorder,
            ("low", "foreground") => LowForeground,
            _ => MediumBackground
        };
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
