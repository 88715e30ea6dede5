/*
 * Takes up to 1000 usage events a request. An id already stored for the caller is a duplicate, and
 * so is a repeat within the same request. An id owned by another user, an empty id, an undefined
 * type, a negative or non-finite quantity, or a time more than five minutes ahead is rejected. The
 * rest are saved in one SaveChanges.
 */
using Microsoft.EntityFrameworkCore;
using TelriRix.Application.DTOs;
using TelriRix.Application.Interfaces;
using TelriRix.Domain.Entities;
using TelriRix.Infrastructure.Data;

namespace TelriRix.CloudStandIn;

/// <summary>
/// usage/events and usage/summary. Events are written as UsageRecords rows the way UsageService
/// writes them, but with the event's id as the row id and the event's own time:
/// UsageService.TrackUsageAsync takes neither, and the id is what makes a resent event a duplicate.
/// </summary>
public static class UsageRoutes
{
    private const int MaxEventsPerRequest = 1000;

    public static void Map(RouteGroupBuilder authorized)
    {
        authorized.MapPost("usage/events", async (DesktopUsageIngestRequestDto dto, HttpContext http, TelriRixDbContext db) =>
        {
            var events = dto.Events ?? [];
            if (events.Count > MaxEventsPerRequest)
                return Results.BadRequest(DesktopOperationResponseDto.Fail("too_many_events", $"At most {MaxEventsPerRequest} events per request."));

            var userId = http.Caller().UserId;
            var ids = events.Select(e => e.EventId).Distinct().ToList();
            var stored = await db.UsageRecords.AsNoTracking()
                .Where(r => ids.Contains(r.Id))
                .Select(r => new { r.Id, r.UserId })
                .ToDictionaryAsync(r => r.Id, r => r.UserId);

            var response = new DesktopUsageIngestResponseDto();
            var now = DateTime.UtcNow;
            foreach (var e in events)
            {
                var timestamp = SessionRoutes.AsUtc(e.TimestampUtc)!.Value;
                if (stored.TryGetValue(e.EventId, out var owner) && owner == userId)
                {
                    response.DuplicateCount++;
                    continue;
                }

                if (owner is not null || e.EventId == Guid.Empty || !Enum.IsDefined(e.Type)
                    || !double.IsFinite(e.Quantity) || e.Quantity < 0 || timestamp > now.AddMinutes(5))
                {
                    response.RejectedCount++;
                    response.RejectedEventIds.Add(e.EventId);
                    continue;
                }

                db.UsageRecords.Add(new UsageRecord
                {
                    Id = e.EventId,
                    UserId = userId,
                    Type = e.Type,
                    Quantity = e.Quantity,
                    Timestamp = timestamp,
                    Metadata = e.Metadata
                });
                stored[e.EventId] = userId;
                response.AcceptedCount++;
            }

            await db.SaveChangesAsync();
            return Results.Ok(response);
        });

        authorized.MapGet("usage/summary", async (string? range, HttpContext http, IUsageSummaryQueryService summaries) =>
        {
            var usageRange = range?.ToLowerInvariant() switch
            {
                "today" => UsageRange.Today,
                "last7days" => UsageRange.Last7Days,
                "alltime" => UsageRange.AllTime,
                _ => UsageRange.Last30Days
            };
            return Results.Ok(await summaries.GetDashboardAsync(http.Caller().UserId, usageRange));
        });
    }
}
