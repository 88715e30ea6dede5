/*
 * Pairs a song with a queue item id; Song starts as a new SongDto.
 */
namespace TelriRix.Application.DTOs;

public class PreparedLyricsItemDto
{
    public Guid QueueItemId { get; set; }
    public SongDto Song { get; set; } = new();
}
