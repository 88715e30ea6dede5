/*
 * Stores one metered use: the user, the kind, a quantity as a double, the time and optional
 * free-form metadata.
 */
namespace TelriRix.Domain.Entities;

/// <summary>One metered use of a feature.</summary>
public class UsageRecord
{
    public Guid Id { get; set; }
    public string UserId { get; set; } = string.Empty;
    public UsageType Type { get; set; }
    public double Quantity { get; set; }
    public DateTime Timestamp { get; set; }
    public string? Metadata { get; set; }
}
