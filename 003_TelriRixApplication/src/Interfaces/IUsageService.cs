/*
 * Records usage quantities of a given type for a user with optional metadata, and returns a
 * per-type summary, optionally bounded by start and end dates.
 */
using TelriRix.Domain.Entities;

namespace TelriRix.Application.Interfaces;

public interface IUsageService
{
    Task TrackUsageAsync(string userId, UsageType type, double quantity, string? metadata = null);
    Task<IDictionary<UsageType, double>> GetUserUsageSummaryAsync(string userId, DateTime? start = null, DateTime? end = null);
}
