/*
 * Turns per-type usage totals into the fixed set of dashboard cards. BuildMetrics adds each type's
 * total into the metric key that TryMapUsageTypeToMetricKey gives it, skipping types with no key.
 * It then emits seven cards in a fixed order. The song and theme cards take their values from the
 * counts passed in, not from the totals.
 */
using TelriRix.Domain.Entities;

namespace TelriRix.Application.DTOs;

/// <summary>The periods the usage dashboard can cover.</summary>
public enum UsageRange
{
    Today,
    Last7Days,
    Last30Days,
    AllTime
}

/// <summary>One card of the usage dashboard.</summary>
public sealed class UsageMetricDto
{
    public string Key { get; init; } = string.Empty;
    public string Label { get; init; } = string.Empty;
    public double Value { get; init; }
    public string Description { get; init; } = string.Empty;
}

/// <summary>
/// The usage-metrics-v1 contract: which usage types count toward which dashboard metric, and the
/// metrics built from the totals per type and the library counts.
/// </summary>
public static class UsageMetricContract
{
    public const string Transcription = "transcription_seconds";
    public const string ScriptureLookups = "scripture_lookups";
    public const string Quotes = "quote_refinements";
    public const string Summaries = "sermon_summaries";
    public const string Lyrics = "lyrics_requests";
    public const string Songs = "library_songs";
    public const string Themes = "custom_themes";

    /// <summary>
    /// Several usage types share one key, so their totals add up: Search and DirectSearch both give
    /// scripture_lookups. Any type not named here falls to the empty key, and the method returns
    /// false.
    /// </summary>
    public static bool TryMapUsageTypeToMetricKey(UsageType type, out string key)
    {
        key = type switch
        {
            UsageType.SttSeconds => Transcription,
            UsageType.Search or UsageType.SemanticSearch or UsageType.DirectSearch or UsageType.ReferenceLookup => ScriptureLookups,
            UsageType.QuoteRefine or UsageType.QuoteRefinement => Quotes,
            UsageType.SermonSummary => Summaries,
            UsageType.SongSearch or UsageType.GenerateLyrics or UsageType.LyricsFormatting or UsageType.LyricsProviderCall => Lyrics,
            _ => string.Empty
        };
        return key.Length > 0;
    }

    public static IReadOnlyList<UsageMetricDto> BuildMetrics(IDictionary<UsageType, double> totals, int totalSongs, int customThemeCount)
    {
        var byKey = new Dictionary<string, double>();
        // For example, totals of SttSeconds 120, Search 3 and DirectSearch 2 give byKey entries of
        // transcription_seconds 120 and scripture_lookups 5. GetValueOrDefault starts each key at
        // 0.
        foreach (var (type, total) in totals)
        {
            if (TryMapUsageTypeToMetricKey(type, out var key))
                byKey[key] = byKey.GetValueOrDefault(key) + total;
        }

        // All seven cards are present even when totals is empty, and each missing key reads as 0.
        // No usage type maps to library_songs or custom_themes, so those two cards show only
        // totalSongs and customThemeCount.
        return
        [
            Metric(Transcription, "Transcription", byKey.GetValueOrDefault(Transcription), "Seconds of live speech transcribed"),
            Metric(ScriptureLookups, "Scripture lookups", byKey.GetValueOrDefault(ScriptureLookups), "References and searches run"),
            Metric(Quotes, "Quotes refined", byKey.GetValueOrDefault(Quotes), "Sermon lines turned into quotes"),
            Metric(Summaries, "Sermon summaries", byKey.GetValueOrDefault(Summaries), "Summaries generated"),
            Metric(Lyrics, "Lyrics requests", byKey.GetValueOrDefault(Lyrics), "Songs searched or formatted"),
            Metric(Songs, "Songs in library", totalSongs, "Songs saved to your library"),
            Metric(Themes, "Custom themes", customThemeCount, "Stage themes you created")
        ];
    }

    private static UsageMetricDto Metric(string key, string label, double value, string description) =>
        new() { Key = key, Label = label, Value = value, Description = description };
}
