/*
 * Works out whether a user may use the product and claim a desktop device, by combining their
 * latest billing subscription, the quota table for their plan and their usage this calendar month.
 * GetStatusAsync serves a per-user snapshot row if it is under 30 seconds old; otherwise
 * ComputeStatusAsync rebuilds the status and UpsertSnapshotAsync stores it, so grace dates and
 * results carry over between calls. EnsureUsableAsync turns that status into an allow or deny
 * decision. EnsureDeviceSeatAsync always recomputes from the database and adds a seat-count check
 * in Enforce mode. The configured enforcement mode (Enforce, Observe or Off) decides whether
 * failures actually deny, are only logged, or are dropped.
 */
using System.Linq.Expressions;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TelriRix.Application.Configuration;
using TelriRix.Application.DTOs;
using TelriRix.Application.Interfaces;
using TelriRix.Domain.Entities;
using TelriRix.Infrastructure.Data;

namespace TelriRix.Infrastructure.Services;

public sealed class EntitlementService : IEntitlementService
{
    /// <summary>
    /// Snapshots at most this old are returned as they are; older ones are recomputed and
    /// overwritten.
    /// </summary>
    private static readonly TimeSpan SnapshotTtl = TimeSpan.FromSeconds(30);

    /// <summary>
    /// A new context is created per call, so each public method owns and disposes its own unit of
    /// work.
    /// </summary>
    private readonly IDbContextFactory<TelriRixDbContext> _dbFactory;
    private readonly BillingOptions _options;
    private readonly ILogger<EntitlementService> _logger;

    public EntitlementService(
        IDbContextFactory<TelriRixDbContext> dbFactory,
        IOptions<BillingOptions> options,
        ILogger<EntitlementService> logger)
    {
        _dbFactory = dbFactory;
        _options = options.Value;
        _logger = logger;
    }

    /// <summary>
    /// Any code that normalizes to neither "fruitful" nor "branch" gets the smallest quota set, so
    /// an unknown or empty plan code still yields limits rather than failing.
    /// </summary>
    public EntitlementQuotaDto GetPlanLimits(string planCode)
    {
        return PlanCodes.Normalize(planCode) switch
        {
            "fruitful" => new EntitlementQuotaDto
            {
                SttMinutes = 2400,
                SemanticSearches = 2000,
                LyricsOperations = 1000,
                QuoteRefinements = 1000,
                SermonSummaries = 250,
                CustomThemes = 100,
                ActiveDevices = 10
            },
            "branch" => new EntitlementQuotaDto
            {
                SttMinutes = 900,
                SemanticSearches = 600,
                LyricsOperations = 300,
                QuoteRefinements = 300,
                SermonSummaries = 80,
                CustomThemes = 30,
                ActiveDevices = 3
            },
            _ => new EntitlementQuotaDto
            {
                SttMinutes = 120,
                SemanticSearches = 60,
                LyricsOperations = 40,
                QuoteRefinements = 40,
                SermonSummaries = 8,
                CustomThemes = 5,
                ActiveDevices = 1
            }
        };
    }

    public async Task<EntitlementStatusDto> GetStatusAsync(string userId, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var now = DateTime.UtcNow;
        var mode = BillingEnforcementModes.Normalize(_options.EnforcementMode);

        // Read untracked because this path only reads; UpsertSnapshotAsync reads the row again
        // with tracking when it needs to write.
        var snapshot = await db.EntitlementSnapshots.AsNoTracking().FirstOrDefaultAsync(s => s.UserId == userId, ct);
        // Example: a snapshot updated 20 seconds ago is returned directly; one updated 31 seconds
        // ago falls through to a full recompute.
        if (snapshot is not null && now - snapshot.UpdatedAtUtc <= SnapshotTtl)
        {
            return FromSnapshot(snapshot);
        }

        // The upsert also persists any grace window set during the compute, which is how later
        // calls keep the same grace end date.
        var status = await ComputeStatusAsync(db, userId, mode, now, ct);
        await UpsertSnapshotAsync(db, userId, status, ct);
        return status;
    }

