namespace TelriRix.Application.Configuration;

/// <summary>Section "BibleDatabase": the SQLite Bible file, relative to the content root.</summary>
public class BibleDatabaseOptions
{
    public string DatabasePath { get; set; } = "Data/bible.db";
    public string? DefaultVersionId { get; set; }
}
