namespace TelriRix.Domain.Entities;

/// <summary>One partial or final line of the live transcript, with the verse matched to it.</summary>
public record TranscriptSegment
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Text { get; init; } = string.Empty;
    public bool IsFinal { get; init; }
    public double? Confidence { get; init; }
    public DateTime Timestamp { get; init; } = DateTime.UtcNow;
    public BibleVerse? MatchedVerse { get; init; }
    public double MatchScore { get; init; }
    public IReadOnlyList<TranscriptVerseMatch>? MatchHistory { get; init; }
    public bool IsMatchExpanded { get; init; }
}

/// <summary>A verse that auto-search attached to a transcript line.</summary>
public record TranscriptVerseMatch
{
    public BibleVerse Verse { get; init; } = new();
    public string DisplayReference { get; init; } = string.Empty;
    public double Score { get; init; }
    public bool IsExpanded { get; init; }
}
