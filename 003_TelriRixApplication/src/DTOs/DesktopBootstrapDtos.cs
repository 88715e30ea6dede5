/*
 * Shapes for the desktop start-up payload and for saving a session's captured content. Lists and
 * Settings start as new empty objects, so callers can add to them without null checks.
 */
using TelriRix.Domain.Entities;

namespace TelriRix.Application.DTOs;

public sealed class DesktopBootstrapResponseDto
{
    /// <summary>
    /// This starts as the literal desktop-v1, while ServerTimeUtc reads as DateTime.MinValue until
    /// it is set.
    /// </summary>
    public string ApiVersion { get; set; } = "desktop-v1";
    public string UserId { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string? FirstName { get; set; }
    public bool IsAdmin { get; set; }
    public DateTime ServerTimeUtc { get; set; }
    public bool CanUseOpenRouter { get; set; }
    public bool CanUseAssemblyAi { get; set; }
    public DesktopAnnouncementDto? ActiveAnnouncement { get; set; }
    public EntitlementStatusDto? Entitlement { get; set; }
    public UserSettingsDto Settings { get; set; } = new();
    public List<StageThemePresetDto> Themes { get; set; } = new();
    public List<SessionSummaryDto> Sessions { get; set; } = new();
}

public sealed class DesktopSessionUpsertRequestDto
{
    /// <summary>
    /// SessionId, Title, SttProvider and StartedAtUtc are nullable, while the content lists start
    /// empty, so an unset list reads as empty, not null.
    /// </summary>
    public Guid? SessionId { get; set; }
    public string? Title { get; set; }
    public string? SttProvider { get; set; }
    public DateTime? StartedAtUtc { get; set; }
    public List<TranscriptSegment> Segments { get; set; } = new();
    public List<BibleVerse> Verses { get; set; } = new();
    public List<Quote> Quotes { get; set; } = new();
    public List<PendingItemDto> PendingItems { get; set; } = new();
    public List<string> PinnedApprovedKeys { get; set; } = new();
    public bool EndSessionAfterSave { get; set; }
    public int DraftQuoteCount { get; set; }
}