    /// <summary>
    /// Statuses rebuilt from a snapshot carry no failure code or message, so the fallback code and
    /// text here apply to them.
    /// </summary>
    public async Task<EntitlementDecision> EnsureUsableAsync(string userId, CancellationToken ct = default)
    {
        var status = await GetStatusAsync(userId, ct);
        return status.IsUsable
            ? EntitlementDecision.Allow(status)
            : EntitlementDecision.Deny(
                status,
                status.FailureCode ?? "subscription_required",
                status.UserMessage ?? "Choose a TelriRix plan to continue.");
    }

    /// <summary>
    /// Skips the snapshot cache so the seat check sees current subscription and device rows; the
    /// snapshot is written only when the request is denied.
    /// </summary>
    public async Task<EntitlementDecision> EnsureDeviceSeatAsync(string userId, string deviceId, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var now = DateTime.UtcNow;
        var mode = BillingEnforcementModes.Normalize(_options.EnforcementMode);
        var status = await ComputeStatusAsync(db, userId, mode, now, ct);

        if (!status.IsUsable)
        {
            await UpsertSnapshotAsync(db, userId, status, ct);
            return EntitlementDecision.Deny(status,
                status.FailureCode ?? "subscription_required",
                status.UserMessage ?? "Choose a TelriRix plan to continue.");
        }

        // The seat count is checked only in Enforce mode; Observe and Off allow any device once
        // the status is usable.
        if (!string.Equals(mode, "Enforce", StringComparison.Ordinal))
        {
            // Shadowing in Observe/Off should never silently evict devices.
            return EntitlementDecision.Allow(status);
        }

        // Both queries count only devices with status "active"; devices in other states never take
        // a seat.
        var isExistingActiveDevice = await db.DesktopDevices.AsNoTracking()
            .AnyAsync(d => d.UserId == userId && d.Status == "active" && d.DeviceId == deviceId, ct);

        // Example with a limit of 3 and 3 active devices: a device already among them passes (3 >
        // 3 is false), while a new device is refused (3 >= 3).
        var activeDevices = await db.DesktopDevices.AsNoTracking()
            .CountAsync(d => d.UserId == userId && d.Status == "active", ct);

        // Allow "reauth" for an already-claimed device (including planLimit=1 after downgrade).
        if (isExistingActiveDevice
            ? activeDevices > status.Limits.ActiveDevices
            : activeDevices >= status.Limits.ActiveDevices)
        {
            // The denial is written into the snapshot, so GetStatusAsync callers within the next
            // 30 seconds also see the user as blocked.
            status.IsUsable = false;
            status.IsBlocked = true;
            status.FailureCode = "device_limit_exceeded";
            status.UserMessage = "Device limit reached for your plan. Remove a device or upgrade to continue.";
            await UpsertSnapshotAsync(db, userId, status, ct);
            return EntitlementDecision.Deny(status, status.FailureCode, status.UserMessage);
        }

        return EntitlementDecision.Allow(status);
    }

