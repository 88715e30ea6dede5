namespace TelriRix.Application.DTOs;

/// <summary>A Bible version offered to the user: a local one from the Bible file or one from the cloud.</summary>
public class BibleVersionDto
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Abbreviation { get; set; } = string.Empty;
    public string Language { get; set; } = string.Empty;
    public string? License { get; set; }
    public bool IsLocal { get; set; }
}
