/*
 * Unformatted lyrics with a title and artist; Title and RawLyrics start empty.
 */
namespace TelriRix.Application.DTOs;

public class RawLyricsDto
{
    public string? Artist { get; set; }
    public string Title { get; set; } = "";
    public string RawLyrics { get; set; } = "";
}
