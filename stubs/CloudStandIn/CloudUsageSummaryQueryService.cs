using Microsoft.EntityFrameworkCore;
using TelriRix.Application.DTOs;
using TelriRix.Application.Interfaces;
using TelriRix.Infrastructure.Data;
using TelriRix.Infrastructure.Services;

namespace TelriRix.CloudStandIn;

/// <summary>
/// The usage dashboard built as DesktopUsageSummaryQueryService builds it, from the cloud's
/// database: whole UTC days, every usage type present, metrics from UsageMetricContract.
/// </summary>
public sealed class CloudUsageSummaryQueryService(IDbContextFactory<TelriRixDbContext> dbFactory) : IUsageSummaryQueryService
{
    public async Task<UsageDashboardDto> GetDashboardAsync(string userId, UsageRange range, CancellationToken ct = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        return await DesktopUsageSummaryQueryService.BuildDashboardAsync(db.UsageRecords, db.Songs, db.StageThemePresets,
            userId, range, "cloud", ct);
    }
}