    /// <summary>
    /// Builds the status in a fixed order: resolve the subscription, apply the grace rules, block
    /// over-quota users without a usable subscription, then let Observe and Off soften the result.
    /// Each later step can override the flags set by earlier ones.
    /// </summary>
    private async Task<EntitlementStatusDto> ComputeStatusAsync(TelriRixDbContext db, string userId, string mode, DateTime now, CancellationToken ct)
    {
        // When a user has several subscription rows, only the most recently updated one counts.
        var subscription = await db.BillingSubscriptions
            .AsNoTracking()
            .Where(s => s.UserId == userId)
            .OrderByDescending(s => s.UpdatedAtUtc)
            .FirstOrDefaultAsync(ct);

        var (plan, status, source) = ResolveSubscriptionState(subscription);
        var limits = GetPlanLimits(plan);
        var used = await BuildUsageAsync(db, userId, ct);
        var remaining = Remaining(limits, used);

        // The stored snapshot is read only to keep an existing grace window; its other cached
        // values are ignored here.
        var snapshot = await db.EntitlementSnapshots.AsNoTracking().FirstOrDefaultAsync(s => s.UserId == userId, ct);
        var graceStart = snapshot?.GraceStartedAtUtc;
        var graceEnd = snapshot?.GraceEndsAtUtc;

        // Covers both having no subscription and having one in a state other than active or
        // trialing, such as past_due or canceled.
        var subscriptionBlocked = subscription is not null && !IsUsableSubscriptionStatus(subscription.Status);
        var noSubscriptionRecord = subscription is null || subscriptionBlocked;
        string? failureCode = null;
        string? userMessage = null;
        var isBlocked = false;
        var isUsable = true;

        // Grace starts the first time this branch runs without a stored window. Example: with
        // GraceDays 0 or negative, Math.Max still gives a one-day window.
        if (mode == "Enforce" && noSubscriptionRecord)
        {
            graceStart ??= now;
            graceEnd ??= graceStart.Value.AddDays(Math.Max(1, _options.GraceDays));

            // A past_due user keeps their plan's limits until grace ends; after that the status
            // becomes Blocked.
            if (subscription?.Status == "past_due")
            {
                status = now < graceEnd.Value ? "PastDueGrace" : "Blocked";
                failureCode = "subscription_past_due";
                userMessage = now < graceEnd.Value
                    ? "Your payment needs attention. Update billing before grace ends."
                    : "Your payment grace period has ended. Update billing to continue.";
            }
            else if (now < graceEnd.Value)
            {
                // Inside grace, a failure code and message are set, but the status is not Blocked,
                // so the user stays usable.
                status = "Grace";
                failureCode = "subscription_required";
                userMessage = "Choose a TelriRix plan before your grace period ends.";
            }
            else if (!WithinFreeLimits(used, limits))
            {
                // After grace, a user within the quota keeps the status from
                // ResolveSubscriptionState and gets no failure code; only exceeding the quota
                // blocks here.
                status = "Blocked";
                failureCode = "entitlement_grace_expired";
                userMessage = "Your billing grace period has ended. Choose a plan to continue.";
            }
        }

        // Only a Blocked status that also carries a failure code denies at this step.
        if (mode == "Enforce" && failureCode is not null && status == "Blocked")
        {
            isBlocked = true;
            isUsable = false;
        }

        // Over-quota users with an active or trialing subscription are never blocked here; only
        // users without a usable subscription are.
        if (mode == "Enforce" && !WithinFreeLimits(used, limits))
        {
            var quotaCode = "quota_exceeded";
            var quotaMessage = "Your plan limit has been reached. Upgrade to continue.";
            if (subscription is null || !IsUsableSubscriptionStatus(subscription.Status))
            {
                status = "Blocked";
                // A failure code set earlier, such as subscription_past_due, takes precedence over
                // the generic quota code.
                failureCode ??= quotaCode;
                userMessage ??= quotaMessage;
                isBlocked = true;
                isUsable = false;
            }
        }

        // Observe keeps the failure code, message and computed status for the caller to show, but
        // never denies.
        if (mode == "Observe" && failureCode is not null)
        {
            _logger.LogInformation(
                "billing_event=entitlement_observed user_id={UserId} status={Status} failure_code={FailureCode}",
                userId, status, failureCode);
            isUsable = true;
            isBlocked = false;
        }

        // Off clears every failure, so the caller sees a usable status with no message whatever
        // the billing state.
        if (mode == "Off")
        {
            isUsable = true;
            isBlocked = false;
            failureCode = null;
            userMessage = null;
        }

        // UpdatedAtUtc uses the caller's time, which is what the snapshot TTL is later measured
        // against.
        return new EntitlementStatusDto
        {
            PlanCode = plan,
            Status = status,
            EnforcementMode = mode,
            Source = source,
            IsUsable = isUsable,
            IsBlocked = isBlocked,
            GraceStartedAtUtc = graceStart,
            GraceEndsAtUtc = graceEnd,
            CurrentPeriodEndUtc = subscription?.CurrentPeriodEndUtc,
            CancelAtPeriodEnd = subscription?.CancelAtPeriodEnd == true,
            Limits = limits,
            Used = used,
            Remaining = remaining,
            FailureCode = failureCode,
            UserMessage = userMessage,
            CheckoutUrlHint = "/account-center?tab=billing",
            PortalUrlHint = "/account-center?tab=billing",
            UpdatedAtUtc = now
        };
    }

