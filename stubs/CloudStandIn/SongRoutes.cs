using TelriRix.Application.DTOs;
using TelriRix.Application.Interfaces;

namespace TelriRix.CloudStandIn;

/// <summary>songs (SongLibraryService).</summary>
public static class SongRoutes
{
    public static void Map(RouteGroupBuilder authorized)
    {
        authorized.MapGet("songs", async (HttpContext http, ISongLibraryService songs)
            => Results.Ok(await songs.GetLibraryAsync(http.Caller().UserId)));

        authorized.MapGet("songs/{id:guid}", async (Guid id, HttpContext http, ISongLibraryService songs)
            => await songs.GetByIdAsync(http.Caller().UserId, id) is { } song ? Results.Ok(song) : Results.NotFound());

        authorized.MapPost("songs", async (SongDto dto, HttpContext http, ISongLibraryService songs)
            => Results.Ok(await songs.SaveAsync(http.Caller().UserId, dto)));

        // An unknown id answers 404, on which the desktop retries as a create.
        authorized.MapPut("songs/{id:guid}", async (Guid id, SongDto dto, HttpContext http, ISongLibraryService songs) =>
        {
            var userId = http.Caller().UserId;
            if (await songs.GetByIdAsync(userId, id) is null)
                return Results.NotFound();

            await songs.UpdateAsync(userId, id, dto);
            return Results.Ok(await songs.GetByIdAsync(userId, id));
        });

        authorized.MapDelete("songs/{id:guid}", async (Guid id, HttpContext http, ISongLibraryService songs) =>
        {
            await songs.DeleteAsync(http.Caller().UserId, id);
            return Results.NoContent();
        });
    }
}
