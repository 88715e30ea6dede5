/*
 * Reports whether the bound value's text equals the parameter's text, ignoring case. Writes the
 * parameter back when the target turns true.
 */
using System;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;

namespace TelriRix.Desktop.Converters;

public sealed class StringEqualsConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Null maps to empty on both sides, so a null value matches a null or empty parameter.
        var left = value?.ToString() ?? string.Empty;
        var right = parameter?.ToString() ?? string.Empty;
        return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // A false target leaves the source untouched. Any other value writes the parameter text.
        if (value is false)
            return BindingOperations.DoNothing;

        return parameter?.ToString();
    }
}
