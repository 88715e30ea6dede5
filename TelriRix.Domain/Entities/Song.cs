namespace TelriRix.Domain.Entities;

/// <summary>A song in a user's library; its sections are stored as JSON.</summary>
public class Song
{
    public Guid Id { get; set; }
    public string UserId { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string? Artist { get; set; }
    public string SectionsJson { get; set; } = "[]";
    public Guid? LyricsThemeId { get; set; }
    public string? LyricsDisplayMode { get; set; }
    public bool? WrapLongLyricsLines { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
