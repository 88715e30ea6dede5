/*
 * A lyrics search hit holding the artist, the title and the song sections; Title starts empty.
 */
using System.Collections.Generic;

namespace TelriRix.Application.DTOs;

public class LyricsSearchResultDto
{
    public string? Artist { get; set; }
    public string Title { get; set; } = "";
    public List<SongSectionDto> Sections { get; set; } = new();
}
