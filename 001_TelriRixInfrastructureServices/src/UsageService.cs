/*
 * Records usage events per user and sums them by usage type over an optional time window. Each
 * write appends one UsageRecord. A read groups the user's records in the database, then fills in
 * zeros so the summary has a key for every UsageType value.
 */
using Microsoft.EntityFrameworkCore;
using TelriRix.Application.Interfaces;
using TelriRix.Domain.Entities;
using TelriRix.Infrastructure.Data;

namespace TelriRix.Infrastructure.Services;

/// <summary>
/// All methods create their own DbContext, so a context is never shared
/// across concurrent operations — each call here owns its context for its full lifetime.
/// </summary>
public class UsageService : IUsageService
{
    private readonly IDbContextFactory<TelriRixDbContext> _dbFactory;

    public UsageService(IDbContextFactory<TelriRixDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    public async Task TrackUsageAsync(string userId, UsageType type, double quantity, string? metadata = null)
    {
        // The timestamp is set here in UTC at call time rather than supplied by the caller, and
        // the summary bounds are compared against it.
        using var context = await _dbFactory.CreateDbContextAsync();
        var record = new UsageRecord
        {
            UserId = userId,
            Type = type,
            Quantity = quantity,
            Timestamp = DateTime.UtcNow,
            Metadata = metadata
        };
        context.UsageRecords.Add(record);
        await context.SaveChangesAsync();
    }

    public async Task<IDictionary<UsageType, double>> GetUserUsageSummaryAsync(string userId, DateTime? start = null, DateTime? end = null)
    {
        using var context = await _dbFactory.CreateDbContextAsync();
        var query = context.UsageRecords.Where(u => u.UserId == userId);

        // Both bounds are optional and inclusive; with neither, all of the user's records count.
        if (start.HasValue)
            query = query.Where(u => u.Timestamp >= start.Value);
        if (end.HasValue)
            query = query.Where(u => u.Timestamp <= end.Value);

        var summary = await query
            .GroupBy(u => u.Type)
            .Select(g => new { Type = g.Key, Total = g.Sum(u => u.Quantity) })
            .ToDictionaryAsync(x => x.Type, x => x.Total);

        // Ensure 0 for types not present
        foreach (var type in Enum.GetValues<UsageType>())
        {
            // For example, records of one type with quantities 2.5 and 1.5 give 4 for that type
            // and 0 for every other type.
            if (!summary.ContainsKey(type)) summary[type] = 0;
        }

        return summary;
    }
}
