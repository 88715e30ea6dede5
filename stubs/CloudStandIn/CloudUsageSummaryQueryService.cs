using Microsoft.EntityFrameworkCore;
using TelriRix.Application.DTOs;
using TelriRix.Application.Interfaces;
using TelriRix.Domain.Entities;
using TelriRix.Infrastructure.Data;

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

        var query = db.UsageRecords.AsNoTracking().Where(u => u.UserId == userId);
        var today = DateTime.UtcNow.Date;
        var (startUtc, endUtc) = range switch
        {
            UsageRange.Today => (today, today.AddDays(1)),
            UsageRange.Last7Days => (today.AddDays(-6), today.AddDays(1)),
            UsageRange.Last30Days => (today.AddDays(-29), today.AddDays(1)),
            _ => ((DateTime?)null, (DateTime?)null)
        };
        if (startUtc.HasValue)
            query = query.Where(u => u.Timestamp >= startUtc.Value);
        if (endUtc.HasValue)
            query = query.Where(u => u.Timestamp < endUtc.Value);

        var records = await query.Select(u => new { u.Type, u.Quantity, u.Timestamp }).ToListAsync(ct);
        var totals = Enum.GetValues<UsageType>().ToDictionary(
            type => type,
            type => records.Where(r => r.Type == type).Sum(r => r.Quantity));

        var totalSongs = await db.Songs.AsNoTracking().CountAsync(s => s.UserId == userId, ct);
        var customThemes = await db.StageThemePresets.AsNoTracking().CountAsync(t => !t.IsBuiltIn && t.UserId == userId, ct);
        var metrics = UsageMetricContract.BuildMetrics(totals, totalSongs, customThemes);

        var daily = records
            .GroupBy(r => r.Timestamp.Date)
            .OrderBy(g => g.Key)
            .Select(g =>
            {
                var byMetric = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
                foreach (var r in g)
                {
                    if (UsageMetricContract.TryMapUsageTypeToMetricKey(r.Type, out var key))
                        byMetric[key] = byMetric.GetValueOrDefault(key) + r.Quantity;
                }

                return new UsageDailyPointDto
                {
                    Date = g.Key.ToString("yyyy-MM-dd"),
                    TotalUnits = g.Sum(r => r.Quantity),
                    ByMetric = byMetric
                };
            })
            .ToList();

        return new UsageDashboardDto
        {
            ContractVersion = "usage-metrics-v1",
            Source = "cloud",
            Range = range,
            WindowStartUtc = startUtc,
            WindowEndUtc = endUtc,
            GeneratedAtUtc = DateTime.UtcNow,
            Metrics = metrics,
            Daily = daily,
            TotalsByType = totals,
            TotalUnits = metrics.Sum(m => m.Value)
        };
    }
}
