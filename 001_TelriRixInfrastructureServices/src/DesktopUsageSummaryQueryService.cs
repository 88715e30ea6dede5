/*
 * Builds a per-user usage dashboard from EF Core data. Usage records are filtered by user and by a
 * date window derived from the requested range, then loaded into memory, where quantities are
 * totalled by usage type. Those totals, the user's song count and the count of their non-built-in
 * stage themes go to UsageMetricContract to produce metrics. The instance method opens a new
 * context per call and passes its sets to the static builder; the builder can also take other
 * query sources under a different source label.
 */
using Microsoft.EntityFrameworkCore;
using TelriRix.Application.DTOs;
using TelriRix.Application.Interfaces;
using TelriRix.Domain.Entities;
using TelriRix.Infrastructure.Data;

namespace TelriRix.Infrastructure.Services;

public sealed class DesktopUsageSummaryQueryService : IUsageSummaryQueryService
{
    private readonly IDbContextFactory<DesktopDbContext> _dbFactory;

    public DesktopUsageSummaryQueryService(IDbContextFactory<DesktopDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    public async Task<UsageDashboardDto> GetDashboardAsync(string userId, UsageRange range, CancellationToken ct = default)
    {
        // The context is disposed when this method exits, after the awaited build has finished
        // with its sets.
        using var db = await _dbFactory.CreateDbContextAsync(ct);
        return await BuildDashboardAsync(db.UsageRecords, db.Songs, db.StageThemePresets, userId, range, "local_provisional", ct);
    }

    /// <summary>
    /// The dashboard from a database's usage records, songs and stage themes; Source names where
    /// they come from.
    /// </summary>
    public static async Task<UsageDashboardDto> BuildDashboardAsync(IQueryable<UsageRecord> usageRecords,
        IQueryable<Song> songs, IQueryable<StageThemePreset> stageThemePresets, string userId, UsageRange range,
        string source, CancellationToken ct = default)
    {
        var query = usageRecords
            .AsNoTracking()
            .Where(u => u.UserId == userId);

        // A null bound means that side is not filtered, so AllTime reads every record for the
        // user.
        var (startUtc, endUtc) = ResolveRangeWindow(range, DateTime.UtcNow);
        if (startUtc.HasValue)
            query = query.Where(u => u.Timestamp >= startUtc.Value);
        if (endUtc.HasValue)
            query = query.Where(u => u.Timestamp < endUtc.Value);

        // Only the three projected columns are read; the grouping and sums below run in memory on
        // this list.
        var records = await query
            .Select(u => new UsageRecordProjection(u.Type, u.Quantity, u.Timestamp))
            .ToListAsync(ct);

        var totalsRaw = records
            .GroupBy(u => u.Type)
            .Select(g => new { Type = g.Key, Total = g.Sum(u => u.Quantity) })
            .ToList();

        var totalSongs = await songs.AsNoTracking()
            .CountAsync(s => s.UserId == userId, ct);

        var libraryStageThemeCount = await stageThemePresets.AsNoTracking()
            .CountAsync(t => !t.IsBuiltIn && t.UserId == userId, ct);

        // Every UsageType gets an entry, with 0 for types that have no records, so TotalsByType
        // always has the full key set.
        var totals = totalsRaw.ToDictionary(x => x.Type, x => x.Total);
        foreach (var type in Enum.GetValues<UsageType>())
        {
            if (!totals.ContainsKey(type))
                totals[type] = 0;
        }

        var metrics = UsageMetricContract.BuildMetrics(totals, totalSongs, libraryStageThemeCount);

        var daily = BuildDaily(records);

        return new UsageDashboardDto
        {
            ContractVersion = "usage-metrics-v1",
            Source = source,
            Range = range,
            WindowStartUtc = startUtc,
            WindowEndUtc = endUtc,
            GeneratedAtUtc = DateTime.UtcNow,
            Metrics = metrics,
            Daily = daily,
            TotalsByType = totals,
            TotalUnits = metrics.Sum(m => m.Value),
        };
    }

    /// <summary>
    /// Windows run from a UTC midnight to the next midnight after today, with an exclusive end. For
    /// example, Last7Days starts six days before today, which covers seven calendar days including
    /// today.
    /// </summary>
    private static (DateTime? StartUtc, DateTime? EndUtc) ResolveRangeWindow(UsageRange range, DateTime nowUtc)
    {
        var today = nowUtc.Date;
        return range switch
        {
            UsageRange.Today => (today, today.AddDays(1)),
            UsageRange.Last7Days => (today.AddDays(-6), today.AddDays(1)),
            UsageRange.Last30Days => (today.AddDays(-29), today.AddDays(1)),
            UsageRange.AllTime => (null, null),
            _ => (null, null),
        };
    }

    /// <summary>
    /// Gives one point per calendar date that has records, in ascending order. A record whose type
    /// has no metric key is left out of ByMetric but still counts toward TotalUnits, so ByMetric
    /// can sum to less than TotalUnits.
    /// </summary>
    private static List<UsageDailyPointDto> BuildDaily(IEnumerable<UsageRecordProjection> records)
    {
        return records
            .GroupBy(x => x.Timestamp.Date)
            .OrderBy(g => g.Key)
            .Select(group =>
            {
                var byMetric = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
                foreach (var item in group)
                {
                    if (!UsageMetricContract.TryMapUsageTypeToMetricKey(item.Type, out var key))
                        continue;
                    // When the key is absent, current stays 0. Two same-day records of 2 and 3
                    // under one key therefore give 5.
                    byMetric.TryGetValue(key, out var current);
                    byMetric[key] = current + item.Quantity;
                }

                return new UsageDailyPointDto
                {
                    Date = group.Key.ToString("yyyy-MM-dd"),
                    TotalUnits = group.Sum(x => x.Quantity),
                    ByMetric = byMetric,
                };
            })
            .ToList();
    }

    private sealed record UsageRecordProjection(UsageType Type, double Quantity, DateTime Timestamp);
}
