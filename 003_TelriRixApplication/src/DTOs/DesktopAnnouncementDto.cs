namespace TelriRix.Application.DTOs;

/// <summary>A broadcast announcement shown to every desktop.</summary>
public class DesktopAnnouncementDto
{
    public Guid Id { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public DateTime CreatedAtUtc { get; set; }
}