    /// <summary>
    /// Returns the plan code, the status label and a source tag. Active, trialing and past_due keep
    /// the subscribed plan; every other status drops back to the "vine" plan marked Inactive.
    /// </summary>
    private static (string planCode, string status, string source) ResolveSubscriptionState(BillingSubscription? subscription)
    {
        if (subscription is null)
        {
            return ("vine", "FreeLimited", "free");
        }

        var plan = PlanCodes.Normalize(subscription.PlanCode);
        return subscription.Status switch
        {
            "active" => (plan, "Active", "stripe"),
            "trialing" => (plan, "Trialing", "stripe"),
            "past_due" => (plan, "PastDueGrace", "stripe"),
            _ => ("vine", "Inactive", "stripe")
        };
    }

    /// <summary>
    /// past_due is deliberately left out, so past-due users go through the grace path in
    /// ComputeStatusAsync.
    /// </summary>
    private static bool IsUsableSubscriptionStatus(string status)
        => status is "active" or "trialing";

    /// <summary>
    /// Checks every quota dimension; usage exactly equal to the limit still counts as within
    /// limits.
    /// </summary>
    private static bool WithinFreeLimits(EntitlementUsageDto used, EntitlementQuotaDto limits)
    {
        return used.SttMinutes <= limits.SttMinutes
               && used.SemanticSearches <= limits.SemanticSearches
               && used.LyricsOperations <= limits.LyricsOperations
               && used.QuoteRefinements <= limits.QuoteRefinements
               && used.SermonSummaries <= limits.SermonSummaries
               && used.CustomThemes <= limits.CustomThemes
               && used.ActiveDevices <= limits.ActiveDevices;
    }

    /// <summary>
    /// Clamps each value at zero. Example: a limit of 40 with 45 used gives 0 remaining, not -5.
    /// </summary>
    private static EntitlementQuotaDto Remaining(EntitlementQuotaDto limits, EntitlementUsageDto used)
    {
        return new EntitlementQuotaDto
        {
            SttMinutes = Math.Max(0, limits.SttMinutes - used.SttMinutes),
            SemanticSearches = Math.Max(0, limits.SemanticSearches - used.SemanticSearches),
            LyricsOperations = Math.Max(0, limits.LyricsOperations - used.LyricsOperations),
            QuoteRefinements = Math.Max(0, limits.QuoteRefinements - used.QuoteRefinements),
            SermonSummaries = Math.Max(0, limits.SermonSummaries - used.SermonSummaries),
            CustomThemes = Math.Max(0, limits.CustomThemes - used.CustomThemes),
            ActiveDevices = Math.Max(0, limits.ActiveDevices - used.ActiveDevices)
        };
    }

    /// <summary>
    /// Metered usage counts only from the start of the current UTC calendar month. Custom themes
    /// and active devices are current totals, not monthly figures.
    /// </summary>
    private static async Task<EntitlementUsageDto> BuildUsageAsync(TelriRixDbContext db, string userId, CancellationToken ct)
    {
        // This takes its own clock reading rather than the caller's, so near a month boundary the
        // two can fall in different months.
        var now = DateTime.UtcNow;
        var monthStart = new DateTime(now.Year, now.Month, 1, 0, 0, 0, DateTimeKind.Utc);

        // The totals are grouped and summed in the database, so one row per usage type comes back
        // instead of every record.
        var byType = await db.UsageRecords.AsNoTracking()
            .Where(r => r.UserId == userId && r.Timestamp >= monthStart)
            .GroupBy(r => r.Type)
            .Select(g => new { g.Key, Total = g.Sum(r => r.Quantity) })
            .ToListAsync(ct);

        var dict = byType.ToDictionary(x => x.Key, x => x.Total);

        // Usage types with no records this month count as zero.
        double GetValueOrDefault(UsageType type) => dict.GetValueOrDefault(type);

        // Each value is rounded up. Example: 61 recorded STT seconds become ceil(61 / 60) = 2
        // minutes. Lyrics operations add generate and regenerate totals before rounding.
        var used = new EntitlementUsageDto
        {
            SttMinutes = (int)Math.Ceiling(GetValueOrDefault(UsageType.SttSeconds) / 60d),
            SemanticSearches = (int)Math.Ceiling(GetValueOrDefault(UsageType.SongSearch)),
            LyricsOperations = (int)Math.Ceiling(GetValueOrDefault(UsageType.GenerateLyrics) + GetValueOrDefault(UsageType.RegenerateScene)),
            QuoteRefinements = (int)Math.Ceiling(GetValueOrDefault(UsageType.QuoteRefinement)),
            SermonSummaries = (int)Math.Ceiling(GetValueOrDefault(UsageType.SermonSummary))
        };

        // Only user-made presets count toward the theme quota; built-in presets are excluded.
        var customThemes = await db.StageThemePresets
            .CountAsync(t => t.UserId == userId && !t.IsBuiltIn, ct);
        used.CustomThemes = customThemes;

        var activeDevices = await db.DesktopDevices
            .CountAsync(d => d.UserId == userId && d.Status == "active", ct);
        used.ActiveDevices = activeDevices;

        return used;
    }

