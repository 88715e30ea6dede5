/*
 * Stores one live session per row. The transcript, staged verses, staged quotes, pending items and
 * pinned keys are each held as JSON text. Plain counts of segments, verses and quotes are kept
 * beside the JSON.
 */
namespace TelriRix.Domain.Entities;

/// <summary>A live session: its transcript, staged verses, quotes and pending items as JSON.</summary>
public class Session
{
    public Guid Id { get; set; }
    public string UserId { get; set; } = string.Empty;
    public string? SttProvider { get; set; }
    public string? Title { get; set; }
    public DateTime StartedAt { get; set; }
    public DateTime? EndedAt { get; set; }
    /// <summary>
    /// The five JSON columns start as the text of an empty JSON array, not null.
    /// </summary>
    public string TranscriptJson { get; set; } = "[]";
    public string StagedVersesJson { get; set; } = "[]";
    public string StagedQuotesJson { get; set; } = "[]";
    public string PendingItemsJson { get; set; } = "[]";
    public string PinnedApprovedKeysJson { get; set; } = "[]";
    public int SegmentCount { get; set; }
    public int VerseCount { get; set; }
    public int QuoteCount { get; set; }
}
