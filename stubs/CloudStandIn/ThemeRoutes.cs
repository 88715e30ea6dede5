/*
 * Maps the theme routes onto the authorized group and passes each one to IStageThemeService with
 * the caller's user id. Saving a theme that is not yet stored, or duplicating one, first counts
 * the caller's non-built-in presets against the plan's CustomThemes limit and answers 403
 * quota_exceeded when that limit is reached. InvalidOperationExceptions from the service become
 * 400, 403 or 404 responses, depending on the route.
 */
using Microsoft.EntityFrameworkCore;
using TelriRix.Application.DTOs;
using TelriRix.Application.Interfaces;
using TelriRix.Infrastructure.Data;

namespace TelriRix.CloudStandIn;

/// <summary>themes (StageThemeService: list, get, save, delete, duplicate).</summary>
public static class ThemeRoutes
{
    public static void Map(RouteGroupBuilder authorized)
    {
        authorized.MapGet("themes", async (HttpContext http, IStageThemeService themes)
            => Results.Ok(await themes.GetPresetsAsync(http.Caller().UserId)));

        authorized.MapGet("themes/{id:guid}", async (Guid id, HttpContext http, IStageThemeService themes)
            => await themes.GetPresetAsync(id, http.Caller().UserId) is { } theme ? Results.Ok(theme) : Results.NotFound());

        authorized.MapPost("themes", async (StageThemePresetDto dto, HttpContext http, IStageThemeService themes,
            TelriRixDbContext db, IEntitlementService entitlements) =>
        {
            var userId = http.Caller().UserId;
            var isNew = dto.Id == Guid.Empty || !await db.StageThemePresets.AnyAsync(p => p.Id == dto.Id);
            if (isNew && await CustomThemeLimitReachedAsync(userId, db, entitlements))
                return LimitReached();

            try
            {
                return Results.Ok(await themes.SavePresetAsync(userId, dto));
            }
            catch (InvalidOperationException ex)
            {
                return Results.BadRequest(DesktopOperationResponseDto.Fail("theme_not_saved", ex.Message));
            }
        });

        authorized.MapDelete("themes/{id:guid}", async (Guid id, HttpContext http, IStageThemeService themes) =>
        {
            try
            {
                await themes.DeletePresetAsync(id, http.Caller().UserId);
                return Results.NoContent();
            }
            catch (InvalidOperationException ex)
            {
                return Results.Json(DesktopOperationResponseDto.Fail("theme_not_deleted", ex.Message), statusCode: 403);
            }
        });

        authorized.MapPost("themes/{id:guid}/duplicate", async (Guid id, string? newName, HttpContext http,
            IStageThemeService themes, TelriRixDbContext db, IEntitlementService entitlements) =>
        {
            var userId = http.Caller().UserId;
            if (string.IsNullOrWhiteSpace(newName))
                return Results.BadRequest(DesktopOperationResponseDto.Fail("invalid_request", "newName is required."));
            if (await CustomThemeLimitReachedAsync(userId, db, entitlements))
                return LimitReached();

            try
            {
                return Results.Ok(await themes.DuplicatePresetAsync(id, userId, newName.Trim()));
            }
            catch (InvalidOperationException ex)
            {
                return Results.NotFound(DesktopOperationResponseDto.Fail("theme_not_found", ex.Message));
            }
        });
    }

    /// <summary>
    /// A new custom theme may not go past the plan's CustomThemes limit; EntitlementService would
    /// otherwise block the whole account for being over quota.
    /// </summary>
    private static async Task<bool> CustomThemeLimitReachedAsync(string userId, TelriRixDbContext db, IEntitlementService entitlements)
    {
        var status = await entitlements.GetStatusAsync(userId);
        var count = await db.StageThemePresets.CountAsync(p => p.UserId == userId && !p.IsBuiltIn);
        return count >= entitlements.GetPlanLimits(status.PlanCode).CustomThemes;
    }

    private static IResult LimitReached() => Results.Json(
        DesktopOperationResponseDto.Fail("quota_exceeded", "Your plan's custom theme limit has been reached."), statusCode: 403);
}
