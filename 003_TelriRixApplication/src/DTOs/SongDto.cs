/*
 * Shapes a song as lyric sections, each a label with its lines, plus optional per-song lyric
 * display settings.
 */
using System.ComponentModel.DataAnnotations;

namespace TelriRix.Application.DTOs;

// ---------------------------------------------------------------------------
// Song DTOs
// ---------------------------------------------------------------------------

public record SongSectionDto
{
    public string Label { get; set; } = "";
    public List<string> Lines { get; set; } = [];
    /// <summary>
    /// Order is kept apart from the section's position in the Sections list.
    /// </summary>
    public int Order { get; set; }
}

public class SongDto
{
    public Guid Id { get; set; }
    public string Title { get; set; } = "";
    public string? Artist { get; set; }
    public List<SongSectionDto> Sections { get; set; } = [];
    public Guid? LyricsThemeId { get; set; }
    public string? LyricsDisplayMode { get; set; }
    /// <summary>
    /// Null leaves wrapping unset rather than fixing it to true or false.
    /// </summary>
    public bool? WrapLongLyricsLines { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