    /// <summary>
    /// The snapshot is read with tracking so that changes to an existing row are saved by
    /// SaveChangesAsync; a user with no row gets a new one inserted.
    /// </summary>
    private static async Task UpsertSnapshotAsync(TelriRixDbContext db, string userId, EntitlementStatusDto status, CancellationToken ct)
    {
        var snapshot = await db.EntitlementSnapshots.FirstOrDefaultAsync(s => s.UserId == userId, ct);
        if (snapshot is null)
        {
            snapshot = new EntitlementSnapshot { UserId = userId };
            db.EntitlementSnapshots.Add(snapshot);
        }

        snapshot.PlanCode = status.PlanCode;
        snapshot.Status = status.Status;
        snapshot.EnforcementMode = status.EnforcementMode;
        snapshot.Source = status.Source;
        snapshot.GraceStartedAtUtc = status.GraceStartedAtUtc;
        snapshot.GraceEndsAtUtc = status.GraceEndsAtUtc;
        // The quota objects are stored as JSON text and read back by FromSnapshot through
        // Deserialize.
        snapshot.LimitsJson = JsonSerializer.Serialize(status.Limits);
        snapshot.UsedJson = JsonSerializer.Serialize(status.Used);
        snapshot.RemainingJson = JsonSerializer.Serialize(status.Remaining);
        snapshot.UpdatedAtUtc = status.UpdatedAtUtc;
        try
        {
            await db.SaveChangesAsync(ct);
        }
        catch (DbUpdateException) when (db.Entry(snapshot).State == EntityState.Added)
        {
            // A concurrent request stored the user's first snapshot between the read and this
            // insert; that row was computed just now too, so it stands.
        }
    }

    /// <summary>
    /// Failure code, message, period end and URL hints are not stored in the snapshot, so a cached
    /// status lacks them. Usability is inferred from the stored status alone: only "Blocked" is
    /// unusable.
    /// </summary>
    private static EntitlementStatusDto FromSnapshot(EntitlementSnapshot snapshot)
    {
        return new EntitlementStatusDto
        {
            PlanCode = snapshot.PlanCode,
            Status = snapshot.Status,
            EnforcementMode = snapshot.EnforcementMode,
            Source = snapshot.Source,
            IsUsable = snapshot.Status is not "Blocked",
            IsBlocked = snapshot.Status is "Blocked",
            GraceStartedAtUtc = snapshot.GraceStartedAtUtc,
            GraceEndsAtUtc = snapshot.GraceEndsAtUtc,
            Limits = Deserialize<EntitlementQuotaDto>(snapshot.LimitsJson),
            Used = Deserialize<EntitlementUsageDto>(snapshot.UsedJson),
            Remaining = Deserialize<EntitlementQuotaDto>(snapshot.RemainingJson),
            UpdatedAtUtc = snapshot.UpdatedAtUtc
        };
    }

    /// <summary>
    /// Null or unparsable JSON yields a default-constructed object, so a damaged snapshot row shows
    /// zeroed quotas instead of throwing.
    /// </summary>
    private static T Deserialize<T>(string json) where T : new()
    {
        try
        {
            return JsonSerializer.Deserialize<T>(json) ?? new T();
        }
        catch
        {
            return new T();
        }
    }
}
