/*
 * Carries the auth guard's decision to callers as a state plus a reason, a message, the last
 * validation time, the grace days remaining and the entitlement. It also holds a small snapshot of
 * the last validation time and user id.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using TelriRix.Application.DTOs;

namespace TelriRix.Desktop.Services;

/// <summary>Where the desktop stands with its sign-in and plan, as the auth guard last decided.</summary>
public enum AuthGuardState
{
    Unauthenticated,
    Validating,
    AuthenticatedOnline,
    EntitlementGrace,
    OfflineGrace,
    AuthExpired,
    AuthRequired,
    ReauthRequired,
    QuotaExceeded,
    DeviceLimitExceeded,
    SubscriptionInactive
}

public sealed class AuthGuardResult
{
    public AuthGuardState State { get; init; }

    public string Reason { get; init; } = string.Empty;

    public string Message { get; init; } = string.Empty;

    public DateTime? LastValidatedAtUtc { get; init; }

    public int? GraceDaysRemaining { get; init; }

    public EntitlementStatusDto? Entitlement { get; init; }
}

/// <summary>
/// Both properties serialize under fixed camelCase JSON names, so stored text keeps matching even
/// if the C# property names change.
/// </summary>
internal sealed class AuthGuardStateSnapshot
{
    [JsonPropertyName("lastValidatedAtUtc")]
    public DateTime? LastValidatedAtUtc { get; set; }

    [JsonPropertyName("lastValidatedUserId")]
    public string? LastValidatedUserId { get; set; }
}
