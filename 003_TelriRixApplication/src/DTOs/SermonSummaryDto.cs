/*
 * A sermon summary with its source sizes and model; GeneratedAtUtc defaults to the time of
 * construction.
 */
namespace TelriRix.Application.DTOs;

public class SermonSummaryDto
{
    public string Text { get; set; } = string.Empty;
    public DateTime GeneratedAtUtc { get; set; } = DateTime.UtcNow;
    public int SourceSegmentCount { get; set; }
    public int SourceCharacterCount { get; set; }
    public string? Model { get; set; }
}
