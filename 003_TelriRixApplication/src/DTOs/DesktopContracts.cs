/*
 * Plan entitlement contracts for the desktop client: per-feature limits, usage and remaining
 * amounts, plus billing checkout and action replies. EntitlementStatusDto nests one
 * EntitlementUsageDto for Used and two EntitlementQuotaDto instances for Limits and Remaining. The
 * quota type and the usage type hold the same seven integer counters under the same names.
 */
namespace TelriRix.Application.DTOs;

public sealed class EntitlementQuotaDto
{
    public int SttMinutes { get; set; }
    public int SemanticSearches { get; set; }
    public int LyricsOperations { get; set; }
    public int QuoteRefinements { get; set; }
    public int SermonSummaries { get; set; }
    public int CustomThemes { get; set; }
    public int ActiveDevices { get; set; }
}

public sealed class EntitlementUsageDto
{
    public int SttMinutes { get; set; }
    public int SemanticSearches { get; set; }
    public int LyricsOperations { get; set; }
    public int QuoteRefinements { get; set; }
    public int SermonSummaries { get; set; }
    public int CustomThemes { get; set; }
    public int ActiveDevices { get; set; }
}

public sealed class EntitlementStatusDto
{
    /// <summary>
    /// A new instance describes a usable, unblocked free plan: plan vine, status FreeLimited,
    /// enforcement Off and source free. UpdatedAtUtc is stamped with the time of construction.
    /// </summary>
    public string PlanCode { get; set; } = PlanCodes.Vine;
    public string Status { get; set; } = "FreeLimited";
    public string EnforcementMode { get; set; } = "Off";
    public string Source { get; set; } = "free";
    public bool IsUsable { get; set; } = true;
    public bool IsBlocked { get; set; } = false;
    public DateTime? GraceStartedAtUtc { get; set; }
    public DateTime? GraceEndsAtUtc { get; set; }
    public DateTime? CurrentPeriodEndUtc { get; set; }
    public bool CancelAtPeriodEnd { get; set; }
    public EntitlementQuotaDto Limits { get; set; } = new();
    public EntitlementUsageDto Used { get; set; } = new();
    public EntitlementQuotaDto Remaining { get; set; } = new();
    public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;
    public string? FailureCode { get; set; }
    public string? UserMessage { get; set; }
    public string? CheckoutUrlHint { get; set; }
    public string? PortalUrlHint { get; set; }
}

public sealed class BillingCheckoutRequestDto
{
    /// <summary>
    /// Checkout defaults to the branch plan, billed monthly.
    /// </summary>
    public string PlanCode { get; set; } = PlanCodes.Branch;
    public string Interval { get; set; } = "monthly";
}

public sealed class BillingActionResponseDto
{
    public string Url { get; set; } = string.Empty;
}
