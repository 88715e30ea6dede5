/*
 * Signs a desktop client in and out against a remote HTTP API, either with email and password or
 * with a browser flow that pairs a PKCE challenge with polling, and hands bearer access tokens to
 * the rest of the app. The live session is one in-memory snapshot, persisted to a secure store or
 * a legacy store depending on a configuration flag, and reloaded (with legacy-to-secure migration)
 * on restore. GetAccessTokenAsync is the hub: restore, logout and authenticated posts go through
 * it, and it refreshes near-expiry tokens under a single-permit lock after first adopting any
 * newer token found in the secure store. Requests carry a fresh correlation id, a per-instance id
 * and a device id kept in a file under the user profile, and session changes raise
 * AuthStateChanged.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TelriRix.Application.Configuration;
using TelriRix.Application.DTOs;

namespace TelriRix.Desktop.Services;

/// <summary>
/// Desktop client auth service for email/password and browser-based sign-in via SaaS API.
/// </summary>
public sealed class DesktopAuthService : IDesktopAuthService
{
    /// <summary>
    /// Web defaults match property names case-insensitively and use camelCase, so poll bodies parse
    /// whatever the casing of their keys; only TryDeserialize uses these options.
    /// </summary>
    private static readonly JsonSerializerOptions JsonWebDefaults = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// The device-id file sits in a ".telririx" folder under the user profile and is read and
    /// written only by LoadOrCreateDeviceId.
    /// </summary>
    private static readonly string DeviceIdFilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        ".telririx",
        "device-id");

    private readonly HttpClient _http;
    /// <summary>
    /// Holds snapshots when EnableSecureTokenStore is on; TryAdoptLatestSnapshotAsync and
    /// TryRecoverTokenAfterRefreshFailureAsync read it whatever the flag says.
    /// </summary>
    private readonly ITokenSecureStore _secureStore;
    /// <summary>
    /// Holds snapshots when the secure-store flag is off, and is the migration source and a cleared
    /// copy when it is on.
    /// </summary>
    private readonly DesktopTokenStore _legacyStore;
    private readonly DesktopCloudOptions _cloudOptions;
    private readonly ILogger<DesktopAuthService> _logger;

    /// <summary>
    /// Current session, null when signed out; replaced by login, browser sign-in, restore, adoption
    /// and recovery, but mutated in place by a successful refresh.
    /// </summary>
    private DesktopAuthSnapshot? _snapshot;
    /// <summary>
    /// One permit, so at most one refresh runs at a time; a CurrentCount of zero is also how the
    /// browser flow detects a refresh in progress.
    /// </summary>
    private readonly SemaphoreSlim _refreshLock = new(1, 1);
    /// <summary>
    /// New for each service instance and never persisted; sent as X-App-Instance-ID and logged so
    /// concurrent app instances can be told apart.
    /// </summary>
    private readonly string _appInstanceId = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Read from or written to the device-id file while the object is constructed, so the same
    /// value is reused across runs as long as that file survives; every saved or loaded snapshot is
    /// stamped with it.
    /// </summary>
    private readonly string _deviceId = LoadOrCreateDeviceId();

    public DesktopAuthService(
        HttpClient http,
        IOptions<DesktopCloudOptions> cloudOptions,
        ITokenSecureStore secureStore,
        DesktopTokenStore legacyStore,
        ILogger<DesktopAuthService> logger)
    {
        _http = http;
        _cloudOptions = cloudOptions.Value;
        var baseUrl = _cloudOptions.BaseUrl?.TrimEnd('/') ?? "http://localhost:5000";
        _http.BaseAddress = new Uri($"{baseUrl}/");
        _secureStore = secureStore;
        _legacyStore = legacyStore;
        _logger = logger;
    }

    /// <summary>
    /// True if the in-memory snapshot is valid or either store merely reports a stored snapshot, so
    /// it can be true before TryRestoreAsync runs; the stored snapshot is not validated here.
    /// </summary>
    public bool IsAuthenticated =>
        (_snapshot?.IsValid() ?? false)
        || _secureStore.HasStoredSnapshot()
        || _legacyStore.HasStoredSnapshot();

    /// <summary>
    /// UserId and Email stay null until a snapshot is in memory, even when IsAuthenticated is
    /// already true from a stored snapshot.
    /// </summary>
    public string? UserId => _snapshot?.UserId;

    public string? Email => _snapshot?.Email;

    public string DeviceId => _deviceId;

    public event Action? AuthStateChanged;

    /// <summary>
    /// Restores the session at startup: loads (and possibly migrates) the stored snapshot, then
    /// proves it usable by asking for an access token, which may refresh it. Each path raises
    /// AuthStateChanged, and the failure after loading goes through LogoutAsync so stores are
    /// cleared.
    /// </summary>
    public async Task<bool> TryRestoreAsync(CancellationToken ct = default)
    {
        _snapshot = await LoadSnapshotWithMigrationAsync(ct);
        if (_snapshot is null || !_snapshot.IsValid())
        {
            _logger.LogInformation("Desktop auth restore: no valid token snapshot found.");
            _snapshot = null;
            RaiseChanged();
            return false;
        }

        // _snapshot is set here, so GetAccessTokenAsync skips reloading, adopts any newer stored
        // token and refreshes only when within one minute of expiry; a blank result means refresh
        // and recovery both failed.
        var token = await GetAccessTokenAsync(ct);
        var ok = !string.IsNullOrWhiteSpace(token);
        if (!ok)
        {
            _logger.LogWarning("Desktop auth restore failed: stored token could not be refreshed/validated.");
            // GetAccessTokenAsync may already have cleared local auth; LogoutAsync then finds no
            // token, skips the server call, clears again and raises the event a second time.
            await LogoutAsync(ct);
            return false;
        }

        _logger.LogInformation("Desktop auth restore succeeded for user {UserId}.", _snapshot.UserId);
        RaiseChanged();
        return true;
    }

    /// <summary>
    /// Posts the credentials with the device id and display name, and on success builds, persists
    /// and announces a new snapshot. Any thrown exception, including cancellation of ct or a
    /// malformed success body, is reported as network_error rather than rethrown.
    /// </summary>
    public async Task<DesktopOperationResponseDto> LoginAsync(string email, string password, CancellationToken ct = default)
    {
        try
        {
            var correlationId = CreateCorrelationId();
            using var request = CreateJsonRequest(
                HttpMethod.Post,
                "api/desktop/v1/auth/login",
                new DesktopAuthRequestDto
                {
                    Email = email,
                    Password = password,
                    DeviceId = _deviceId,
                    DeviceName = BuildDeviceDisplayName()
                },
                correlationId);
            using var response = await _http.SendAsync(request, ct);
            if (!response.IsSuccessStatusCode)
            {
                // Prefers the server's own operation response, then its sanitized text body, then
                // this fixed login_failed message.
                return await TryReadOperationResponseAsync(response, "login_failed", "Unable to sign in.", ct)
                    ?? DesktopOperationResponseDto.Fail("login_failed", "Unable to sign in.");
            }

            var dto = await response.Content.ReadFromJsonAsync<DesktopTokenResponseDto>(ct);
            if (dto is null)
                return DesktopOperationResponseDto.Fail("login_failed", "Unable to sign in.");

            // The device id is set here and again by SaveSnapshotAsync, so the persisted snapshot
            // always carries this machine's id.
            _snapshot = new DesktopAuthSnapshot
            {
                AccessToken = dto.AccessToken,
                RefreshToken = dto.RefreshToken,
                AccessTokenExpiresAtUtc = dto.AccessTokenExpiresAtUtc,
                UserId = dto.UserId,
                Email = dto.Email,
                DeviceId = _deviceId
            };

            await SaveSnapshotAsync(_snapshot, ct);
            _logger.LogInformation("Desktop login succeeded for user {UserId}.", _snapshot.UserId);
            RaiseChanged();
            return DesktopOperationResponseDto.Ok();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Desktop login failed");
            return DesktopOperationResponseDto.Fail("network_error", "Unable to reach server.");
        }
    }

    /// <summary>
    /// Unauthenticated posts go through PostOpAsync, where a success-status body that is itself an
    /// operation response is returned as-is, so a 2xx carrying a failure code still reaches the
    /// caller as that failure.
    /// </summary>
    public Task<DesktopOperationResponseDto> RegisterAsync(DesktopRegisterRequestDto dto, CancellationToken ct = default)
        => PostOpAsync("api/desktop/v1/auth/register", dto, ct);

    public Task<DesktopOperationResponseDto> ForgotPasswordAsync(string email, CancellationToken ct = default)
        => PostOpAsync("api/desktop/v1/auth/forgot-password", new DesktopForgotPasswordRequestDto { Email = email }, ct);

    public Task<DesktopOperationResponseDto> ResetPasswordAsync(string email, string token, string password, CancellationToken ct = default)
        => PostOpAsync("api/desktop/v1/auth/reset-password", new DesktopResetPasswordRequestDto { Email = email, Token = token, Password = password }, ct);

    public Task<DesktopOperationResponseDto> ResendConfirmationAsync(string email, CancellationToken ct = default)
        => PostOpAsync("api/desktop/v1/auth/resend-confirmation", new DesktopResendConfirmationRequestDto { Email = email }, ct);

    /// <summary>
    /// Goes through AuthPostOpAsync, which needs a usable access token and may refresh it before
    /// sending; without one the caller gets not_authenticated and nothing is sent.
    /// </summary>
    public Task<DesktopOperationResponseDto> ChangePasswordAsync(string currentPassword, string newPassword, CancellationToken ct = default)
        => AuthPostOpAsync("api/desktop/v1/auth/change-password", new DesktopChangePasswordRequestDto { CurrentPassword = currentPassword, NewPassword = newPassword }, ct);

    /// <summary>
    /// Browser sign-in: sends only a SHA-256 challenge to start a request, opens the returned
    /// verify URL in the system browser, then polls every two seconds with the matching verifier
    /// until tokens arrive, the server rejects the request, too many failures pile up, the deadline
    /// passes or ct is cancelled.
    /// </summary>
    public async Task<DesktopOperationResponseDto> LoginWithBrowserAsync(CancellationToken ct = default)
    {
        // Only checks the refresh lock at the start; the lock is not taken for the rest of the
        // flow.
        if (IsAuthBusyForBrowserFlow())
            return DesktopOperationResponseDto.Fail("auth_busy", "Authentication is already in progress.");

        try
        {
            // 32 random bytes encode to a 43-character base64url verifier; its SHA-256 hash
            // encodes to a 43-character challenge. The verifier stays in this method until the
            // poll requests send it.
            var verifier = GeneratePkceVerifier();
            var challenge = ComputeS256Challenge(verifier);
            // The same correlation id is written into every log line of this flow so one sign-in
            // can be grouped, while each poll request gets its own id in its header.
            var correlationId = CreateCorrelationId();
            _logger.LogInformation(
                "auth_event={AuthEvent} correlation_id={CorrelationId} app_instance_id={AppInstanceId} device_id={DeviceId}",
                "browser_auth_start",
                correlationId,
                _appInstanceId,
                _deviceId);

            using var startRequest = CreateJsonRequest(
                HttpMethod.Post,
                "api/desktop/v1/auth/browser/start",
                new DesktopBrowserAuthStartRequestDto
                {
                    DeviceId = _deviceId,
                    DeviceName = BuildDeviceDisplayName(),
                    CodeChallenge = challenge,
                    CodeChallengeMethod = "S256"
                },
                correlationId);

            using var startResponse = await _http.SendAsync(startRequest, ct);
            if (!startResponse.IsSuccessStatusCode)
                return DesktopOperationResponseDto.Fail("browser_auth_start_failed", "Unable to start browser sign-in.");

            var start = await startResponse.Content.ReadFromJsonAsync<DesktopBrowserAuthStartResponseDto>(ct);
            // Both the request id (needed for polling) and the verify URL (needed for the browser)
            // must be present before a browser is opened.
            if (start is null || string.IsNullOrWhiteSpace(start.RequestId) || string.IsNullOrWhiteSpace(start.VerifyUrl))
                return DesktopOperationResponseDto.Fail("browser_auth_start_failed", "Invalid browser sign-in response.");

            if (!OpenExternalBrowser(start.VerifyUrl))
                return DesktopOperationResponseDto.Fail("browser_open_failed", "Could not open the system browser.");

            _logger.LogInformation(
                "auth_event={AuthEvent} correlation_id={CorrelationId} app_instance_id={AppInstanceId} device_id={DeviceId} request_id={RequestId}",
                "browser_auth_browser_opened",
                correlationId,
                _appInstanceId,
                _deviceId,
                start.RequestId);

            // A server expiry at or before now, including DateTime's default value, is replaced by
            // a five-minute window from now.
            var expiresAt = start.ExpiresAtUtc <= DateTime.UtcNow
                ? DateTime.UtcNow.AddMinutes(5)
                : start.ExpiresAtUtc;
            // Counts failed polls since the last "pending" reply; bad statuses, unreadable bodies
            // and exceptions share it, and whichever failure brings it to eight picks the returned
            // code.
            var transientPollFailures = 0;

            while (DateTime.UtcNow < expiresAt)
            {
                // The delay comes before every poll, including the first, so the user has two
                // seconds before the first check; cancellation during the delay throws and is
                // reported as browser_auth_cancelled.
                ct.ThrowIfCancellationRequested();
                await Task.Delay(TimeSpan.FromSeconds(2), ct);

                try
                {
                    using var pollRequest = CreateJsonRequest(
                        HttpMethod.Post,
                        "api/desktop/v1/auth/browser/poll",
                        new DesktopBrowserAuthPollRequestDto
                        {
                            RequestId = start.RequestId,
                            CodeVerifier = verifier
                        },
                        CreateCorrelationId());

                    using var pollResponse = await _http.SendAsync(pollRequest, ct);
                    // A 401 is terminal: the request expired or the verifier did not match, and
                    // the flow stops at once without retrying.
                    if (pollResponse.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        _logger.LogInformation(
                            "auth_event={AuthEvent} correlation_id={CorrelationId} app_instance_id={AppInstanceId} request_id={RequestId} outcome=expired_or_invalid",
                            "browser_auth_poll_result",
                            correlationId,
                            _appInstanceId,
                            start.RequestId);
                        return DesktopOperationResponseDto.Fail("browser_auth_expired", "Browser sign-in expired. Please try again.");
                    }

                    // Any other error status is treated as temporary; eight of them in a row end
                    // the flow after roughly 16 seconds of two-second waits plus request time.
                    if (!pollResponse.IsSuccessStatusCode)
                    {
                        transientPollFailures++;
                        _logger.LogWarning(
                            "auth_event={AuthEvent} correlation_id={CorrelationId} app_instance_id={AppInstanceId} request_id={RequestId} outcome=http_{StatusCode} transient_failures={TransientFailures}",
                            "browser_auth_poll_result",
                            correlationId,
                            _appInstanceId,
                            start.RequestId,
                            (int)pollResponse.StatusCode,
                            transientPollFailures);

                        if (transientPollFailures >= 8)
                        {
                            return DesktopOperationResponseDto.Fail(
                                "browser_auth_poll_unstable",
                                "Browser sign-in is temporarily unstable. Please try again.");
                        }

                        continue;
                    }

                    // Read once as text so the same body can be tried first as tokens and then as
                    // an operation response.
                    var payload = await pollResponse.Content.ReadAsStringAsync(ct);
                    var token = TryDeserialize<DesktopTokenResponseDto>(payload);
                    // A token response without an access token is not treated as success; the body
                    // is reinterpreted as an operation response instead.
                    if (token is null || string.IsNullOrWhiteSpace(token.AccessToken))
                    {
                        var pollError = TryDeserialize<DesktopOperationResponseDto>(payload);
                        // "pending" means the user has not approved yet; it clears the failure
                        // count so only back-to-back failures can end the flow.
                        if (pollError?.Code == "pending")
                        {
                            transientPollFailures = 0;
                            continue;
                        }

                        // Any other readable operation response ends the flow and is returned
                        // unchanged, whatever its code.
                        if (pollError is not null)
                        {
                            _logger.LogInformation(
                                "auth_event={AuthEvent} correlation_id={CorrelationId} app_instance_id={AppInstanceId} request_id={RequestId} outcome={Outcome} code={Code} message={Message}",
                                "browser_auth_poll_result",
                                correlationId,
                                _appInstanceId,
                                start.RequestId,
                                pollError.Code ?? "error",
                                pollError.Code ?? string.Empty,
                                pollError.Message ?? string.Empty);
                            return pollError;
                        }

                        transientPollFailures++;
                        _logger.LogWarning(
                            "auth_event={AuthEvent} correlation_id={CorrelationId} app_instance_id={AppInstanceId} request_id={RequestId} outcome=invalid_poll_payload transient_failures={TransientFailures}",
                            "browser_auth_poll_result",
                            correlationId,
                            _appInstanceId,
                            start.RequestId,
                            transientPollFailures);

                        if (transientPollFailures >= 8)
                        {
                            return DesktopOperationResponseDto.Fail(
                                "browser_auth_poll_invalid_payload",
                                "Browser sign-in response was invalid. Please try again.");
                        }

                        continue;
                    }

                    // Success replaces the whole snapshot with the polled tokens, persists it and
                    // raises AuthStateChanged before returning.
                    _snapshot = new DesktopAuthSnapshot
                    {
                        AccessToken = token.AccessToken,
                        RefreshToken = token.RefreshToken,
                        AccessTokenExpiresAtUtc = token.AccessTokenExpiresAtUtc,
                        UserId = token.UserId,
                        Email = token.Email,
                        DeviceId = _deviceId
                    };

                    await SaveSnapshotAsync(_snapshot, ct);
                    _logger.LogInformation(
                        "auth_event={AuthEvent} correlation_id={CorrelationId} app_instance_id={AppInstanceId} request_id={RequestId} outcome=success user_id={UserId}",
                        "browser_auth_poll_result",
                        correlationId,
                        _appInstanceId,
                        start.RequestId,
                        _snapshot.UserId);
                    RaiseChanged();
                    return DesktopOperationResponseDto.Ok("Browser sign-in successful.");
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    // Other exceptions, such as network errors, count as temporary and the loop
                    // continues after the next two-second delay.
                    transientPollFailures++;
                    _logger.LogWarning(
                        ex,
                        "auth_event={AuthEvent} correlation_id={CorrelationId} app_instance_id={AppInstanceId} request_id={RequestId} outcome=poll_exception transient_failures={TransientFailures}",
                        "browser_auth_poll_result",
                        correlationId,
                        _appInstanceId,
                        start.RequestId,
                        transientPollFailures);

                    if (transientPollFailures >= 8)
                    {
                        return DesktopOperationResponseDto.Fail(
                            "browser_auth_poll_exception",
                            "Browser sign-in failed due to repeated temporary errors. Please try again.");
                    }
                }
            }

            // Reached when the deadline passes while polls keep returning "pending" or fewer than
            // eight failures.
            return DesktopOperationResponseDto.Fail("browser_auth_timeout", "Timed out waiting for browser sign-in approval.");
        }
        catch (OperationCanceledException)
        {
            return DesktopOperationResponseDto.Fail("browser_auth_cancelled", "Browser sign-in was cancelled.");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Browser desktop sign-in failed.");
            return DesktopOperationResponseDto.Fail("browser_auth_failed", "Unable to complete browser sign-in.");
        }
    }

    /// <summary>
    /// Best-effort server sign-out followed by unconditional local clearing. Fetching the token may
    /// itself refresh or clear the session; every error from the remote part, cancellation
    /// included, is swallowed so the local state is still cleared.
    /// </summary>
    public async Task LogoutAsync(CancellationToken ct = default)
    {
        try
        {
            var token = await GetAccessTokenAsync(ct);
            if (!string.IsNullOrWhiteSpace(token))
            {
                var correlationId = CreateCorrelationId();
                using var req = new HttpRequestMessage(HttpMethod.Post, "api/desktop/v1/auth/logout");
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                req.Headers.TryAddWithoutValidation("X-Correlation-ID", correlationId);
                req.Headers.TryAddWithoutValidation("X-App-Instance-ID", _appInstanceId);
                req.Headers.TryAddWithoutValidation("X-Device-ID", _deviceId);
                // The response status is not inspected; only the attempt matters before local
                // state is dropped.
                _ = await _http.SendAsync(req, ct);
            }
        }
        catch
        {
            // ignore remote logout failures
        }

        // Runs whatever happened remotely: memory and both stores are emptied and listeners are
        // notified.
        _snapshot = null;
        await _secureStore.ClearAsync(ct);
        await _legacyStore.ClearAsync();
        RaiseChanged();
    }

    /// <summary>
    /// Returns a token, refreshing only when it expires within one minute. A lock-free fast path
    /// serves fresh tokens; the slow path takes the lock and re-checks before refreshing. Example:
    /// expiry 10:00:30 at 10:00:00 is inside the one-minute margin and triggers a refresh, while
    /// 10:01:30 is returned as-is.
    /// </summary>
    public async Task<string?> GetAccessTokenAsync(CancellationToken ct = default)
    {
        // Loads lazily on first use, so callers need not run TryRestoreAsync first.
        if (_snapshot is null)
        {
            _snapshot = await LoadSnapshotWithMigrationAsync(ct);
            if (_snapshot is null || !_snapshot.IsValid())
                return null;
        }

        // Adopting a newer stored token first can make the expiry check below pass and avoid a
        // refresh call entirely.
        await TryAdoptLatestSnapshotAsync(ct);

        // Desktop login token has a longer lifetime; do not force refresh until near expiry.
        if (_snapshot.AccessTokenExpiresAtUtc > DateTime.UtcNow.AddMinutes(1))
            return _snapshot.AccessToken;

        // Callers that arrive while a refresh runs wait here and then re-check instead of
        // refreshing again.
        await _refreshLock.WaitAsync(ct);
        try
        {
            // The previous lock holder may already have refreshed; it mutated the shared snapshot
            // in place and saved it, so this re-check returns that new token instead of spending
            // the refresh token a second time.
            await TryAdoptLatestSnapshotAsync(ct);
            if (_snapshot is null)
                return null;
            if (_snapshot.AccessTokenExpiresAtUtc > DateTime.UtcNow.AddMinutes(1))
                return _snapshot.AccessToken;

            try
            {
                var correlationId = CreateCorrelationId();
                _logger.LogInformation(
                    "auth_event={AuthEvent} correlation_id={CorrelationId} user_id={UserId} app_instance_id={AppInstanceId}",
                    "refresh_attempt",
                    correlationId,
                    _snapshot?.UserId,
                    _appInstanceId);

                using var request = CreateJsonRequest(
                    HttpMethod.Post,
                    "api/desktop/v1/auth/refresh",
                    new DesktopRefreshRequestDto
                    {
                        RefreshToken = _snapshot.RefreshToken,
                        DeviceId = _deviceId
                    },
                    correlationId);
                using var response = await _http.SendAsync(request, ct);
                if (!response.IsSuccessStatusCode)
                {
                    _logger.LogWarning("Desktop token refresh failed with status {StatusCode}.", (int)response.StatusCode);

                    // The secure store may hold a token with a later expiry than memory; if either
                    // one still has more than five seconds left, it is returned instead of
                    // clearing auth.
                    var recoveredToken = await TryRecoverTokenAfterRefreshFailureAsync(ct);
                    if (!string.IsNullOrWhiteSpace(recoveredToken))
                    {
                        _logger.LogInformation(
                            "auth_event={AuthEvent} outcome=recovered_from_persisted_snapshot correlation_id={CorrelationId} app_instance_id={AppInstanceId}",
                            "refresh_retry",
                            correlationId,
                            _appInstanceId);
                        return recoveredToken;
                    }

                    // Never clear auth on transient network/server failures when access token is still usable.
                    if (_snapshot.AccessTokenExpiresAtUtc > DateTime.UtcNow.AddSeconds(5))
                    {
                        _logger.LogInformation(
                            "auth_event={AuthEvent} outcome=used_near_expiry_access_token correlation_id={CorrelationId} app_instance_id={AppInstanceId}",
                            "refresh_retry",
                            correlationId,
                            _appInstanceId);
                        return _snapshot.AccessToken;
                    }

                    // Reached only when refresh failed and the best available token has five
                    // seconds or less left; both stores are emptied and listeners are told the
                    // user is signed out.
                    await ClearStaleLocalAuthAsync();
                    _logger.LogWarning(
                        "auth_event={AuthEvent} outcome=cleared_stale_auth correlation_id={CorrelationId} app_instance_id={AppInstanceId}",
                        "refresh_terminal_failure",
                        correlationId,
                        _appInstanceId);
                    return null;
                }

                // A JSON null body returns no token but keeps the current snapshot and stores; a
                // malformed body throws and takes the catch path below.
                var dto = await response.Content.ReadFromJsonAsync<DesktopTokenResponseDto>(ct);
                if (dto is null)
                    return null;

                // Updated in place rather than replaced, so every holder of this snapshot object,
                // including callers waiting on the lock, sees the new tokens.
                _snapshot.AccessToken = dto.AccessToken;
                _snapshot.RefreshToken = dto.RefreshToken;
                _snapshot.AccessTokenExpiresAtUtc = dto.AccessTokenExpiresAtUtc;
                _snapshot.UserId = dto.UserId;
                _snapshot.Email = dto.Email;
                _snapshot.DeviceId = _deviceId;
                await SaveSnapshotAsync(_snapshot, ct);

                _logger.LogInformation("Desktop token refresh succeeded for user {UserId}.", _snapshot.UserId);
                _logger.LogInformation(
                    "auth_event={AuthEvent} outcome=success correlation_id={CorrelationId} user_id={UserId} app_instance_id={AppInstanceId}",
                    "refresh_result",
                    correlationId,
                    _snapshot.UserId,
                    _appInstanceId);
                RaiseChanged();
                return _snapshot.AccessToken;
            }
            catch
            {
                // A thrown refresh, from the network or from bad JSON, gets the same recovery
                // attempt as a non-success status. If that finds nothing usable and the current
                // token has five seconds or less left, local auth is cleared.
                var recoveredToken = await TryRecoverTokenAfterRefreshFailureAsync(ct);
                if (!string.IsNullOrWhiteSpace(recoveredToken))
                    return recoveredToken;

                if (_snapshot is not null && _snapshot.AccessTokenExpiresAtUtc > DateTime.UtcNow.AddSeconds(5))
                    return _snapshot.AccessToken;

                await ClearStaleLocalAuthAsync();
                _logger.LogWarning(
                    "auth_event={AuthEvent} outcome=exception_clear_stale_auth app_instance_id={AppInstanceId}",
                    "refresh_terminal_failure",
                    _appInstanceId);
                return null;
            }
        }
        finally
        {
            // Released in finally, so early returns and exceptions inside the locked section
            // cannot leave the lock held and block every later refresh and browser sign-in.
            _refreshLock.Release();
        }
    }

    /// <summary>
    /// Replaces the in-memory snapshot only when the valid stored one expires more than one second
    /// later: against 10:00:00 in memory, a stored 10:00:01 is ignored and 10:00:02 is adopted. It
    /// does nothing while no snapshot is in memory.
    /// </summary>
    private async Task TryAdoptLatestSnapshotAsync(CancellationToken ct)
    {
        var stored = await _secureStore.LoadAsync(ct);
        if (stored is null || !stored.IsValid() || _snapshot is null)
            return;

        if (stored.AccessTokenExpiresAtUtc > _snapshot.AccessTokenExpiresAtUtc.AddSeconds(1))
        {
            _snapshot = stored;
            _logger.LogDebug("Desktop auth snapshot adopted newer persisted token for user {UserId}.", _snapshot.UserId);
        }
    }

    /// <summary>
    /// Picks the stored snapshot when its expiry is equal or later (no one-second margin here),
    /// otherwise keeps memory, then returns that snapshot's token only if it has more than five
    /// seconds left.
    /// </summary>
    private async Task<string?> TryRecoverTokenAfterRefreshFailureAsync(CancellationToken ct)
    {
        var stored = await _secureStore.LoadAsync(ct);
        if (stored is null || !stored.IsValid())
            return null;

        if (_snapshot is null || stored.AccessTokenExpiresAtUtc >= _snapshot.AccessTokenExpiresAtUtc)
            _snapshot = stored;

        if (_snapshot.AccessTokenExpiresAtUtc > DateTime.UtcNow.AddSeconds(5))
        {
            _logger.LogDebug("Desktop auth recovered token from persisted snapshot after refresh failure.");
            return _snapshot.AccessToken;
        }

        return null;
    }

    /// <summary>
    /// The store clears get no cancellation token from the caller, so a cancelled request does not
    /// interrupt them.
    /// </summary>
    private async Task ClearStaleLocalAuthAsync()
    {
        _snapshot = null;
        await _secureStore.ClearAsync();
        await _legacyStore.ClearAsync();
        _logger.LogWarning("Desktop auth snapshot cleared after unrecoverable token refresh failure. Re-login required.");
        RaiseChanged();
    }

    /// <summary>
    /// With the secure store enabled the snapshot goes there and the legacy copy is removed,
    /// leaving one persisted copy; otherwise only the legacy store is written and the secure store
    /// is left as it is.
    /// </summary>
    private async Task SaveSnapshotAsync(DesktopAuthSnapshot snapshot, CancellationToken ct)
    {
        snapshot.DeviceId = _deviceId;
        if (_cloudOptions.EnableSecureTokenStore)
        {
            await _secureStore.SaveAsync(snapshot, ct);
            await _legacyStore.ClearAsync();
            return;
        }

        await _legacyStore.SaveAsync(snapshot, ct);
    }

    /// <summary>
    /// With the secure store enabled: a valid secure snapshot wins, an unreadable or invalid one is
    /// deleted, and a valid legacy snapshot is moved into the secure store. With it disabled the
    /// legacy snapshot is returned unvalidated, and callers check IsValid themselves.
    /// </summary>
    private async Task<DesktopAuthSnapshot?> LoadSnapshotWithMigrationAsync(CancellationToken ct)
    {
        if (_cloudOptions.EnableSecureTokenStore)
        {
            // Captured before loading so a snapshot that exists but fails to load or validate can
            // be told apart from no snapshot at all.
            var hadSecureSnapshot = _secureStore.HasStoredSnapshot();
            var secure = await _secureStore.LoadAsync(ct);
            if (secure is not null && secure.IsValid())
            {
                secure.DeviceId = _deviceId;
                return secure;
            }

            if (hadSecureSnapshot)
            {
                _logger.LogWarning("Secure auth snapshot was unreadable or invalid; clearing secure snapshot and attempting legacy recovery.");
                await _secureStore.ClearAsync(ct);
            }

            var legacy = await _legacyStore.LoadAsync(ct);
            if (legacy is not null && legacy.IsValid())
            {
                legacy.DeviceId = _deviceId;
                // Saved before the legacy copy is cleared, so if saving throws the legacy snapshot
                // is still there for the next attempt.
                await _secureStore.SaveAsync(legacy, ct);
                await _legacyStore.ClearAsync();
                _logger.LogInformation("Migrated desktop auth snapshot from legacy store to secure store.");
                _logger.LogInformation(
                    "auth_event={AuthEvent} from=legacy to=secure app_instance_id={AppInstanceId}",
                    "snapshot_migrate",
                    _appInstanceId);
                return legacy;
            }

            return null;
        }

        var snapshot = await _legacyStore.LoadAsync(ct);
        if (snapshot is not null)
            snapshot.DeviceId = _deviceId;
        return snapshot;
    }

    /// <summary>
    /// Sends an unauthenticated JSON post and maps the outcome to an operation response;
    /// exceptions, cancellation included, become network_error.
    /// </summary>
    private async Task<DesktopOperationResponseDto> PostOpAsync<T>(string path, T dto, CancellationToken ct)
    {
        try
        {
            var correlationId = CreateCorrelationId();
            using var request = CreateJsonRequest(HttpMethod.Post, path, dto, correlationId);
            using var response = await _http.SendAsync(request, ct);
            if (!response.IsSuccessStatusCode)
            {
                return await TryReadOperationResponseAsync(response, "request_failed", "Request failed.", ct)
                    ?? DesktopOperationResponseDto.Fail("request_failed", "Request failed.");
            }

            // On success, a parsed operation response is returned as-is, a non-empty text body
            // becomes a request_failed result with that text, and an empty body yields null, which
            // becomes Ok().
            return await TryReadOperationResponseAsync(response, null, null, ct)
                ?? DesktopOperationResponseDto.Ok();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Desktop auth request failed: {Path}", path);
            return DesktopOperationResponseDto.Fail("network_error", "Unable to reach server.");
        }
    }

    /// <summary>
    /// Same mapping as PostOpAsync but sends a bearer token first obtained from
    /// GetAccessTokenAsync; the request is built by hand to add the Authorization header next to
    /// the same three tracing headers.
    /// </summary>
    private async Task<DesktopOperationResponseDto> AuthPostOpAsync<T>(string path, T dto, CancellationToken ct)
    {
        try
        {
            var accessToken = await GetAccessTokenAsync(ct);
            if (string.IsNullOrWhiteSpace(accessToken))
                return DesktopOperationResponseDto.Fail("not_authenticated", "You are not signed in.");

            var correlationId = CreateCorrelationId();
            using var request = new HttpRequestMessage(HttpMethod.Post, path)
            {
                Content = JsonContent.Create(dto)
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            request.Headers.TryAddWithoutValidation("X-Correlation-ID", correlationId);
            request.Headers.TryAddWithoutValidation("X-App-Instance-ID", _appInstanceId);
            request.Headers.TryAddWithoutValidation("X-Device-ID", _deviceId);

            var response = await _http.SendAsync(request, ct);
            if (!response.IsSuccessStatusCode)
            {
                return await TryReadOperationResponseAsync(response, "request_failed", "Request failed.", ct)
                    ?? DesktopOperationResponseDto.Fail("request_failed", "Request failed.");
            }

            return await TryReadOperationResponseAsync(response, null, null, ct)
                ?? DesktopOperationResponseDto.Ok();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Desktop auth request failed: {Path}", path);
            return DesktopOperationResponseDto.Fail("network_error", "Unable to reach server.");
        }
    }

    /// <summary>
    /// Turns a response body into an operation response: JSON first, then sanitized raw text, then
    /// the fallbacks. SendAsync without a completion option buffers the body, so the second read
    /// after a failed JSON parse still sees it.
    /// </summary>
    private async Task<DesktopOperationResponseDto?> TryReadOperationResponseAsync(
        HttpResponseMessage response,
        string? fallbackCode,
        string? fallbackMessage,
        CancellationToken ct)
    {
        try
        {
            var parsed = await response.Content.ReadFromJsonAsync<DesktopOperationResponseDto>(ct);
            if (parsed is not null)
                return parsed;
        }
        catch (JsonException)
        {
            // Non-JSON response body; fallback below.
        }
        catch (ObjectDisposedException)
        {
        }

        // A non-JSON body such as a plain error page ends up here as text and is shown only if
        // SanitizeServerMessage accepts it.
        var raw = await response.Content.ReadAsStringAsync(ct);
        if (!string.IsNullOrWhiteSpace(raw))
        {
            var sanitized = SanitizeServerMessage(raw, fallbackMessage ?? "Request failed.");
            return DesktopOperationResponseDto.Fail(fallbackCode ?? "request_failed", sanitized);
        }

        // Passing both fallbacks as null means an empty body is not an error, and null lets the
        // caller substitute success.
        return fallbackCode is null && fallbackMessage is null
            ? null
            : DesktopOperationResponseDto.Fail(fallbackCode ?? "request_failed", fallbackMessage ?? "Request failed.");
    }

    /// <summary>
    /// Returns the trimmed server text for display unless it is blank, looks like a stack trace or
    /// exception dump, or exceeds 240 characters, in which case the fallback is shown. A
    /// 241-character body gives the fallback; "Email already registered." passes unchanged.
    /// </summary>
    private static string SanitizeServerMessage(string rawMessage, string fallbackMessage)
    {
        var trimmed = rawMessage.Trim();
        if (string.IsNullOrWhiteSpace(trimmed))
            return fallbackMessage;

        // Avoid dumping stack traces or framework diagnostics into UI dialogs.
        if (trimmed.Contains("\n   at ", StringComparison.Ordinal) ||
            trimmed.Contains("\r\n   at ", StringComparison.Ordinal) ||
            trimmed.Contains("Exception:", StringComparison.OrdinalIgnoreCase) ||
            trimmed.Contains("--- End of stack trace", StringComparison.OrdinalIgnoreCase))
        {
            return fallbackMessage;
        }

        if (trimmed.Length > 240)
            return fallbackMessage;

        return trimmed;
    }

    /// <summary>
    /// Handlers run synchronously on the calling thread before the auth method continues.
    /// </summary>
    private void RaiseChanged() => AuthStateChanged?.Invoke();

    /// <summary>
    /// Returns null for blank text or JSON that fails to parse; only JsonException is caught, so
    /// other exception types still propagate.
    /// </summary>
    private static T? TryDeserialize<T>(string? raw) where T : class
    {
        if (string.IsNullOrWhiteSpace(raw))
            return null;

        try
        {
            return JsonSerializer.Deserialize<T>(raw, JsonWebDefaults);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// 32 lowercase hex characters with no dashes.
    /// </summary>
    private static string CreateCorrelationId()
        => Guid.NewGuid().ToString("N");

    /// <summary>
    /// JsonContent serializes with web defaults (camelCase). The caller owns the returned message
    /// and disposes it with using.
    /// </summary>
    private HttpRequestMessage CreateJsonRequest<T>(HttpMethod method, string path, T payload, string correlationId)
    {
        var request = new HttpRequestMessage(method, path)
        {
            Content = JsonContent.Create(payload)
        };
        request.Headers.TryAddWithoutValidation("X-Correlation-ID", correlationId);
        request.Headers.TryAddWithoutValidation("X-App-Instance-ID", _appInstanceId);
        request.Headers.TryAddWithoutValidation("X-Device-ID", _deviceId);
        return request;
    }

    /// <summary>
    /// A missing, blank or unreadable file leads to a new id, but write errors are not caught, so a
    /// failure to create the folder or file throws out of the constructor. New ids are 16 GUID
    /// bytes as 32 lowercase hex characters.
    /// </summary>
    private static string LoadOrCreateDeviceId()
    {
        try
        {
            if (File.Exists(DeviceIdFilePath))
            {
                var existing = File.ReadAllText(DeviceIdFilePath).Trim();
                if (!string.IsNullOrWhiteSpace(existing))
                    return existing;
            }
        }
        catch
        {
            // ignore and regenerate
        }

        var generated = Convert.ToHexString(Guid.NewGuid().ToByteArray()).ToLowerInvariant();
        // The path always has a parent directory, so the null-forgiving operator holds;
        // CreateDirectory does nothing when the folder exists.
        Directory.CreateDirectory(Path.GetDirectoryName(DeviceIdFilePath)!);
        File.WriteAllText(DeviceIdFilePath, generated);
        return generated;
    }

    /// <summary>
    /// Produces "machine-name (OS description)", sent to the server as the device's display name.
    /// </summary>
    private static string BuildDeviceDisplayName()
        => $"{Environment.MachineName} ({System.Runtime.InteropServices.RuntimeInformation.OSDescription})";

    /// <summary>
    /// True only while a refresh holds the lock.
    /// </summary>
    private bool IsAuthBusyForBrowserFlow()
        => _refreshLock.CurrentCount == 0;

    private static string GeneratePkceVerifier()
        => Base64UrlEncode(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));

    private static string ComputeS256Challenge(string verifier)
        => Base64UrlEncode(System.Security.Cryptography.SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));

    /// <summary>
    /// Base64url without padding: '+' becomes '-', '/' becomes '_', trailing '=' is dropped; 32
    /// bytes give 44 base64 characters with one '=' and so 43 here.
    /// </summary>
    private static string Base64UrlEncode(byte[] bytes)
        => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Launches only absolute http or https URLs through the operating system's default handler;
    /// any other scheme, a relative URL or a launch failure returns false without throwing.
    /// </summary>
    private static bool OpenExternalBrowser(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
            return false;

        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = uri.AbsoluteUri,
                UseShellExecute = true
            });
            return true;
        }
        catch
        {
            return false;
        }
    }
}
