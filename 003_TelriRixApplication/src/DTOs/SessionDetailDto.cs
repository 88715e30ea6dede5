using TelriRix.Domain.Entities;

namespace TelriRix.Application.DTOs;

public class SessionDetailDto
{
    public Guid Id { get; set; }
    public string? Title { get; set; }
    public DateTime StartedAt { get; set; }
    public DateTime? EndedAt { get; set; }
    /// <summary>
    /// Open sessions measure up to the current UTC time, so the value changes on every read and is
    /// only correct if StartedAt is UTC.
    /// </summary>
    public TimeSpan Duration => (EndedAt ?? DateTime.UtcNow) - StartedAt;
    public SermonSummaryDto? SermonSummary { get; set; }
    /// <summary>
    /// These lists carry domain entities directly rather than DTO copies.
    /// </summary>
    public List<TranscriptSegment> Segments { get; set; } = [];
    public List<BibleVerse> Verses { get; set; } = [];
    public List<Quote> Quotes { get; set; } = [];

    /// <summary>
    /// Last live suggestion list (verses/quotes/memory), including approved items.
    /// Restored in the app's live panel after reopening a session.
    /// </summary>
    public List<PendingItemDto> PendingItems { get; set; } = [];

    /// <summary>Pinned approved item keys (<c>verse:…</c> / <c>quote:…</c>).</summary>
    public List<string> PinnedApprovedKeys { get; set; } = [];
}
