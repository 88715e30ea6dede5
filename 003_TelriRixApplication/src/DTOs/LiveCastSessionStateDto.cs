/*
 * A snapshot of a live-cast view: open tab, Bible book, chapter, verse and active song, all
 * nullable, plus draft quotes that start as an empty list.
 */
using TelriRix.Domain.Entities;

namespace TelriRix.Application.DTOs;

public class LiveCastSessionStateDto
{
    public string? ActiveTab { get; set; }
    public string? CurrentChapterBookId { get; set; }
    public int? CurrentChapter { get; set; }
    public int? SelectedVerse { get; set; }
    public List<Quote> DraftQuotes { get; set; } = new();
    public SongDto? ActiveSong { get; set; }
}
