/*
 * Produces a summary text and an optional model name for a transcript. It asks the cloud API first
 * when the auth guard allows it, and falls back to the offline heuristic summarizer when cloud is
 * disallowed or returns no value. Each produced summary counts as one usage unit tagged with its
 * provider, recorded through a helper whose failures are only logged.
 */
using Microsoft.Extensions.Logging;
using TelriRix.Application.Interfaces;
using TelriRix.Domain.Entities;

namespace TelriRix.Desktop.Services;

/// <summary>
/// Cloud-first sermon summary that wraps offline and cloud services.
/// Checks cloud availability at call time to support runtime account switching.
///
/// Fallback chain: Cloud → Offline (heuristic).
/// </summary>
public sealed class CloudFirstSermonSummaryService : ISermonSummaryService
{
    private readonly ICloudApiClient _cloudApi;
    private readonly IAuthGuardService _authGuard;
    private readonly OfflineSermonSummaryService _offline;
    private readonly IUsageService _usageService;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<CloudFirstSermonSummaryService> _logger;

    public CloudFirstSermonSummaryService(
        ICloudApiClient cloudApi,
        IAuthGuardService authGuard,
        OfflineSermonSummaryService offline,
        IUsageService usageService,
        ICurrentUserService currentUserService,
        ILogger<CloudFirstSermonSummaryService> logger)
    {
        _cloudApi = cloudApi;
        _authGuard = authGuard;
        _offline = offline;
        _usageService = usageService;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    public async Task<(string Text, string? Model)?> GenerateAsync(
        string transcriptText, CancellationToken ct = default)
    {
        // Whitespace-only input returns null before the cloud or offline summarizer runs.
        if (string.IsNullOrWhiteSpace(transcriptText)) return null;

        // ── Cloud attempt ──
        if (_authGuard.IsCloudAllowed)
        {
            var cloud = await _cloudApi.SummarizeAsync(transcriptText, ct);
            // Only a tuple with a value ends the chain here; one without a value falls through to
            // the offline summarizer.
            if (cloud.HasValue)
            {
                _logger.LogInformation("[SermonSummary] provider=cloud");
                await TrackUsageSafeAsync(UsageType.SermonSummary, 1, "provider=cloud");
                return cloud;
            }
        }

        // ── Offline / heuristic fallback ──
        _logger.LogInformation("[SermonSummary] using offline fallback");
        // Reached when cloud is disallowed or returned nothing, and the result is returned whether
        // or not it has a value.
        var offline = await _offline.GenerateAsync(transcriptText, ct);
        if (offline.HasValue)
        {
            await TrackUsageSafeAsync(UsageType.SermonSummary, 1, "provider=offline");
        }

        return offline;
    }

    /// <summary>
    /// Needs a non-blank current user id to record usage, and swallows lookup or tracking
    /// exceptions after a debug log.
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
            _logger.LogDebug(ex, "[SermonSummary] Failed to track usage for {UsageType}", type);
        }
    }
}
