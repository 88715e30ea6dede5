/*
 * Defines the shapes for usage reporting: raw per-date totals by usage type, per-day rollups
 * broken down by metric name, and one dashboard response carrying the time window, overall total,
 * metric details, daily series and per-type sums.
 */
using TelriRix.Domain.Entities;

namespace TelriRix.Application.DTOs;

// Usage records

public record UsageDataPoint(DateTime Date, UsageType Type, double Total);

public sealed class UsageDailyPointDto
{
    public string Date { get; init; } = string.Empty;
    public double TotalUnits { get; init; }
    /// <summary>
    /// Metric keys are compared ignoring case, so "Tokens" and "tokens" refer to the same entry.
    /// </summary>
    public Dictionary<string, double> ByMetric { get; init; } = new(StringComparer.OrdinalIgnoreCase);
}

// Dashboard response (canonical DTO)

public sealed class UsageDashboardDto
{
    public string ContractVersion { get; init; } = "usage-metrics-v1";
    public string Source { get; init; } = "unknown";
    public UsageRange Range { get; init; }
    public DateTime? WindowStartUtc { get; init; }
    public DateTime? WindowEndUtc { get; init; }
    public DateTime GeneratedAtUtc { get; init; }
    public double TotalUnits { get; init; }
    /// <summary>
    /// The collections default to empty rather than null, so consumers can enumerate them even when
    /// a producer sets nothing.
    /// </summary>
    public IReadOnlyList<UsageMetricDto> Metrics { get; init; } = Array.Empty<UsageMetricDto>();
    public IReadOnlyList<UsageDailyPointDto> Daily { get; init; } = Array.Empty<UsageDailyPointDto>();
    public IDictionary<UsageType, double> TotalsByType { get; init; } = new Dictionary<UsageType, double>();
}
