using Microsoft.EntityFrameworkCore;
using TelriRix.Application.DTOs;
using TelriRix.Application.Interfaces;
using TelriRix.Domain.Entities;
using TelriRix.Infrastructure.Data;
using TelriRix.Infrastructure.Services;

namespace TelriRix.CloudStandIn;

/// <summary>
/// ai/quote-refine (OpenRouterQuoteRefinementService, whose LLM is OpenRouterStandIn); the desktop
/// records each refinement it gets as QuoteRefinement usage, which EntitlementService counts against
/// the plan's monthly QuoteRefinements. ai/summary (OpenRouterSermonSummaryService, the same LLM) is
/// refused once the plan's monthly SermonSummaries are used; the desktop records each summary it
/// gets as SermonSummary usage itself. ai/lyrics and ai/lyrics/format (OpenRouterLyricsService,
/// which finds songs through LyricsFetchService on the lyrics site stand-in and formats them with
/// the same LLM): a search is recorded as SongSearch usage (counted as SemanticSearches), a
/// format as GenerateLyrics (counted as LyricsOperations). The group they are mapped on refuses an
/// account that the plan denies (Program.cs).
/// </summary>
public static class AiRoutes
{
    public sealed record QuoteRefineRequest(string? Text);
    public sealed record LyricsSearchRequest(string? Query);
    public sealed record LyricsFormatRequest(string? RawLyrics, string? Title, string? Artist);
    public sealed record SummaryRequest(string? Text);

    public static void Map(RouteGroupBuilder authorized)
    {
        authorized.MapPost("ai/quote-refine", async (QuoteRefineRequest dto, HttpContext http,
            OpenRouterQuoteRefinementService refiner, IEntitlementService entitlements, TelriRixDbContext db) =>
        {
            if (string.IsNullOrWhiteSpace(dto.Text))
                return Results.BadRequest(DesktopOperationResponseDto.Fail("invalid_request", "text is required."));

            var userId = http.Caller().UserId;
            if (await MonthlyQuotaUsedUpAsync(userId, UsageType.QuoteRefinement, limits => limits.QuoteRefinements, entitlements, db))
                return Results.Json(DesktopOperationResponseDto.Fail("quota_exceeded", "Your plan's quote refinements for this month are used up."), statusCode: 403);

            var refined = await refiner.RefineAsync(dto.Text, http.RequestAborted);
            if (refined is not { Text: { Length: > 0 } text } result)
                return Results.Json(DesktopOperationResponseDto.Fail("refinement_unavailable", "The quote could not be refined."), statusCode: 503);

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

        authorized.MapPost("ai/lyrics", async (LyricsSearchRequest dto, HttpContext http,
            OpenRouterLyricsService lyrics, IEntitlementService entitlements, TelriRixDbContext db, IUsageService usage) =>
        {
            if (string.IsNullOrWhiteSpace(dto.Query))
                return Results.BadRequest(DesktopOperationResponseDto.Fail("invalid_request", "query is required."));

            var userId = http.Caller().UserId;
            if (await MonthlyQuotaUsedUpAsync(userId, UsageType.SongSearch, limits => limits.SemanticSearches, entitlements, db))
                return Results.Json(DesktopOperationResponseDto.Fail("quota_exceeded", "Your plan's song searches for this month are used up."), statusCode: 403);

            var found = await lyrics.SearchAsync(dto.Query, http.RequestAborted);
            if (found is null)
                return Results.NotFound(DesktopOperationResponseDto.Fail("not_found", "The song was not found."));

            await usage.TrackUsageAsync(userId, UsageType.SongSearch, 1, "provider=openrouter");
            return Results.Ok(found);
        });

        authorized.MapPost("ai/lyrics/format", async (LyricsFormatRequest dto, HttpContext http,
            OpenRouterLyricsService lyrics, IEntitlementService entitlements, TelriRixDbContext db, IUsageService usage) =>
        {
            if (string.IsNullOrWhiteSpace(dto.RawLyrics))
                return Results.BadRequest(DesktopOperationResponseDto.Fail("invalid_request", "rawLyrics is required."));

            var userId = http.Caller().UserId;
            if (await MonthlyQuotaUsedUpAsync(userId, UsageType.GenerateLyrics, limits => limits.LyricsOperations, entitlements, db))
                return Results.Json(DesktopOperationResponseDto.Fail("quota_exceeded", "Your plan's lyrics formatting for this month is used up."), statusCode: 403);

            var formatted = await lyrics.FormatAsync(dto.RawLyrics, dto.Title, dto.Artist, http.RequestAborted);
            if (formatted is null)
                return Results.Json(DesktopOperationResponseDto.Fail("formatting_unavailable", "The lyrics could not be formatted."), statusCode: 503);

            await usage.TrackUsageAsync(userId, UsageType.GenerateLyrics, 1, "provider=openrouter");
            return Results.Ok(formatted);
        });
    }

    /// <summary>Whether this month's usage of the type has reached the plan's limit for it.</summary>
    private static async Task<bool> MonthlyQuotaUsedUpAsync(string userId, UsageType type,
        Func<EntitlementQuotaDto, int> limit, IEntitlementService entitlements, TelriRixDbContext db)
    {
        var status = await entitlements.GetStatusAsync(userId);
        var now = DateTime.UtcNow;
        var monthStart = new DateTime(now.Year, now.Month, 1, 0, 0, 0, DateTimeKind.Utc);
        var used = await db.UsageRecords.Where(r => r.UserId == userId && r.Type == type && r.Timestamp >= monthStart)
            .SumAsync(r => r.Quantity);
        return used >= limit(entitlements.GetPlanLimits(status.PlanCode));
    }

    /// <summary>True when this month's SermonSummary usage has reached the plan's SermonSummaries.</summary>
    internal static Task<bool> SummariesUsedUpAsync(string userId, IEntitlementService entitlements, TelriRixDbContext db) =>
        MonthlyQuotaUsedUpAsync(userId, UsageType.SermonSummary, limits => limits.SermonSummaries, entitlements, db);

    internal static IResult SummariesUsedUp() =>
        Results.Json(DesktopOperationResponseDto.Fail("quota_exceeded", "Your plan's sermon summaries for this month are used up."), statusCode: 403);
}
