using Microsoft.EntityFrameworkCore;
using TelriRix.Application.DTOs;
using TelriRix.Application.Interfaces;
using TelriRix.Infrastructure.Data;

namespace TelriRix.CloudStandIn;

/// <summary>
/// devices (DesktopDevices: list, revoke, replace) and remote/trusted-devices
/// (TrustedRemoteDevices: list, revoke). A desktop signed in without a seat may list the devices
/// and replace one, whose seat the seat check (EnsureDeviceSeatAsync) then gives it, or revoke one,
/// whose seat it takes at its next me/ping.
/// </summary>
public static class DeviceRoutes
{
    public static void Map(RouteGroupBuilder authorized)
    {
        authorized.MapGet("devices", (HttpContext http, TelriRixDbContext db) =>
        {
            var caller = http.Caller();
            return ListAsync(db.DesktopDevices, caller.UserId, d => new DesktopDeviceDto
            {
                DeviceId = d.DeviceId,
                DisplayName = d.DisplayName,
                CreatedAtUtc = d.CreatedAtUtc,
                LastSeenAtUtc = d.LastSeenAtUtc,
                RevokedAtUtc = d.RevokedAtUtc,
                RevocationReason = d.RevocationReason,
                IsCurrentDevice = d.DeviceId == caller.DeviceId,
                Status = d.Status
            });
        }).WithMetadata(new SeatNotRequired());

        authorized.MapPost("devices/{deviceId}/revoke", async (string deviceId, DesktopRevokeDeviceRequestDto? dto,
            HttpContext http, TelriRixDbContext db) =>
        {
            if (!await DesktopTokenService.RevokeDeviceAsync(db, http.Caller().UserId, deviceId, Reason(dto?.Reason, "user_revoked"), default))
                return Results.NotFound(DesktopOperationResponseDto.Fail("device_not_found", "No active device with that id."));

            await db.SaveChangesAsync();
            return Results.Ok(DesktopOperationResponseDto.Ok("Device revoked."));
        }).WithMetadata(new SeatNotRequired());

        authorized.MapPost("devices/replace", async (DesktopReplaceDeviceRequestDto dto, HttpContext http,
            TelriRixDbContext db, IEntitlementService entitlements) =>
        {
            var caller = http.Caller();
            var newDeviceId = dto.NewDeviceId.Trim();
            if (newDeviceId.Length is 0 or > 128 || newDeviceId == dto.ReplacedDeviceId)
                return Results.BadRequest(DesktopOperationResponseDto.Fail("invalid_request", "Name the device to replace and a different new device."));

            if (!await DesktopTokenService.RevokeDeviceAsync(db, caller.UserId, dto.ReplacedDeviceId, "replaced", default))
                return Results.NotFound(DesktopOperationResponseDto.Fail("device_not_found", "No active device with that id."));
            await db.SaveChangesAsync();

            var seat = await entitlements.EnsureDeviceSeatAsync(caller.UserId, newDeviceId);
            if (!seat.IsAllowed)
            {
                var denial = DesktopOperationResponseDto.Fail(seat.FailureCode ?? "device_limit_exceeded", seat.Message ?? "Device limit reached.");
                denial.Entitlement = seat.Status;
                return Results.Json(denial, statusCode: 403);
            }

            await DesktopTokenService.ActivateDeviceAsync(db, caller.UserId, newDeviceId, dto.NewDeviceName, DateTime.UtcNow, default);
            await db.SaveChangesAsync();
            return Results.Ok(DesktopOperationResponseDto.Ok("Device replaced."));
        }).WithMetadata(new SeatNotRequired());

        authorized.MapGet("remote/trusted-devices", (HttpContext http, TelriRixDbContext db) =>
            ListAsync(db.TrustedRemoteDevices, http.Caller().UserId, d => new DesktopTrustedRemoteDeviceDto
            {
                Id = d.Id,
                DisplayName = d.DisplayName,
                Status = d.Status,
                CreatedAtUtc = d.CreatedAtUtc,
                LastSeenAtUtc = d.LastSeenAtUtc,
                RevokedAtUtc = d.RevokedAtUtc,
                RevocationReason = d.RevocationReason,
                UserAgent = d.UserAgent
            }));

        authorized.MapPost("remote/trusted-devices/{id:guid}/revoke", async (Guid id, DesktopRevokeDeviceRequestDto? dto,
            HttpContext http, TelriRixDbContext db) =>
        {
            var userId = http.Caller().UserId;
            var device = await db.TrustedRemoteDevices.FirstOrDefaultAsync(d => d.Id == id && d.UserId == userId && d.Status == "active");
            if (device is null)
                return Results.NotFound(DesktopOperationResponseDto.Fail("device_not_found", "No active trusted device with that id."));

            device.Status = "revoked";
            device.RevokedAtUtc = DateTime.UtcNow;
            device.RevocationReason = Reason(dto?.Reason, "user_revoked");
            await db.SaveChangesAsync();
            return Results.Ok(DesktopOperationResponseDto.Ok("Trusted device revoked."));
        });
    }

    /// <summary>The caller's devices of one kind, the active first, then the most recently seen.</summary>
    private static async Task<IResult> ListAsync<TDevice, TDto>(IQueryable<TDevice> devices, string userId, Func<TDevice, TDto> toDto)
        where TDevice : class, IAccountDevice
    {
        var list = await devices.AsNoTracking()
            .Where(d => d.UserId == userId)
            .OrderBy(d => d.Status == "active" ? 0 : 1)
            .ThenByDescending(d => d.LastSeenAtUtc)
            .ToListAsync();
        return Results.Ok(list.Select(toDto).ToList());
    }

    private static string Reason(string? reason, string fallback)
        => string.IsNullOrWhiteSpace(reason) ? fallback : reason.Trim()[..Math.Min(reason.Trim().Length, 128)];
}
