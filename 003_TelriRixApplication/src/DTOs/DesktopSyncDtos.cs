/*
 * Shapes for uploading batches of usage events and for reporting how a batch was handled, plus
 * simple operation results, remote-session email requests and trusted remote device records. Each
 * usage event carries its own Guid EventId, and the ingest reply lists rejected events by that id.
 * The reply counts accepted, duplicate and rejected events separately.
 */
using TelriRix.Domain.Entities;

namespace TelriRix.Application.DTOs;

public sealed class DesktopUsageEventDto
{
    public Guid EventId { get; set; }
    public UsageType Type { get; set; }
    public double Quantity { get; set; }
    public DateTime TimestampUtc { get; set; }
    public string? Metadata { get; set; }
}

public sealed class DesktopUsageIngestRequestDto
{
    public List<DesktopUsageEventDto> Events { get; set; } = new();
}

public sealed class DesktopUsageIngestResponseDto
{
    public int AcceptedCount { get; set; }
    public int DuplicateCount { get; set; }
    public int RejectedCount { get; set; }
    public List<Guid> RejectedEventIds { get; set; } = new();
}

public sealed class DesktopOperationResponseDto
{
    public bool Success { get; set; }
    public string? Code { get; set; }
    public string? Message { get; set; }
    public EntitlementStatusDto? Entitlement { get; set; }

    /// <summary>
    /// Ok and Fail set only Success, Code and Message. Ok leaves Code null, and neither factory
    /// fills Entitlement, which stays null unless the caller assigns it.
    /// </summary>
    public static DesktopOperationResponseDto Ok(string? message = null)
        => new() { Success = true, Message = message };

    public static DesktopOperationResponseDto Fail(string code, string message)
        => new() { Success = false, Code = code, Message = message };
}

public sealed class DesktopRemoteSessionEmailRequestDto
{
    public string SessionCode { get; set; } = string.Empty;
    public string RemoteUrl { get; set; } = string.Empty;
    public DateTime? ExpiresAtUtc { get; set; }
}

public sealed class DesktopTrustedRemoteDeviceDto
{
    public Guid Id { get; set; }
    /// <summary>
    /// A trusted remote device starts with the name Remote device and the status active.
    /// </summary>
    public string DisplayName { get; set; } = "Remote device";
    public string Status { get; set; } = "active";
    public DateTime CreatedAtUtc { get; set; }
    public DateTime LastSeenAtUtc { get; set; }
    public DateTime? RevokedAtUtc { get; set; }
    public string? RevocationReason { get; set; }
    public string? UserAgent { get; set; }
}
