using TelriRix.Application.DTOs;

namespace TelriRix.Desktop.Services;

/// <summary>Sign-in to the program's own cloud and the tokens of the signed-in account.</summary>
public interface IDesktopAuthService
{
    bool IsAuthenticated { get; }
    string? UserId { get; }
    string? Email { get; }
    string DeviceId { get; }
    event Action? AuthStateChanged;
    Task<bool> TryRestoreAsync(CancellationToken ct = default);
    Task<DesktopOperationResponseDto> LoginAsync(string email, string password, CancellationToken ct = default);
    Task<DesktopOperationResponseDto> RegisterAsync(DesktopRegisterRequestDto dto, CancellationToken ct = default);
    Task<DesktopOperationResponseDto> ForgotPasswordAsync(string email, CancellationToken ct = default);
    Task<DesktopOperationResponseDto> ResetPasswordAsync(string email, string token, string password, CancellationToken ct = default);
    Task<DesktopOperationResponseDto> ResendConfirmationAsync(string email, CancellationToken ct = default);
    Task<DesktopOperationResponseDto> ChangePasswordAsync(string currentPassword, string newPassword, CancellationToken ct = default);
    Task<DesktopOperationResponseDto> LoginWithBrowserAsync(CancellationToken ct = default);
    Task LogoutAsync(CancellationToken ct = default);
    Task<string?> GetAccessTokenAsync(CancellationToken ct = default);
}

/// <summary>Keeps the auth snapshot between runs.</summary>
public interface ITokenSecureStore
{
    Task SaveAsync(DesktopAuthSnapshot snapshot, CancellationToken ct = default);
    Task<DesktopAuthSnapshot?> LoadAsync(CancellationToken ct = default);
    Task ClearAsync(CancellationToken ct = default);
    bool HasStoredSnapshot();
}

/// <summary>Decides whether the cloud may be used, from the last ping and the offline grace period.</summary>
public interface IAuthGuardService
{
    AuthGuardState CurrentState { get; }
    bool IsCloudAllowed { get; }
    bool IsLocalOnlyMode { get; }
    string Reason { get; }
    DateTime? LastValidatedAtUtc { get; }
    event Action<AuthGuardResult>? StateChanged;
    Task<AuthGuardResult> InitializeAsync(CancellationToken ct = default);
    Task<AuthGuardResult> ValidateNowAsync(CancellationToken ct = default);
    Task ForceLogoutAsync(CancellationToken ct = default);
}

/// <summary>Uploads the sessions kept only on this desktop once the user is signed in.</summary>
public interface ICloudSessionSyncService
{
    Task<int> SyncLocalSessionsToCloudAsync(string userId, CancellationToken ct = default);
}

/// <summary>Sends the usage waiting in the local outbox to the cloud.</summary>
public interface ICloudUsageSyncService
{
    Task<int> SyncPendingUsageAsync(string userId, CancellationToken ct = default);
}

/// <summary>Checks for, downloads and applies program updates.</summary>
public interface IDesktopUpdateService
{
    event EventHandler<string>? UpdateReady;
    Task<UpdateCheckResult> CheckForUpdateAvailabilityAsync();
    Task<UpdateCheckResult> DownloadAvailableUpdateAsync();
    void ApplyUpdatesAndRestart();
}

/// <summary>Whether updates are downloaded without asking.</summary>
public interface IDesktopUpdatePreferencesService
{
    Task<bool> GetDownloadUpdatesAutomaticallyAsync(CancellationToken ct = default);
    Task SetDownloadUpdatesAutomaticallyAsync(bool enabled, CancellationToken ct = default);
}
