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
        MapSpending<QuoteRefineRequest>(authorized, "ai/quote-refine", dto => dto.Text, "text", UsageType.QuoteRefinement,
            limits => limits.QuoteRefinements, "quote refinements for this month are used up", tracked: false,
            Results.Json(DesktopOperationResponseDto.Fail("refinement_unavailable", "The quote could not be refined."), statusCode: 503),
            async (dto, services, aborted) => await services.GetRequiredService<OpenRouterQuoteRefinementService>()
                .RefineAsync(dto.Text!, aborted) is { Text: { Length: > 0 } text } result ? new { title = result.Title, text } : null);

        MapSpending<SummaryRequest>(authorized, "ai/summary", dto => dto.Text, "text", UsageType.SermonSummary,
            limits => limits.SermonSummaries, SummariesUsedUpText, tracked: false,
            Results.Json(DesktopOperationResponseDto.Fail("summary_unavailable", "The summary could not be generated."), statusCode: 503),
            async (dto, services, aborted) => await services.GetRequiredService<ISermonSummaryService>()
                .GenerateAsync(dto.Text!, aborted) is { Text: { Length: > 0 } text } result ? new { summary = text, model = result.Model } : null);

        MapSpending<LyricsSearchRequest>(authorized, "ai/lyrics", dto => dto.Query, "query", UsageType.SongSearch,
            limits => limits.SemanticSearches, "song searches for this month are used up", tracked: true,
            Results.NotFound(DesktopOperationResponseDto.Fail("not_found", "The song was not found.")),
            async (dto, services, aborted) => await services.GetRequiredService<OpenRouterLyricsService>().SearchAsync(dto.Query!, aborted));

        MapSpending<LyricsFormatRequest>(authorized, "ai/lyrics/format", dto => dto.RawLyrics, "rawLyrics", UsageType.GenerateLyrics,
            limits => limits.LyricsOperations, "lyrics formatting for this month is used up", tracked: true,
            Results.Json(DesktopOperationResponseDto.Fail("formatting_unavailable", "The lyrics could not be formatted."), statusCode: 503),
            async (dto, services, aborted) => await services.GetRequiredService<OpenRouterLyricsService>()
                .FormatAsync(dto.RawLyrics!, dto.Title, dto.Artist, aborted));
    }

    /// <summary>
    /// One AI route: refused without its input (400) or once this month's usage of the type has
    /// reached the plan's limit for it (403); otherwise run's answer, or unavailable when it has
    /// none. A tracked route records one use of the type for each answer.
    /// </summary>
    private static void MapSpending<TRequest>(RouteGroupBuilder group, string route, Func<TRequest, string?> input,
        string inputName, UsageType type, Func<EntitlementQuotaDto, int> limit, string usedUpText, bool tracked,
        IResult unavailable, Func<TRequest, IServiceProvider, CancellationToken, Task<object?>> run)
    {
        group.MapPost(route, async (TRequest dto, HttpContext http, IEntitlementService entitlements, TelriRixDbContext db,
            IUsageService usage) =>
        {
            if (string.IsNullOrWhiteSpace(input(dto)))
                return Results.BadRequest(DesktopOperationResponseDto.Fail("invalid_request", $"{inputName} is required."));

            var userId = http.Caller().UserId;
            if (await MonthlyQuotaUsedUpAsync(userId, type, limit, entitlements, db))
                return UsedUp(usedUpText);

            if (await run(dto, http.RequestServices, http.RequestAborted) is not { } answer)
                return unavailable;

            if (tracked)
                await usage.TrackUsageAsync(userId, type, 1, "provider=openrouter");
            return Results.Ok(answer);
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

    private const string SummariesUsedUpText = "sermon summaries for this month are used up";

    internal static IResult SummariesUsedUp() => UsedUp(SummariesUsedUpText);

    private static IResult UsedUp(string usedUpText) =>
        Results.Json(DesktopOperationResponseDto.Fail("quota_exceeded", $"Your plan's {usedUpText}."), statusCode: 403);
}
