/*
 * A pending item whose Type string is required; the verse, quote, live-cast state and sermon
 * summary slots are all nullable.
 */
using TelriRix.Domain.Entities;

namespace TelriRix.Application.DTOs;

public class PendingItemDto
{
    public required string Type { get; set; }
    public BibleVerse? Verse { get; set; }
    public Quote? Quote { get; set; }
    public bool IsPinned { get; set; }
    public LiveCastSessionStateDto? LiveCastState { get; set; }
    public SermonSummaryDto? SermonSummary { get; set; }
}
