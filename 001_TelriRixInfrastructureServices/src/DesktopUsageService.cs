/*
 * Stores usage events in a local database and totals them per usage type for one user. Each method
 * opens and disposes its own context from the factory, so no context is shared between calls.
 * TrackUsageAsync forwards to TrackUsageRecordAsync and drops the saved record. The summary
 * filters and groups in the query, then fills in missing types.
 */
using Microsoft.EntityFrameworkCore;
using TelriRix.Application.Interfaces;
using TelriRix.Domain.Entities;
using TelriRix.Infrastructure.Data;

namespace TelriRix.Infrastructure.Services;

/// <summary>
/// Tracks local usage for desktop/test mode.
/// </summary>
public class DesktopUsageService : IUsageService
{
    private readonly IDbContextFactory<DesktopDbContext> _dbFactory;
    public DesktopUsageService(IDbContextFactory<DesktopDbContext> dbFactory) { _dbFactory = dbFactory; }

    public async Task TrackUsageAsync(string userId, UsageType type, double quantity, string? metadata = null)
    {
        await TrackUsageRecordAsync(userId, type, quantity, metadata);
    }

    /// <summary>
    /// A supplied eventId becomes the record's key, and a missing timestamp defaults to the current
    /// UTC time.
    /// </summary>
    public async Task<UsageRecord> TrackUsageRecordAsync(string userId, UsageType type, double quantity, string? metadata = null, Guid? eventId = null, DateTime? timestampUtc = null)
    {
        using var ctx = await _dbFactory.CreateDbContextAsync();
        var record = new UsageRecord
        {
            Id = eventId ?? Guid.NewGuid(),
            UserId = userId,
            Type = type,
            Quantity = quantity,
            Timestamp = timestampUtc ?? DateTime.UtcNow,
            Metadata = metadata
        };
        ctx.UsageRecords.Add(record);
        await ctx.SaveChangesAsync();
        return record;
    }

    public async Task<IDictionary<UsageType, double>> GetUserUsageSummaryAsync(string userId, DateTime? start = null, DateTime? end = null)
    {
        using var ctx = await _dbFactory.CreateDbContextAsync();

        var query = ctx.UsageRecords.Where(u => u.UserId == userId);
        // Both bounds are inclusive, and either can be left open.
        if (start.HasValue) query = query.Where(u => u.Timestamp >= start.Value);
        if (end.HasValue) query = query.Where(u => u.Timestamp <= end.Value);

        var grouped = await query
            .GroupBy(u => u.Type)
            .Select(g => new { Type = g.Key, Total = g.Sum(u => u.Quantity) })
            .ToDictionaryAsync(x => x.Type, x => x.Total);

        // Ensure all types present with 0
        foreach (UsageType t in Enum.GetValues(typeof(UsageType)))
        {
            // This makes the result hold every UsageType; if only one type has rows, each other
            // type maps to 0.
            if (!grouped.ContainsKey(t)) grouped[t] = 0;
        }

        return grouped;
    }
}
