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
/// plan's monthly QuoteRefinements.
/// </summary>
public static class AiRoutes
{
    public sealed record QuoteRefineRequest(string? Text);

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
    }
}
