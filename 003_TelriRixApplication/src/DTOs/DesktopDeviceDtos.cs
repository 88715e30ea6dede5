/*
 * Shapes for listing a user's desktop devices and for revoking or swapping one. A listed device
 * starts with status active and no revocation time or reason. The replace request names both the
 * old device and the new one.
 */
namespace TelriRix.Application.DTOs;

public sealed class DesktopDeviceDto
{
    public string DeviceId { get; set; } = string.Empty;
    public string? DisplayName { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime LastSeenAtUtc { get; set; }
    public DateTime? RevokedAtUtc { get; set; }
    public string? RevocationReason { get; set; }
    public bool IsCurrentDevice { get; set; }
    public string Status { get; set; } = "active";
}

public sealed class DesktopRevokeDeviceRequestDto
{
    public string? Reason { get; set; }
}

public sealed class DesktopReplaceDeviceRequestDto
{
    public string ReplacedDeviceId { get; set; } = string.Empty;
    public string NewDeviceId { get; set; } = string.Empty;
    public string? NewDeviceName { get; set; }
}
