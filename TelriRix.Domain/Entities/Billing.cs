/*
 * Declares four plain billing entities. Subscription and customer records each tie a user id to
 * the billing provider's id. An audit record carries a nullable user id and provider event id. A
 * snapshot holds a user's plan, status and grace period, and keeps its limits, usage and remaining
 * amounts as JSON text.
 */
namespace TelriRix.Domain.Entities;

/// <summary>A paid subscription as the billing provider reports it.</summary>
public class BillingSubscription
{
    public Guid Id { get; set; }
    public string UserId { get; set; } = string.Empty;
    public string StripeSubscriptionId { get; set; } = string.Empty;
    public string PlanCode { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    /// <summary>
    /// Nullable, so a subscription can be stored without a known period end.
    /// </summary>
    public DateTime? CurrentPeriodEndUtc { get; set; }
    public bool CancelAtPeriodEnd { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
}

/// <summary>The billing provider's customer of a user.</summary>
public class BillingCustomer
{
    public Guid Id { get; set; }
    public string UserId { get; set; } = string.Empty;
    public string StripeCustomerId { get; set; } = string.Empty;
    public DateTime CreatedAtUtc { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
}

/// <summary>A billing event kept for audit.</summary>
public class BillingAuditEvent
{
    public Guid Id { get; set; }
    /// <summary>
    /// Both ids are nullable, so an event can be recorded without being tied to a user or to a
    /// provider event.
    /// </summary>
    public string? UserId { get; set; }
    public string? StripeEventId { get; set; }
    public string EventType { get; set; } = string.Empty;
    public string? DetailsJson { get; set; }
    public DateTime CreatedAtUtc { get; set; }
}

/// <summary>The last worked-out plan, limits and usage of a user.</summary>
public class EntitlementSnapshot
{
    public Guid Id { get; set; }
    public string UserId { get; set; } = string.Empty;
    public string PlanCode { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string EnforcementMode { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
    /// <summary>
    /// Both grace times are nullable, so a snapshot can carry no grace period at all.
    /// </summary>
    public DateTime? GraceStartedAtUtc { get; set; }
    public DateTime? GraceEndsAtUtc { get; set; }
    /// <summary>
    /// These three JSON strings start as an empty JSON object rather than null or an empty string.
    /// </summary>
    public string LimitsJson { get; set; } = "{}";
    public string UsedJson { get; set; } = "{}";
    public string RemainingJson { get; set; } = "{}";
    public DateTime UpdatedAtUtc { get; set; }
}
