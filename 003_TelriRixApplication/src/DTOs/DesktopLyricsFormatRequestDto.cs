/*
 * A request carrying raw lyrics to format, with an optional title and artist.
 */
namespace TelriRix.Application.DTOs;

public sealed class DesktopLyricsFormatRequestDto
{
    public string? Title { get; set; }
    public string? Artist { get; set; }
    public string RawLyrics { get; set; } = string.Empty;
}
