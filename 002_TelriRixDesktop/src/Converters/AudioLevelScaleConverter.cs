/*
 * Turns a numeric level on a 0–100 scale into a 0–1 fraction for one-way display bindings.
 */
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;

namespace TelriRix.Desktop.Converters;

public sealed class AudioLevelScaleConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var numeric = value switch
        {
            double d => d,
            float f => f,
            int i => i,
            _ => 0d
        };

        // Example: 75 gives 0.75, 150 clamps to 1, and a null, string or long value falls to 0.
        var normalized = numeric / 100d;
        return Math.Clamp(normalized, 0d, 1d);
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => BindingOperations.DoNothing;
}
