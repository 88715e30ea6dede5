using Microsoft.EntityFrameworkCore;
using TelriRix.Application.DTOs;
using TelriRix.Application.Interfaces;
using TelriRix.Domain.Entities;
using TelriRix.Infrastructure.Data;

namespace TelriRix.CloudStandIn;

/// <summary>sessions (SessionService: list, get, upsert, delete, export, summary, load-to-stage).</summary>
public static class SessionRoutes
{
    /// <summary>The summary route is on <paramref name="planned"/>, which refuses an account that the plan denies.</summary>
    public static void Map(RouteGroupBuilder authorized, RouteGroupBuilder planned)
    {
        authorized.MapGet("sessions", async (int? page, int? pageSize, HttpContext http, ISessionService sessions)
            => Results.Ok(await sessions.GetUserSessionsAsync(http.Caller().UserId, page ?? 1, pageSize ?? 20)));

        authorized.MapGet("sessions/{id:guid}", async (Guid id, HttpContext http, ISessionService sessions)
            => await sessions.GetSessionAsync(id, http.Caller().UserId) is { } session ? Results.Ok(session) : Results.NotFound());

        authorized.MapPost("sessions/upsert", async (DesktopSessionUpsertRequestDto dto, HttpContext http,
            ISessionService sessions, TelriRixDbContext db) =>
        {
            var userId = http.Caller().UserId;
            Guid id;
            if (dto.SessionId is not { } requestedId)
            {
                id = await sessions.CreateSessionAsync(userId, dto.SttProvider ?? string.Empty, dto.Title ?? "Untitled Session");
            }
            else
            {
                id = requestedId;
                var owner = await db.Sessions.Where(s => s.Id == id).Select(s => s.UserId).FirstOrDefaultAsync();
                if (owner is null)
                {
                    // A session the desktop started on its own (offline) keeps its id and start time.
                    db.Sessions.Add(new Session
                    {
                        Id = id,
                        UserId = userId,
                        SttProvider = dto.SttProvider,
                        Title = dto.Title,
                        StartedAt = AsUtc(dto.StartedAtUtc) ?? DateTime.UtcNow
                    });
                    await db.SaveChangesAsync();
                }
                else if (owner != userId)
                {
                    return Results.NotFound();
                }
                else if (dto.Title is not null)
                {
                    await sessions.UpdateTitleAsync(id, userId, dto.Title);
                }
            }

            await sessions.SaveSnapshotAsync(id, userId, dto.Segments ?? [], dto.Verses ?? [], dto.Quotes ?? [],
                dto.PendingItems ?? [], dto.PinnedApprovedKeys ?? [], dto.DraftQuoteCount);
            if (dto.EndSessionAfterSave)
                await sessions.EndSessionAsync(id, userId);

            return Results.Ok(await sessions.GetSessionAsync(id, userId));
        });

        authorized.MapDelete("sessions/{id:guid}", async (Guid id, HttpContext http, ISessionService sessions) =>
        {
            await sessions.DeleteSessionAsync(id, http.Caller().UserId);
            return Results.NoContent();
        });

        // The export is the session as text, answered as a JSON string.
        authorized.MapGet("sessions/{id:guid}/export", async (Guid id, HttpContext http, ISessionService sessions)
            => await sessions.ExportAsTextAsync(id, http.Caller().UserId) is { Length: > 0 } text ? Results.Json(text) : Results.NotFound());

        // A stored summary is answered as it is; a new one is made by the summary generator of the
        // AI routes, counted against the plan's SermonSummaries and recorded as SermonSummary usage.
        planned.MapPost("sessions/{id:guid}/summary", async (Guid id, bool? regenerate, HttpContext http, ISessionService sessions,
            IEntitlementService entitlements, TelriRixDbContext db, IUsageService usage) =>
        {
            var userId = http.Caller().UserId;
            var generates = regenerate == true || (await sessions.GetSessionAsync(id, userId))?.SermonSummary is null;
            if (generates && await AiRoutes.SummariesUsedUpAsync(userId, entitlements, db))
                return AiRoutes.SummariesUsedUp();
            try
            {
                if (await sessions.GenerateSermonSummaryAsync(id, userId, regenerate ?? false) is not { } session)
                    return Results.NotFound();
                if (generates)
                    await usage.TrackUsageAsync(userId, UsageType.SermonSummary, 1, "provider=openrouter");
                return Results.Ok(session);
            }
            catch (InvalidOperationException ex)
            {
                return Results.UnprocessableEntity(DesktopOperationResponseDto.Fail("summary_unavailable", ex.Message));
            }
        });

        // The desktop's stage is its own (in-process); the cloud only confirms the session is there.
        authorized.MapPost("sessions/{id:guid}/load-to-stage", async (Guid id, HttpContext http, ISessionService sessions)
            => await sessions.GetSessionAsync(id, http.Caller().UserId) is null ? Results.NotFound() : Results.NoContent());
    }

    /// <summary>The time as UTC; a time of unspecified kind is taken to be UTC already.</summary>
    internal static DateTime? AsUtc(DateTime? value) => value?.Kind switch
    {
        DateTimeKind.Utc => value,
        DateTimeKind.Local => value.Value.ToUniversalTime(),
        null => null,
        _ => DateTime.SpecifyKind(value.Value, DateTimeKind.Utc)
    };
}
