/*
 * Maps three routes on the authorized group. The ping reports the caller's entitlement, and for a
 * caller without a seat it requests one and activates the device when allowed. The entitlements
 * route returns a plain status. The bootstrap returns profile, announcement, entitlement,
 * settings, themes and sessions.
 */
using Microsoft.AspNetCore.Identity;
using TelriRix.Application.DTOs;
using TelriRix.Application.Interfaces;
using TelriRix.Infrastructure.Data;
using TelriRix.Infrastructure.Services;

namespace TelriRix.CloudStandIn;

/// <summary>
/// me/ping, me/bootstrap (with MaintenanceModeService's active announcement, the settings row
/// ActiveBroadcastAnnouncement) and entitlements (EntitlementService).
/// </summary>
public static class AccountRoutes
{
    public static void Map(RouteGroupBuilder authorized)
    {
        authorized.MapGet("me/ping", async (HttpContext http, IEntitlementService entitlements, TelriRixDbContext db) =>
        {
            var caller = http.Caller();
            EntitlementStatusDto entitlement;
            if (caller.HasSeat)
                entitlement = await entitlements.GetStatusAsync(caller.UserId);
            else
            {
                // A desktop signed in without a seat gets the seat check's answer, and the seat
                // once the account has one free.
                var seat = await entitlements.EnsureDeviceSeatAsync(caller.UserId, caller.DeviceId);
                entitlement = seat.Status;
                if (seat.IsAllowed)
                {
                    await DesktopTokenService.ActivateDeviceAsync(db, caller.UserId, caller.DeviceId, null, DateTime.UtcNow, default);
                    await db.SaveChangesAsync();
                }
            }

            return Results.Ok(new DesktopPingResponseDto
            {
                UserId = caller.UserId,
                Email = caller.Email,
                Entitlement = entitlement
            });
        }).WithMetadata(new SeatNotRequired());

        authorized.MapGet("entitlements", async (HttpContext http, IEntitlementService entitlements)
            => Results.Ok(await entitlements.GetStatusAsync(http.Caller().UserId)));

        authorized.MapGet("me/bootstrap", async (HttpContext http, UserManager<ApplicationUser> users,
            IEntitlementService entitlements, MaintenanceModeService maintenance, IUserSettingsService settings,
            IStageThemeService themes, ISessionService sessions) =>
        {
            var caller = http.Caller();
            var user = await users.FindByIdAsync(caller.UserId);
            return Results.Ok(new DesktopBootstrapResponseDto
            {
                UserId = caller.UserId,
                Email = caller.Email,
                FirstName = user?.FirstName,
                IsAdmin = false,
                ServerTimeUtc = DateTime.UtcNow,
                CanUseOpenRouter = true,
                CanUseAssemblyAi = true,
                ActiveAnnouncement = maintenance.ActiveAnnouncement,
                Entitlement = await entitlements.GetStatusAsync(caller.UserId),
                Settings = await settings.GetSettingsAsync(caller.UserId) ?? new UserSettingsDto(),
                Themes = await themes.GetPresetsAsync(caller.UserId),
                Sessions = await sessions.GetUserSessionsAsync(caller.UserId, 1, 20)
            });
        });
    }
}
