/*
 * Shows a theme background mode as display text, with "None" replaced by a friendlier label.
 * Binding back does nothing.
 */
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;

namespace TelriRix.Desktop.Converters;

public sealed class ThemeBackgroundModeLabelConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var normalized = value?.ToString()?.Trim();
        // Matching ignores case and surrounding whitespace. Other values come back trimmed, and
        // null becomes empty.
        return string.Equals(normalized, "None", StringComparison.OrdinalIgnoreCase)
            ? "Use stage background"
            : normalized ?? string.Empty;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => BindingOperations.DoNothing;
}
