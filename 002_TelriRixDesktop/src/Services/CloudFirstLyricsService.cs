/*
 * Answers lyrics search and formatting requests from the cloud API when the auth guard allows it,
 * and otherwise from the offline lyrics service. A null cloud result also falls through to
 * offline. The guard flag is read on every call, so a change in account state applies to the next
 * request. Each non-null result is recorded as one usage unit tagged with the provider that
 * produced it.
 */
using Microsoft.Extensions.Logging;
using TelriRix.Application.DTOs;
using TelriRix.Application.Interfaces;
using TelriRix.Domain.Entities;

namespace TelriRix.Desktop.Services;

/// <summary>
/// Cloud-first lyrics service that wraps the offline lyrics service
/// and the cloud API client. Checks cloud availability at call time
/// to support runtime account switching.
/// </summary>
public sealed class CloudFirstLyricsService : ILyricsService
{
    private readonly ICloudApiClient _cloudApi;
    private readonly IAuthGuardService _authGuard;
    private readonly OfflineLyricsService _offline;
    private readonly IUsageService _usageService;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<CloudFirstLyricsService> _logger;

    public CloudFirstLyricsService(
        ICloudApiClient cloudApi,
        IAuthGuardService authGuard,
        OfflineLyricsService offline,
        IUsageService usageService,
        ICurrentUserService currentUserService,
        ILogger<CloudFirstLyricsService> logger)
    {
        _cloudApi = cloudApi;
        _authGuard = authGuard;
        _offline = offline;
        _usageService = usageService;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    public async Task<LyricsSearchResultDto?> SearchAsync(string query, CancellationToken ct = default)
    {
        // Blank or whitespace-only queries return null before any provider runs, so no usage is
        // tracked for them.
        if (string.IsNullOrWhiteSpace(query)) return null;

        if (_authGuard.IsCloudAllowed)
        {
            var cloud = await _cloudApi.SearchLyricsAsync(query, ct);
            if (cloud != null)
            {
                _logger.LogInformation("[Lyrics] provider=cloud");
                // Tracking happens only after a non-null result, so a failed cloud lookup that
                // falls back to offline is counted once, as offline.
                await TrackUsageSafeAsync(UsageType.LyricsProviderCall, 1, "provider=cloud");
                return cloud;
            }
        }

        // Reached both when cloud is disallowed and when the cloud search returned null, and the
        // same message is logged in either case.
        _logger.LogInformation("[Lyrics] using offline fallback");
        var offline = await _offline.SearchAsync(query, ct);
        if (offline != null)
        {
            await TrackUsageSafeAsync(UsageType.LyricsProviderCall, 1, "provider=offline");
        }

        // A null offline result is returned as is, with no usage recorded.
        return offline;
    }

    public async Task<LyricsSearchResultDto?> FormatAsync(
        string rawLyrics, string? title = null, string? artist = null,
        CancellationToken ct = default)
    {
        // As in search, a null cloud result falls through to the offline formatter.
        if (_authGuard.IsCloudAllowed)
        {
            // Unlike search, formatting has no blank-input guard, so empty raw lyrics still reach
            // the cloud or offline formatter.
            var cloud = await _cloudApi.FormatLyricsAsync(rawLyrics, title, artist, ct);
            if (cloud != null)
            {
                await TrackUsageSafeAsync(UsageType.LyricsFormatting, 1, "provider=cloud");
                return cloud;
            }
        }

        var offline = await _offline.FormatAsync(rawLyrics, title, artist, ct);
        if (offline != null)
        {
            await TrackUsageSafeAsync(UsageType.LyricsFormatting, 1, "provider=offline");
        }

        return offline;
    }

    /// <summary>
    /// Resolves the user at tracking time and skips tracking when the id is null, empty or
    /// whitespace. Any exception from the lookup or the tracking call is logged at debug level and
    /// swallowed, so a lyrics result already obtained is still returned.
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
            _logger.LogDebug(ex, "[Lyrics] Failed to track usage for {UsageType}", type);
        }
    }
}
