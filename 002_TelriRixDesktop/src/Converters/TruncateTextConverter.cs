/*
 * Shortens text to a character limit given by the parameter (default 24, minimum 4), trims it, and
 * marks any cut with "...". Binding back returns the value as it is.
 */
using System.Globalization;
using Avalonia.Data.Converters;

namespace TelriRix.Desktop.Converters;

public sealed class TruncateTextConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Non-strings and blank strings pass through unchanged, without trimming.
        if (value is not string text || string.IsNullOrWhiteSpace(text))
            return value;

        var maxChars = 24;
        // The parameter can be an invariant-culture integer string or an int. Anything else keeps
        // 24.
        if (parameter is string raw && int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedLimit))
            maxChars = parsedLimit;
        else if (parameter is int intLimit)
            maxChars = intLimit;

        // Example: a limit of "2" becomes 4. "Hello wonderful" then turns into "Hel...".
        maxChars = Math.Max(4, maxChars);
        var normalized = text.Trim();
        // One character is removed before the three dots, so a cut result is maxChars + 2 long.
        // Example: limit 10 on "Hello wonderful world" gives "Hello won...".
        return normalized.Length <= maxChars
            ? normalized
            : normalized[..(maxChars - 1)] + "...";
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value;
}
