/*
 * Read-only shapes for an admin's user listing and for per-user usage totals keyed by the
 * UsageType enum. Properties are init-only, so values are set once in an object initialiser. The
 * collections start empty rather than null.
 */
using TelriRix.Domain.Entities;

namespace TelriRix.Application.DTOs;

public class AdminUserDto
{
    public required string Id { get; init; }
    public required string Email { get; init; }
    public string? FirstName { get; init; }
    public string? LastName { get; init; }
    public string? Organisation { get; init; }
    public bool EmailConfirmed { get; init; }
    public bool IsLockedOut { get; init; }
    public List<string> Roles { get; init; } = [];
    public IDictionary<UsageType, double> UsageSummary { get; init; } = new Dictionary<UsageType, double>();
}

/// <summary>One user's usage over a period, by type.</summary>
public class UserUsageSummaryDto
{
    public required string UserId { get; init; }
    public required string Email { get; init; }
    public string? FirstName { get; init; }
    public string? LastName { get; init; }
    public double TotalUsage { get; init; }
    public Dictionary<UsageType, double> ByType { get; init; } = new();
}
