/*
 * Derives a media badge for a theme preset from the background mode in its parsed settings. The
 * parameter "visible" returns a bool for whether a badge exists. Any other parameter returns the
 * badge text.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Data;
using Avalonia.Data.Converters;
using TelriRix.Application.DTOs;

namespace TelriRix.Desktop.Converters;

public sealed class ThemePresetMediaBadgeConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var mode = (parameter as string ?? "label").Trim().ToLowerInvariant();

        // A non-preset value and settings that fail to parse give the same result: false in
        // visible mode, empty text otherwise.
        if (value is not StageThemePresetDto preset)
        {
            return mode == "visible" ? false : string.Empty;
        }

        if (!StageThemeContract.TryParseAndNormalize(preset.SettingsJson, out var theme, out _, out _))
        {
            return mode == "visible" ? false : string.Empty;
        }

        // Only these three modes carry a badge. Any other mode gives empty text, so visible mode
        // reports false.
        var label = theme.Background.Mode switch
        {
            StageBackgroundMode.StageBackground => "STAGE BG",
            StageBackgroundMode.Image => "IMAGE",
            StageBackgroundMode.Video => "VIDEO",
            _ => string.Empty
        };

        return mode == "visible"
            ? !string.IsNullOrEmpty(label)
            : label;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => BindingOperations.DoNothing;
}
