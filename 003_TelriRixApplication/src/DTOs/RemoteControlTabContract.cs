/*
 * Defines the four remote controller tab keys and turns any caller-supplied tab list into a list
 * of known lowercase keys.
 */
namespace TelriRix.Application.DTOs;

/// <summary>
/// Shared remote controller tab keys and normalization.
/// </summary>
public static class RemoteControlTabContract
{
    public const string Bible = "bible";
    public const string Suggestions = "suggestions";
    public const string Quotes = "quotes";
    public const string Lyrics = "lyrics";

    public static readonly IReadOnlyList<string> DefaultVisibleTabs = [Bible, Suggestions, Quotes, Lyrics];

    /// <summary>Keep only known tab keys; fall back to all tabs when the list ends up empty.</summary>
    public static List<string> NormalizeVisibleTabs(IEnumerable<string>? tabs)
    {
        if (tabs is null)
            return DefaultVisibleTabs.ToList();

        var output = new List<string>();
        foreach (var tab in tabs)
        {
            var normalized = NormalizeTab(tab);
            // Duplicates are checked after normalizing, so "Bible" and " bible" keep only the
            // first entry, in input order.
            if (normalized is not null && !output.Contains(normalized, StringComparer.OrdinalIgnoreCase))
                output.Add(normalized);
        }

        // An input made only of unknown, blank or null entries yields all four tabs, the same
        // result as a null list.
        return output.Count > 0 ? output : DefaultVisibleTabs.ToList();
    }

    public static bool IsSupportedTab(string? tab) =>
        NormalizeTab(tab) is not null;

    /// <summary>
    /// Trims and lowercases before matching, so " Lyrics " maps to "lyrics" and unknown keys give
    /// null.
    /// </summary>
    private static string? NormalizeTab(string? tab) =>
        (tab ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            Bible => Bible,
            Suggestions => Suggestions,
            Quotes => Quotes,
            Lyrics => Lyrics,
            _ => null
        };
}
