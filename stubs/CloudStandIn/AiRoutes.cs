using Microsoft.EntityFrameworkCore;
using TelriRix.Application.DTOs;
using TelriRix.Application.Interfaces;
using TelriRix.Domain.Entities;
using TelriRix.Infrastructure.Data;
using TelriRix.Infrastructure.Services;

namespace TelriRix.CloudStandIn;

/// <summary>
/// ai/quote-refine (OpenRouterQuoteRefinementService, whose LLM is OpenRouterStandIn). Each
/// refinement is recorded as QuoteRefine usage, which EntitlementService counts against the
/// plan's monthly QuoteRefinements. ai/summary (OpenRouterSermonSummaryService, the same LLM) is
/// refused once the plan's monthly SermonSummaries are used; the desktop records each summary it
/// gets as SermonSummary usage itself.
/// </summary>
public static class AiRoutes
{
    public sealed record QuoteRefineRequest(string? Text);
    public sealed record SummaryRequest(string? Text);

    public static void Map(RouteGroupBuilder authorized)
    {
        authorized.MapPost("ai/quote-refine", async (QuoteRefineRequest dto, HttpContext http,
            OpenRouterQuoteRefinementService refiner, IEntitlementService entitlements, TelriRixDbContext db, IUsageService usage) =>
        {
            if (string.IsNullOrWhiteSpace(dto.Text))
                return Results.BadRequest(DesktopOperationResponseDto.Fail("invalid_request", "text is required."));

            var userId = http.Caller().UserId;
            var status = await entitlements.GetStatusAsync(userId);
            var now = DateTime.UtcNow;
            var monthStart = new DateTime(now.Year, now.Month, 1, 0, 0, 0, DateTimeKind.Utc);
            var used = await db.UsageRecords.Where(r => r.UserId == userId && r.Type == UsageType.QuoteRefine && r.Timestamp >= monthStart)
                .SumAsync(r => r.Quantity);
            if (used >= entitlements.GetPlanLimits(status.PlanCode).QuoteRefinements)
                return Results.Json(DesktopOperationResponseDto.Fail("quota_exceeded", "Your plan's quote refinements for this month are used up."), statusCode: 403);

            var refined = await refiner.RefineAsync(dto.Text, http.RequestAborted);
            if (refined is not { Text: { Length: > 0 } text } result)
                return Results.Json(DesktopOperationResponseDto.Fail("refinement_unavailable", "The quote could not be refined."), statusCode: 503);

            await usage.TrackUsageAsync(userId, UsageType.QuoteRefine, 1, "provider=openrouter");
            return Results.Ok(new { title = result.Title, text });
        });

        authorized.MapPost("ai/summary", async (SummaryRequest dto, HttpContext http,
            ISermonSummaryService summaries, IEntitlementService entitlements, TelriRixDbContext db) =>
        {
            if (string.IsNullOrWhiteSpace(dto.Text))
                return Results.BadRequest(DesktopOperationResponseDto.Fail("invalid_request", "text is required."));
            if (await SummariesUsedUpAsync(http.Caller().UserId, entitlements, db))
                return SummariesUsedUp();

            var summary = await summaries.GenerateAsync(dto.Text, http.RequestAborted);
            return summary is { Text: { Length: > 0 } text } result
                ? Results.Ok(new { summary = text, model = result.Model })
                : Results.Json(DesktopOperationResponseDto.Fail("summary_unavailable", "The summary could not be generated."), statusCode: 503);
        });
    }

    /// <summary>True when this month's SermonSummary usage has reached the plan's SermonSummaries.</summary>
    internal static async Task<bool> SummariesUsedUpAsync(string userId, IEntitlementService entitlements, TelriRixDbContext db)
    {
        var status = await entitlements.GetStatusAsync(userId);
        var now = DateTime.UtcNow;
        var monthStart = new DateTime(now.Year, now.Month, 1, 0, 0, 0, DateTimeKind.Utc);
        var used = await db.UsageRecords.Where(r => r.UserId == userId && r.Type == UsageType.SermonSummary && r.Timestamp >= monthStart)
            .SumAsync(r => r.Quantity);
        return used >= entitlements.GetPlanLimits(status.PlanCode).SermonSummaries;
    }

    internal static IResult SummariesUsedUp() =>
        Results.Json(DesktopOperationResponseDto.Fail("quota_exceeded", "Your plan's sermon summaries for this month are used up."), statusCode: 403);
}
