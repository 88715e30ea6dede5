/*
 * Decides whether the desktop user may use cloud features, only local features, or nothing, and
 * publishes each decision through StateChanged. InitializeAsync restores the stored session and
 * checks it once. After that a periodic loop calls ValidateNowAsync, which pings the cloud and
 * lets the entitlement in the reply demote the state. A successful ping stores its time in a JSON
 * file under the user profile. When the cloud cannot be reached, offline grace counted from that
 * time keeps local-only mode, and once it lapses the session is logged out. The three public entry
 * points serialize on one semaphore, and every transition goes through SetState, which logs it and
 * raises the event.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TelriRix.Application.Configuration;
using TelriRix.Application.DTOs;

namespace TelriRix.Desktop.Services;

public sealed class AuthGuardService : IAuthGuardService, IDisposable
{
    /// <summary>
    /// The snapshot stored here records when the cloud last accepted the session, and offline grace
    /// is measured from it, so removing the file removes offline grace on the next start.
    /// </summary>
    private static readonly string StateFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".telririx", "auth-guard-state.json");

    private readonly IDesktopAuthService _auth;
    private readonly ICloudApiClient _cloud;
    private readonly DesktopCloudOptions _options;
    private readonly ILogger<AuthGuardService> _logger;
    /// <summary>
    /// Single-count semaphore held for the whole of InitializeAsync, ValidateNowAsync and
    /// ForceLogoutAsync, so a periodic tick waits while a manual validation or logout runs.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);
    /// <summary>
    /// Cancelled only in Dispose, which ends the periodic loop.
    /// </summary>
    private readonly CancellationTokenSource _loopCts = new();
    /// <summary>
    /// Null until the first loop starts; EnsureValidationLoop starts a new loop only when this task
    /// has completed.
    /// </summary>
    private Task? _validationLoopTask;
    private AuthGuardStateSnapshot _snapshot = new();
    /// <summary>
    /// Reason code of the last transition; ValidateNowAsync reads it to pick the message it returns
    /// when there is nothing to check.
    /// </summary>
    private string _reason = "initializing";

    public AuthGuardService(
        IDesktopAuthService auth,
        ICloudApiClient cloud,
        IOptions<DesktopCloudOptions> options,
        ILogger<AuthGuardService> logger)
    {
        _auth = auth;
        _cloud = cloud;
        _options = options.Value;
        _logger = logger;
        // The cloud refusing a call because the account is blocked moves the guard at once, as the
        // next check would, with the refusal's code and message.
        _cloud.EntitlementRefused += entitlement =>
        {
            if (EvaluateEntitlement(entitlement, _auth.Email ?? string.Empty) is { } refused)
                SetState(refused.State, refused.Reason, refused.Message, refused.GraceDaysRemaining, entitlement);
        };
    }

    public AuthGuardState CurrentState { get; private set; } = AuthGuardState.Unauthenticated;
    /// <summary>
    /// OfflineGrace allows only local work, and Validating counts as not allowed, so this is false
    /// while each check is in progress.
    /// </summary>
    public bool IsCloudAllowed => CurrentState is AuthGuardState.AuthenticatedOnline or AuthGuardState.EntitlementGrace;
    public bool IsLocalOnlyMode => CurrentState == AuthGuardState.OfflineGrace;
    public string Reason => _reason;
    public DateTime? LastValidatedAtUtc => _snapshot.LastValidatedAtUtc;

    public event Action<AuthGuardResult>? StateChanged;

    public async Task<AuthGuardResult> InitializeAsync(CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct);
        try
        {
            // Loaded before any check so that CanUseOfflineGrace below sees the last validation
            // time from earlier runs.
            _snapshot = await LoadStateSnapshotAsync(ct);
            // Read before TryRestoreAsync so that the outcome of the restore cannot change it; it
            // separates a session that failed to restore from there being no session at all.
            bool hadStoredSession = _auth.IsAuthenticated;
            SetState(AuthGuardState.Validating, "validating", "Validating session...");

            var restored = await _auth.TryRestoreAsync(ct);
            if (!restored)
            {
                // The restore failed but a session existed, so grace is granted if the last
                // validation is recent enough, and the loop is started so that later ticks can
                // bring the state back online.
                if (hadStoredSession && CanUseOfflineGrace(out var staleDaysLeft))
                {
                    var staleMessage = $"Offline mode active ({staleDaysLeft} day{(staleDaysLeft == 1 ? "" : "s")} left).";
                    var cachedWithoutNetwork = SetState(AuthGuardState.OfflineGrace, "offline_grace_local_only", staleMessage, staleDaysLeft);
                    EnsureValidationLoop();
                    return cachedWithoutNetwork;
                }

                // No grace applies here and no loop is started, so the user stays blocked until
                // they sign in.
                var state = hadStoredSession ? AuthGuardState.AuthExpired : AuthGuardState.AuthRequired;
                var reason = hadStoredSession ? "reauth_required" : "sign_in_required";
                var message = hadStoredSession ? "Session expired. Sign in again." : "Sign in to continue.";
                return SetState(state, reason, message);
            }

            // Null means the cloud was unreachable; a refusal or a blocked entitlement comes back
            // as a non-null result and is returned as is.
            var onlineResult = await TryOnlineValidateInternalAsync(ct);
            if (onlineResult is not null)
            {
                EnsureValidationLoop();
                return onlineResult;
            }

            if (CanUseOfflineGrace(out var daysLeft))
            {
                var message = $"Offline mode active ({daysLeft} day{(daysLeft == 1 ? "" : "s")} left).";
                var offline = SetState(AuthGuardState.OfflineGrace, "offline_grace_local_only", message, daysLeft);
                EnsureValidationLoop();
                return offline;
            }

            // Grace has lapsed and the cloud cannot confirm the session, so the session is dropped
            // and the user must sign in again.
            await _auth.LogoutAsync(ct);
            return SetState(AuthGuardState.AuthExpired, "offline_grace_expired", "Re-authentication required.");
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task<AuthGuardResult> ValidateNowAsync(CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct);
        try
        {
            // Returns without publishing a state or contacting the cloud, because nobody is signed
            // in.
            if (!_auth.IsAuthenticated && CurrentState == AuthGuardState.Unauthenticated)
            {
                return new AuthGuardResult
                {
                    State = CurrentState,
                    Reason = _reason,
                    Message = _reason == "signed_out" ? "Signed out." : "Sign in to continue.",
                    LastValidatedAtUtc = _snapshot.LastValidatedAtUtc
                };
            }

            // Apart from the signed-out case, Validating is published before any check, so
            // listeners briefly see "transient" on every periodic tick.
            SetState(AuthGuardState.Validating, "validating", "Validating session...");

            // The guard is past Unauthenticated but the auth service holds no session, so
            // re-authentication is required and offline grace is not considered.
            if (!_auth.IsAuthenticated)
            {
                return SetState(AuthGuardState.AuthExpired, "reauth_required", "Session expired. Sign in again.");
            }

            // An empty token is handled like an unreachable cloud: grace if it is still open,
            // otherwise AuthExpired. Unlike the lapsed-grace path further down, this path does not
            // log out.
            var token = await _auth.GetAccessTokenAsync(ct);
            if (string.IsNullOrWhiteSpace(token))
            {
                if (CanUseOfflineGrace(out var daysLeft))
                {
                    var message = $"Offline mode active ({daysLeft} day{(daysLeft == 1 ? "" : "s")} left).";
                    return SetState(AuthGuardState.OfflineGrace, "offline_grace_local_only", message, daysLeft);
                }

                return SetState(AuthGuardState.AuthExpired, "reauth_required", "Session expired. Sign in again.");
            }

            var online = await TryOnlineValidateInternalAsync(ct);
            if (online is not null)
            {
                // A fresh sign-in is checked from here on, as a restored one is from InitializeAsync.
                EnsureValidationLoop();
                return online;
            }

            if (CanUseOfflineGrace(out var graceDaysLeft))
            {
                var message = $"Offline mode active ({graceDaysLeft} day{(graceDaysLeft == 1 ? "" : "s")} left).";
                return SetState(AuthGuardState.OfflineGrace, "offline_grace_local_only", message, graceDaysLeft);
            }

            await _auth.LogoutAsync(ct);
            return SetState(AuthGuardState.AuthExpired, "offline_grace_expired", "Re-authentication required.");
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Takes _lock, so it waits for any running validation, and that validation cannot later
    /// overwrite the signed-out state.
    /// </summary>
    public async Task ForceLogoutAsync(CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct);
        try
        {
            await _auth.LogoutAsync(ct);
            SetState(AuthGuardState.Unauthenticated, "signed_out", "Signed out.");
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Returns null only when the ping returns null. An UnauthorizedAccessException logs out and
    /// returns AuthExpired, which is non-null, so callers do not fall back to grace. Other
    /// exceptions propagate, and the periodic loop logs them.
    /// </summary>
    private async Task<AuthGuardResult?> TryOnlineValidateInternalAsync(CancellationToken ct)
    {
        DesktopPingResponseDto? ping;
        try
        {
            ping = await _cloud.PingAsync(ct);
        }
        catch (UnauthorizedAccessException)
        {
            _logger.LogWarning("AuthGuard online validation failed with unauthorized/forbidden response. Forcing re-auth.");
            await _auth.LogoutAsync(ct);
            return SetState(AuthGuardState.AuthExpired, "reauth_required", "Session expired. Sign in again.");
        }

        if (ping is null)
        {
            _logger.LogInformation("AuthGuard online validation unavailable; evaluating offline grace.");
            return null;
        }

        // Stored before the entitlement is evaluated, so a reply that blocks on entitlement still
        // renews the offline grace window.
        _snapshot.LastValidatedAtUtc = DateTime.UtcNow;
        _snapshot.LastValidatedUserId = ping.UserId;
        await SaveStateSnapshotAsync(_snapshot, ct);

        var entitlementState = EvaluateEntitlement(ping.Entitlement, ping.Email);
        if (entitlementState is not null)
        {
            return SetState(entitlementState.Value.State, entitlementState.Value.Reason, entitlementState.Value.Message, entitlementState.Value.GraceDaysRemaining, ping.Entitlement);
        }

        return SetState(AuthGuardState.AuthenticatedOnline, "validated_online", $"Signed in as {ping.Email}", entitlement: ping.Entitlement);
    }

    /// <summary>
    /// The window ends OfflineGraceDays after the last validation, and a setting below 1 counts as
    /// 1. For example, with 7 days and a last validation 2.5 days ago, 4.5 days remain, which
    /// rounds up to 5.
    /// </summary>
    private bool CanUseOfflineGrace(out int daysRemaining)
    {
        daysRemaining = 0;
        if (_snapshot.LastValidatedAtUtc is null)
        {
            return false;
        }

        var graceDays = Math.Max(1, _options.OfflineGraceDays);
        var lockAt = _snapshot.LastValidatedAtUtc.Value.AddDays(graceDays);
        var now = DateTime.UtcNow;
        if (now >= lockAt)
        {
            return false;
        }

        daysRemaining = Math.Max(1, (int)Math.Ceiling((lockAt - now).TotalDays));
        return true;
    }

    private AuthGuardResult SetState(
        AuthGuardState state,
        string reason,
        string message,
        int? graceDaysRemaining = null,
        EntitlementStatusDto? entitlement = null)
    {
        // Captured before the overwrite so that the log line can show the transition.
        var fromState = CurrentState;
        CurrentState = state;
        _reason = reason;

        // Used only in the log line; every state not listed, such as AuthExpired or QuotaExceeded,
        // is logged as "blocked".
        var blockingMode = state switch
        {
            AuthGuardState.AuthenticatedOnline => "full",
            AuthGuardState.EntitlementGrace => "grace",
            AuthGuardState.OfflineGrace => "local_only",
            AuthGuardState.Validating => "transient",
            _ => "blocked"
        };

        _logger.LogInformation(
            "auth_event={AuthEvent} from_state={FromState} to_state={ToState} reason_code={ReasonCode} blocking_mode={BlockingMode} grace_days_remaining={GraceDaysRemaining}",
            "guard_transition",
            fromState,
            state,
            reason,
            blockingMode,
            graceDaysRemaining);

        var result = new AuthGuardResult
        {
            State = state,
            Reason = reason,
            Message = message,
            LastValidatedAtUtc = _snapshot.LastValidatedAtUtc,
            GraceDaysRemaining = graceDaysRemaining,
            Entitlement = entitlement
        };

        // Subscribers run synchronously on the caller's thread. When SetState is reached from a
        // public method, _lock is still held while they run.
        StateChanged?.Invoke(result);
        return result;
    }

    /// <summary>
    /// Returns null when the caller should treat the user as normally online: there is no
    /// entitlement, the mode is not "Enforce", or the entitlement is usable and not in a grace
    /// status.
    /// </summary>
    private static (AuthGuardState State, string Reason, string Message, int? GraceDaysRemaining)? EvaluateEntitlement(
        EntitlementStatusDto? entitlement,
        string email)
    {
        if (entitlement is null)
        {
            return null;
        }

        if (!string.Equals(entitlement.EnforcementMode, "Enforce", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // Whole days until the grace end, rounded up and floored at 0; for example, an end 1.2
        // days away gives 2, and an end already passed gives 0. Null when there is no end date.
        var graceDays = entitlement.GraceEndsAtUtc is { } graceEndsAt
            ? Math.Max(0, (int)Math.Ceiling((graceEndsAt - DateTime.UtcNow).TotalDays))
            : (int?)null;

        // A grace status counts only when the entitlement is usable; an unusable one falls through
        // to the failure mapping below.
        if (entitlement.Status is "Grace" or "PastDueGrace" && entitlement.IsUsable)
        {
            var graceMessage = entitlement.UserMessage ?? $"Signed in as {email}. Billing grace is active.";
            return (AuthGuardState.EntitlementGrace, "entitlement_grace", graceMessage, graceDays);
        }

        if (entitlement.IsUsable)
        {
            return null;
        }

        // An unknown or null FailureCode becomes SubscriptionInactive, with the code itself (or
        // "subscription_required") as the reason. This is the only failure branch that carries the
        // grace days.
        var normalized = entitlement.FailureCode switch
        {
            "quota_exceeded" => (AuthGuardState.QuotaExceeded, "quota_exceeded", entitlement.UserMessage ?? "Your plan limit has been reached.", (int?)null),
            "device_limit_exceeded" => (AuthGuardState.DeviceLimitExceeded, "device_limit_exceeded", entitlement.UserMessage ?? "Device limit reached for your plan.", (int?)null),
            _ => (AuthGuardState.SubscriptionInactive, entitlement.FailureCode ?? "subscription_required", entitlement.UserMessage ?? "Choose a TelriRix plan to continue.", graceDays)
        };
        return normalized;
    }

    /// <summary>
    /// Keeps at most one loop running. The interval has a floor of 15 seconds, so a setting of 5
    /// gives 15. PeriodicTimer first ticks after one full interval.
    /// </summary>
    private void EnsureValidationLoop()
    {
        if (_validationLoopTask is { IsCompleted: false })
        {
            return;
        }

        var intervalSeconds = Math.Max(15, _options.AuthValidationIntervalSeconds);
        _validationLoopTask = Task.Run(async () =>
        {
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(intervalSeconds));
            try
            {
                // On cancellation WaitForNextTickAsync throws OperationCanceledException, which
                // the outer catch absorbs. Any other failure from a tick is logged at debug level
                // and the loop goes on.
                while (await timer.WaitForNextTickAsync(_loopCts.Token))
                {
                    try
                    {
                        await ValidateNowAsync(_loopCts.Token);
                    }
                    catch (OperationCanceledException)
                    {
                        return;
                    }
                    catch (Exception ex)
                    {
                        _logger.LogDebug(ex, "AuthGuard periodic validation failed");
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
        }, _loopCts.Token);
    }

    /// <summary>
    /// Any exception while reading, including malformed JSON, yields a fresh snapshot, which loses
    /// the recorded validation time.
    /// </summary>
    private static async Task<AuthGuardStateSnapshot> LoadStateSnapshotAsync(CancellationToken ct)
    {
        try
        {
            if (!File.Exists(StateFilePath))
            {
                return new AuthGuardStateSnapshot();
            }

            await using var stream = File.OpenRead(StateFilePath);
            var snapshot = await JsonSerializer.DeserializeAsync<AuthGuardStateSnapshot>(stream, cancellationToken: ct);
            return snapshot ?? new AuthGuardStateSnapshot();
        }
        catch
        {
            return new AuthGuardStateSnapshot();
        }
    }

    /// <summary>
    /// Creates the folder if needed; File.Create replaces an existing file, and a write failure
    /// propagates to TryOnlineValidateInternalAsync.
    /// </summary>
    private static async Task SaveStateSnapshotAsync(AuthGuardStateSnapshot snapshot, CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(StateFilePath)!);
        await using var stream = File.Create(StateFilePath);
        await JsonSerializer.SerializeAsync(stream, snapshot, cancellationToken: ct);
    }

    /// <summary>
    /// Cancelling _loopCts ends the loop at its next wait or check.
    /// </summary>
    public void Dispose()
    {
        _loopCts.Cancel();
        _loopCts.Dispose();
        _lock.Dispose();
    }
}
