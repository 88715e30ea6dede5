/*
 * Holds the app's shared colour brushes as static fields. Each brush is built once from a hex
 * string when the class is first used, so a malformed hex string would make Color.Parse throw
 * during type initialization.
 */
using Avalonia.Media;

namespace TelriRix.Desktop.Theme;

/// <summary>
/// Calm slate / blue-charcoal palette.
/// </summary>
public static class UiPalette
{
    private static SolidColorBrush Brush(string hex) =>
        new(Avalonia.Media.Color.Parse(hex));

    public static readonly SolidColorBrush AppChromeBg = Brush("#0E1014");
    public static readonly SolidColorBrush TextPrimary = Brush("#E4E6EB");
    public static readonly SolidColorBrush TextMuted = Brush("#9CA3AF");
    public static readonly SolidColorBrush AccentGold = Brush("#D4A853");
    public static readonly SolidColorBrush AppBg = Brush("#0A0C10");
    public static readonly SolidColorBrush DangerBg = Brush("#3A1A1A");
    public static readonly SolidColorBrush DangerText = Brush("#EF4444");
    public static readonly SolidColorBrush SurfaceCard = Brush("#1E2433");
}
