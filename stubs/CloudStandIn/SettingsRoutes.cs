using TelriRix.Application.DTOs;
using TelriRix.Application.Interfaces;

namespace TelriRix.CloudStandIn;

/// <summary>settings GET/POST (UserSettingsService).</summary>
public static class SettingsRoutes
{
    public static void Map(RouteGroupBuilder authorized)
    {
        // An account that never saved settings answers 404, so the desktop keeps its local ones.
        authorized.MapGet("settings", async (HttpContext http, IUserSettingsService settings)
            => await settings.GetSettingsAsync(http.Caller().UserId) is { } dto ? Results.Ok(dto) : Results.NotFound());

        authorized.MapPost("settings", async (UserSettingsDto dto, HttpContext http, IUserSettingsService settings) =>
        {
            await settings.SaveSettingsAsync(http.Caller().UserId, dto);
            return Results.NoContent();
        });
    }
}
