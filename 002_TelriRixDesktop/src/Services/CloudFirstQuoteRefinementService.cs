/*
 * Refines a transcript into a title and text pair by trying three providers in turn: the cloud API
 * when the auth guard allows it, then the local refinement service, then the offline heuristic
 * one. A provider is passed over when its tuple has no value, and the first tuple with a value is
 * returned. The guard is read on each call, and each successful refinement counts as one usage
 * unit tagged with its provider.
 */
using Microsoft.Extensions.Logging;
using TelriRix.Application.Interfaces;
using TelriRix.Domain.Entities;

namespace TelriRix.Desktop.Services;

/// <summary>
/// Cloud-first quote refinement that wraps local, offline, and cloud services.
/// Checks cloud availability at call time to support runtime account switching.
///
/// Fallback chain: Cloud → Local → Offline (heuristic).
/// </summary>
public sealed class CloudFirstQuoteRefinementService : IQuoteRefinementService
{
    private readonly ICloudApiClient _cloudApi;
    private readonly IAuthGuardService _authGuard;
    private readonly LocalQuoteRefinementService _local;
    private readonly OfflineQuoteRefinementService _offline;
    private readonly IUsageService _usageService;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<CloudFirstQuoteRefinementService> _logger;

    public CloudFirstQuoteRefinementService(
        ICloudApiClient cloudApi,
        IAuthGuardService authGuard,
        LocalQuoteRefinementService local,
        OfflineQuoteRefinementService offline,
        IUsageService usageService,
        ICurrentUserService currentUserService,
        ILogger<CloudFirstQuoteRefinementService> logger)
    {
        _cloudApi = cloudApi;
        _authGuard = authGuard;
        _local = local;
        _offline = offline;
        _usageService = usageService;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    public async Task<(string Title, string Text)?> RefineAsync(
        string transcriptText, CancellationToken ct = default)
    {
        // Whitespace-only transcripts return null before any provider is asked.
        if (string.IsNullOrWhiteSpace(transcriptText)) return null;

        // ── Cloud attempt ──
        if (_authGuard.IsCloudAllowed)
        {
            var cloud = await _cloudApi.RefineQuoteAsync(transcriptText, ct);
            // A tuple with no value is the fallback signal, and the log line after this block is
            // written only when cloud was allowed but gave nothing.
            if (cloud.HasValue)
            {
                _logger.LogInformation("[QuoteRefinement] provider=cloud");
                await TrackUsageSafeAsync(UsageType.QuoteRefinement, 1, "provider=cloud");
                return cloud;
            }
            _logger.LogInformation("[QuoteRefinement] cloud unavailable, falling back to local");
        }

        // ── Local fallback ──
        var localResult = await _local.RefineAsync(transcriptText, ct);
        // This step runs both when cloud is disallowed and when it returned nothing, so with cloud
        // off, local is the first provider tried.
        if (localResult.HasValue)
        {
            _logger.LogInformation("[QuoteRefinement] provider=local");
            await TrackUsageSafeAsync(UsageType.QuoteRefinement, 1, "provider=local");
            return localResult;
        }

        // ── Offline / heuristic fallback ──
        _logger.LogInformation("[QuoteRefinement] local unavailable, using offline fallback");
        // As the last resort, its result is returned even without a value, in which case the
        // caller gets null and no usage is recorded.
        var offlineResult = await _offline.RefineAsync(transcriptText, ct);
        if (offlineResult.HasValue)
        {
            await TrackUsageSafeAsync(UsageType.QuoteRefinement, 1, "provider=offline");
        }

        return offlineResult;
    }

    /// <summary>
    /// Skips tracking when no user id is available, and only logs failures at debug level, so
    /// bookkeeping never replaces a refinement result with an exception.
    /// </summary>
    private async Task TrackUsageSafeAsync(UsageType type, double quantity, string metadata)
    {
        try
        {
            var userId = await _currentUserService.GetUserIdAsync();
            if (string.IsNullOrWhiteSpace(userId))
            {
                return;
            }

            await _usageService.TrackUsageAsync(userId, type, quantity, metadata);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "[QuoteRefinement] Failed to track usage for {UsageType}", type);
        }
    }
}
