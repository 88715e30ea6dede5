/*
 * Holds list-level session counts, and Duration is recomputed on each read, measured against the
 * current UTC time while EndedAt is null.
 */
using TelriRix.Domain.Entities;

namespace TelriRix.Application.DTOs;

public class SessionSummaryDto
{
    public Guid Id { get; set; }
    public string? Title { get; set; }
    public DateTime StartedAt { get; set; }
    public DateTime? EndedAt { get; set; }
    public TimeSpan Duration => (EndedAt ?? DateTime.UtcNow) - StartedAt;
    public int SegmentCount { get; set; }
    public int VerseCount { get; set; }
    public int QuoteCount { get; set; }
}
