using Microsoft.Extensions.Logging;
using TelriRix.Application.DTOs;
using TelriRix.Application.Interfaces;
using TelriRix.Infrastructure.Services;

namespace TelriRix.Desktop.Services;

/// <summary>
/// Cloud is the canonical usage authority. The desktop shell only falls back
/// to the local usage summary when the cloud summary is unavailable.
/// </summary>
public sealed class CloudCanonicalUsageSummaryQueryService : IUsageSummaryQueryService
{
    private readonly ICloudApiClient _cloud;
    private readonly IAuthGuardService _authGuard;
    private readonly ICloudUsageSyncService? _usageSync;
    private readonly DesktopUsageSummaryQueryService _local;
    private readonly ILogger<CloudCanonicalUsageSummaryQueryService> _logger;

    public CloudCanonicalUsageSummaryQueryService(
        ICloudApiClient cloud,
        IAuthGuardService authGuard,
        ICloudUsageSyncService? usageSync,
        DesktopUsageSummaryQueryService local,
        ILogger<CloudCanonicalUsageSummaryQueryService> logger)
    {
        _cloud = cloud;
        _authGuard = authGuard;
        _usageSync = usageSync;
        _local = local;
        _logger = logger;
    }

    public async Task<UsageDashboardDto> GetDashboardAsync(
        string userId,
        UsageRange range,
        CancellationToken ct = default)
    {
        // Canonical-first: sync pending usage, then ask the cloud for the summary.
        // If the cloud has no summary, fall back to the local summary.
        if (_cloud is not null && _authGuard?.IsCloudAllowed != false)
        {
            // Sync runs before the summary request so that usage recorded locally but not yet
            // uploaded is counted in the cloud figures.
            if (_usageSync is not null)
            {
                // A failed sync is logged at debug level and the cloud summary is still requested;
                // the summary may then lag behind local usage.
                try
                {
                    await _usageSync.SyncPendingUsageAsync(userId, ct);
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "usage_event={UsageEvent} reason={Reason}", "usage_outbox_sync_result", "sync_before_summary_failed");
                }
            }

            // Any exception from the cloud call is not caught here and reaches the caller; only a
            // null result leads to the local fallback.
            var cloudDto = await _cloud.GetUsageSummaryAsync(range, ct);
            if (cloudDto is not null) return cloudDto;
        }

        // This log is written both when the cloud is not allowed and when it returned no summary.
        _logger.LogInformation(
            "usage_event={UsageEvent} reason={Reason} window={Window}",
            "usage_desktop_web_mismatch_detected",
            "cloud_summary_unavailable_fallback_local",
            range);
        return await _local.GetDashboardAsync(userId, range, ct);
    }
}
