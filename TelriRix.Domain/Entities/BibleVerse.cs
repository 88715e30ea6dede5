namespace TelriRix.Domain.Entities;

/// <summary>One Bible verse as looked up, detected or staged; stored as JSON inside sessions.</summary>
public class BibleVerse
{
    public string Reference { get; set; } = string.Empty;
    public string Text { get; set; } = string.Empty;
    public double Confidence { get; set; }
    public DateTime Timestamp { get; set; }
    public bool IsInferred { get; set; }
    public string? BookId { get; set; }
    public int Chapter { get; set; }
    public int Verse { get; set; }
    public string? VersionId { get; set; }
    public string? VersionLabel { get; set; }
}
