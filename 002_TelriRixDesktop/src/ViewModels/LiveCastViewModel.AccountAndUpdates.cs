/*
 * Handles the account side of the live-cast view model: device seats, announcements, support info
 * and desktop updates. Auth guard results arrive through OnAuthGuardStateChanged or
 * ReconnectNowAsync, and both pass them to ApplyAuthGuardState. That method sets the cloud flag,
 * the badge, the banner and the sign-in gate. When cloud use turns on,
 * ReloadUserScopedDesktopStateAsync reloads the account's data, with bootstrap and session as well
 * if the desktop had been waiting for a device seat. Startup checks, manual checks and downloads
 * share UpdateCheckToastKey and each has its own busy flag. Device-list operations share
 * IsAuthDevicesLoading as their guard against overlapping.
 */
using System.ComponentModel;
using System.Reflection;
using Avalonia;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Material.Icons;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TelriRix.Application.DTOs;
using TelriRix.Application.Services;
using TelriRix.Desktop.Services;
using TelriRix.Domain.Entities;

namespace TelriRix.Desktop.ViewModels;

public partial class LiveCastViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Reads the stored auto-download choice into DownloadUpdatesAutomatically.
    /// _isLoadingUpdatePreferences is true only while that value is assigned, and the finally
    /// clears it even when the read throws. A failed read is only logged, so the property keeps its
    /// earlier value.
    /// </summary>
    private async Task LoadUpdatePreferencesAsync()
    {
        if (_updatePreferencesService == null)
        {
            return;
        }

        _isLoadingUpdatePreferences = true;
        try
        {
            var enabled = await _updatePreferencesService.GetDownloadUpdatesAutomaticallyAsync();
            DownloadUpdatesAutomatically = enabled;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load desktop update preferences");
        }
        finally
        {
            _isLoadingUpdatePreferences = false;
        }
    }

    /// <summary>
    /// With no preferences service this does nothing. A failed save is only logged, so the property
    /// shown in the UI and the stored value can then differ until the next successful save.
    /// </summary>
    private async Task SaveDownloadUpdatesAutomaticallyAsync(bool enabled)
    {
        if (_updatePreferencesService == null)
        {
            return;
        }

        try
        {
            await _updatePreferencesService.SetDownloadUpdatesAutomaticallyAsync(enabled);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to save desktop update preference");
        }
    }

    /// <summary>
    /// Asks the update service once and lets DetermineStartupUpdateAction choose one of four
    /// outcomes from the status and the auto-download choice. Errors go to the status bar and are
    /// never shown as toasts. Any exception, from the check or from the download, ends in the same
    /// generic status message.
    /// </summary>
    private async Task CheckForUpdatesOnStartupAsync()
    {
        if (_updateService == null)
        {
            return;
        }

        try
        {
            var result = await _updateService.CheckForUpdateAvailabilityAsync();
            switch (DetermineStartupUpdateAction(result.Status, DownloadUpdatesAutomatically))
            {
                case StartupUpdateAction.Download:
                    // Only Failed and SkippedNotInstalled are handled after the download. Any
                    // other status, including a completed download, changes nothing in this
                    // method.
                    var downloadResult = await _updateService.DownloadAvailableUpdateAsync();
                    if (downloadResult.Status == UpdateCheckStatus.Failed)
                    {
                        StatusMessage = downloadResult.ErrorMessage ?? "Update download failed.";
                    }
                    else if (downloadResult.Status == UpdateCheckStatus.SkippedNotInstalled)
                    {
                        _logger.LogInformation("Startup update download skipped because this build is not installed");
                    }
                    break;
                case StartupUpdateAction.ShowAvailable:
                    ShowUpdateAvailable(result.Version);
                    break;
                case StartupUpdateAction.ReportFailure:
                    StatusMessage = result.ErrorMessage ?? "Update check failed.";
                    break;
                default:
                    break;
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Startup update check failed");
            StatusMessage = "Update check failed.";
        }
    }

    /// <summary>
    /// A pure mapping that can be called without an instance. For example, UpdateAvailable with
    /// auto-download on gives Download and with it off gives ShowAvailable. Failed gives
    /// ReportFailure whatever the flag is, and UpToDate or SkippedNotInstalled gives None. The
    /// guarded arm must come before the unguarded UpdateAvailable arm, because switch arms are
    /// tried in order.
    /// </summary>
    internal static StartupUpdateAction DetermineStartupUpdateAction(
        UpdateCheckStatus status,
        bool downloadUpdatesAutomatically)
        => status switch
        {
            UpdateCheckStatus.UpdateAvailable when downloadUpdatesAutomatically => StartupUpdateAction.Download,
            UpdateCheckStatus.UpdateAvailable => StartupUpdateAction.ShowAvailable,
            UpdateCheckStatus.Failed => StartupUpdateAction.ReportFailure,
            _ => StartupUpdateAction.None
        };

    /// <summary>
    /// A missing client or a null bootstrap leaves the UI as it is. Exceptions from
    /// GetBootstrapAsync are not caught here and reach the caller. A null entitlement keeps the
    /// entitlement already shown.
    /// </summary>
    private async Task TryApplyCloudBootstrapAsync()
    {
        if (_cloudApiClient is null)
        {
            return;
        }

        var bootstrap = await _cloudApiClient.GetBootstrapAsync();
        if (bootstrap is null)
        {
            return;
        }

        // The property writes are queued to the UI thread. The log call below can run before they
        // have been applied.
        Dispatcher.UIThread.Post(() =>
        {
            AuthEmail = bootstrap.Email;
            AccountEntitlement = bootstrap.Entitlement ?? AccountEntitlement;
            IsCurrentUserAdmin = bootstrap.IsAdmin;
            StatusMessage = $"Signed in as {bootstrap.Email}";
            IsCloudActionsEnabled = true;
            IsAuthStatusBannerVisible = false;
            AuthStatusBadgeText = "Online";
            RefreshSupportInfoProperties();
            // The announcement is applied at most once for this view model. Later bootstraps, for
            // example after a reconnect, never show or clear the banner again.
            if (!_hasCheckedStartupAnnouncement)
            {
                _hasCheckedStartupAnnouncement = true;
                ApplyStartupAnnouncement(bootstrap.ActiveAnnouncement);
            }
        });

        _logger.LogInformation(
            "Desktop bootstrap applied. User={Email}, IsAdmin={IsAdmin}",
            bootstrap.Email,
            bootstrap.IsAdmin);
    }

    /// <summary>
    /// Shows a banner only for an announcement that has a non-empty id, a non-blank title and a
    /// non-blank message, and that has not been dismissed. Every other case clears the title, the
    /// message and _activeAnnouncementId, so a later dismissal has nothing to record.
    /// </summary>
    private void ApplyStartupAnnouncement(DesktopAnnouncementDto? announcement)
    {
        if (announcement is null
            || announcement.Id == Guid.Empty
            || string.IsNullOrWhiteSpace(announcement.Title)
            || string.IsNullOrWhiteSpace(announcement.Message)
            || _dismissedAnnouncementIds.Contains(announcement.Id))
        {
            _activeAnnouncementId = null;
            IsAnnouncementBannerVisible = false;
            AnnouncementTitle = string.Empty;
            AnnouncementMessage = string.Empty;
            return;
        }

        _activeAnnouncementId = announcement.Id;
        AnnouncementTitle = announcement.Title.Trim();
        AnnouncementMessage = announcement.Message.Trim();
        IsAnnouncementBannerVisible = true;
    }

    [RelayCommand]
    private void DismissAnnouncementBanner()
    {
        // Recording the id lets ApplyStartupAnnouncement reject the same announcement if it is
        // offered again. With no active id, the banner is only hidden.
        if (_activeAnnouncementId is { } announcementId)
        {
            _dismissedAnnouncementIds.Add(announcementId);
        }
        IsAnnouncementBannerVisible = false;
    }

    [RelayCommand]
    private void OpenSupportCenter()
    {
        // OpenExternalUrl returns false when the link cannot be opened. The four link commands
        // then report that in the status bar, each with its own wording.
        if (!OpenExternalUrl(_publicWebOptions.SupportUrl, "support center"))
        {
            StatusMessage = "Unable to open support center.";
        }
    }

    [RelayCommand]
    private void OpenDocumentation()
    {
        if (!OpenExternalUrl(_publicWebOptions.DocsUrl, "documentation"))
        {
            StatusMessage = "Unable to open documentation.";
        }
    }

    [RelayCommand]
    private void OpenFeedbackForm()
    {
        if (!OpenExternalUrl(_publicWebOptions.FeedbackUrl, "feedback form"))
        {
            StatusMessage = "Unable to open feedback form.";
        }
    }

    [RelayCommand]
    private void OpenPrivacyPolicy()
    {
        if (!OpenExternalUrl(_publicWebOptions.PrivacyUrl, "privacy policy"))
        {
            StatusMessage = "Unable to open privacy policy.";
        }
    }

    /// <summary>
    /// Notifies bindings that the computed support properties have changed, so they read them
    /// again. SupportInfoText is included so the copied text follows the new device, user and email
    /// values.
    /// </summary>
    private void RefreshSupportInfoProperties()
    {
        OnPropertyChanged(nameof(SupportDeviceId));
        OnPropertyChanged(nameof(SupportUserId));
        OnPropertyChanged(nameof(SupportEmail));
        OnPropertyChanged(nameof(SupportDiagnosticsStatus));
        OnPropertyChanged(nameof(SupportInfoText));
    }

    private string BuildSupportInfoText()
    {
        // The timestamp uses UTC in the round-trip "O" format. The cloud mode falls back to
        // "Unknown" when there is no guard service.
        var lines = new[]
        {
            "VerseRelay support info",
            $"Generated: {DateTimeOffset.UtcNow:O}",
            $"App version: {SupportAppVersion}",
            $"Platform: {SupportPlatform}",
            $"Device ID: {SupportDeviceId}",
            $"User ID: {SupportUserId}",
            $"Email: {SupportEmail}",
            $"Cloud mode: {_authGuardService?.CurrentState.ToString() ?? "Unknown"}",
            $"STT provider: {SttProvider}",
            $"Selected Bible version: {SelectedVersionId}",
            $"Diagnostics improvement: {SupportDiagnosticsStatus}",
            "Content samples: not included"
        };

        // The lines are joined with the platform's own newline, so the text pastes as separate
        // lines on each OS.
        return string.Join(Environment.NewLine, lines);
    }

    private static string ResolveAppVersion()
    {
        // The informational version comes first and can carry a "+metadata" suffix, which
        // NormalizeReleaseVersion later strips. Next comes the assembly version cut to three
        // parts, so a four-part version keeps only major.minor.build. The last fallback is
        // "Unknown".
        var informationalVersion = System.Reflection.Assembly
            .GetEntryAssembly()?
            .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?
            .InformationalVersion;

        return informationalVersion
            ?? System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3)
            ?? "Unknown";
    }

    [RelayCommand]
    private void OpenAccountCenterFromProfile()
    {
        // The second argument is the mode string that OpenAuthShellPage receives along with the
        // path.
        OpenAuthShellPage("/account-center", "devices");
    }

    [RelayCommand]
    private async Task ShowDeviceManagementFromProfileAsync()
    {
        OpenAuthShellPage("/account-center?tab=devices", "devices");
        await Task.CompletedTask;
    }

    [RelayCommand]
    private async Task OpenDeviceManagementAsync()
    {
        OpenAuthShellPage("/account-center?tab=devices", "devices");
        await Task.CompletedTask;
    }

    [RelayCommand]
    private async Task RefreshAuthDevicesAsync()
    {
        // The user-triggered refresh asks for the longer failure message that suggests signing in
        // on an authorized device.
        await RefreshAuthDevicesCoreAsync(includeUnauthorizedHint: true);
    }

    [RelayCommand]
    private async Task RevokeAuthDeviceAsync(DesktopDeviceDto? device)
    {
        // The flag check makes a revoke do nothing while any device load or change is running.
        if (device is null || _cloudApiClient is null || IsAuthDevicesLoading)
        {
            return;
        }

        IsAuthDevicesLoading = true;
        try
        {
            var result = await _cloudApiClient.RevokeDeviceAsync(
                device.DeviceId,
                reason: "user_revoked_from_desktop");

            if (result?.Success == true)
            {
                IsAuthStatusError = false;
                AuthStatusMessage = result.Message
                    ?? $"Revoked device '{device.DisplayName ?? ShortDeviceId(device.DeviceId)}'.";
                // Cleared before the refresh for the same reason as in
                // ReplaceAuthDeviceWithCurrentAsync. The finally sets it false again afterwards.
                IsAuthDevicesLoading = false;
                await RefreshAuthDevicesCoreAsync(includeUnauthorizedHint: false);
                // A desktop without a seat takes the one freed at its check.
                if (!IsCloudActionsEnabled)
                    await ReconnectNowAsync();
            }
            else
            {
                IsAuthStatusError = true;
                // Both a null response and an unsuccessful one land here. Only a successful result
                // reloads the list.
                AuthStatusMessage = result?.Message ?? "Unable to revoke device.";
            }
        }
        finally
        {
            IsAuthDevicesLoading = false;
        }
    }

    [RelayCommand]
    private async Task ReplaceAuthDeviceWithCurrentAsync(DesktopDeviceDto? device)
    {
        if (device is null || _cloudApiClient is null || _desktopAuthService is null || IsAuthDevicesLoading)
        {
            return;
        }

        // Replacing this desktop with itself is refused before any request is sent.
        if (device.IsCurrentDevice)
        {
            IsAuthStatusError = true;
            AuthStatusMessage = "Selected device is already this device.";
            return;
        }

        IsAuthDevicesLoading = true;
        try
        {
            // Sends the old device id, this desktop's device id and the machine name, so the
            // server can move the seat to this machine.
            var result = await _cloudApiClient.ReplaceDeviceAsync(
                device.DeviceId,
                _desktopAuthService.DeviceId,
                Environment.MachineName);

            if (result?.Success == true)
            {
                IsAuthStatusError = false;
                AuthStatusMessage = result.Message ?? "Replaced device with this machine.";
                // IsAuthDevicesLoading is cleared first because the core method returns early on
                // that flag, and the list would otherwise not be reloaded at this point.
                IsAuthDevicesLoading = false;
                await RefreshAuthDevicesCoreAsync(includeUnauthorizedHint: false);
                // A desktop that was refused a seat has it now: its sign-in is checked again.
                if (!IsCloudActionsEnabled)
                    await ReconnectNowAsync();
            }
            else
            {
                IsAuthStatusError = true;
                AuthStatusMessage = result?.Message ?? "Unable to replace device.";
            }
        }
        finally
        {
            IsAuthDevicesLoading = false;
        }
    }

    [RelayCommand]
    private void CloseAuthGate()
    {
        IsAuthGateVisible = false;
    }

    /// <summary>
    /// Shared by the refresh command and by revoke and replace. Without a client it reports an
    /// error. If another load is running it returns silently and leaves the current message in
    /// place.
    /// </summary>
    private async Task RefreshAuthDevicesCoreAsync(bool includeUnauthorizedHint)
    {
        if (_cloudApiClient is null)
        {
            IsAuthStatusError = true;
            AuthStatusMessage = "Cloud API is unavailable.";
            return;
        }

        if (IsAuthDevicesLoading)
        {
            return;
        }

        IsAuthDevicesLoading = true;
        try
        {
            var devices = await _cloudApiClient.GetDevicesAsync();
            // Only the collection change is queued to the UI thread. The status fields below are
            // set on the current context and can change before the list does.
            Dispatcher.UIThread.Post(() =>
            {
                // The list is cleared even when the load failed, so devices from an earlier load
                // are never shown beside the error.
                AuthDevices.Clear();
                if (devices != null)
                {
                    foreach (var d in devices)
                    {
                        AuthDevices.Add(d);
                    }
                }
            });

            if (devices is null)
            {
                IsAuthStatusError = true;
                AuthStatusMessage = includeUnauthorizedHint
                    ? "Could not load devices. Sign in on an authorized device, then reopen device management."
                    : "Could not load devices.";
            }
            else
            {
                IsAuthStatusError = false;
                // For example, a count of 1 gives "Loaded 1 registered device." and a count of 3
                // gives "Loaded 3 registered devices."
                AuthStatusMessage = devices.Count == 0
                    ? "No registered devices found."
                    : $"Loaded {devices.Count} registered device{(devices.Count == 1 ? string.Empty : "s")}.";
            }
        }
        finally
        {
            IsAuthDevicesLoading = false;
        }
    }

    /// <summary>
    /// For example, "  abcdef123456  " is trimmed to 12 characters and becomes "abcd...3456". Ids
    /// of 8 characters or fewer are returned whole after trimming, and null or blank ids give
    /// "unknown".
    /// </summary>
    private static string ShortDeviceId(string? deviceId)
    {
        if (string.IsNullOrWhiteSpace(deviceId))
        {
            return "unknown";
        }

        var normalized = deviceId.Trim();
        if (normalized.Length <= 8)
        {
            return normalized;
        }

        return $"{normalized[..4]}...{normalized[^4..]}";
    }

    [RelayCommand]
    private async Task ChangePasswordAsync()
    {
        if (_desktopAuthService is null || IsAuthBusy)
        {
            return;
        }

        // Both fields must be non-blank before any call is made. IsAuthBusy blocks a second
        // request while one is running.
        if (string.IsNullOrWhiteSpace(AuthCurrentPassword) || string.IsNullOrWhiteSpace(AuthNewPassword))
        {
            AuthStatusMessage = "Please fill in both password fields.";
            IsAuthStatusError = true;
            return;
        }

        IsAuthBusy = true;
        AuthStatusMessage = string.Empty;
        IsAuthStatusError = false;

        try
        {
            var result = await _desktopAuthService.ChangePasswordAsync(AuthCurrentPassword, AuthNewPassword);
            
            IsAuthStatusError = !result.Success;
            AuthStatusMessage = result.Success ? "Password changed successfully." : (result.Message ?? "Password change failed.");
            
            // The fields are cleared only on success, so a failed attempt leaves them filled for a
            // retry. An exception from the service skips this step, but the finally still clears
            // IsAuthBusy.
            if (result.Success)
            {
                AuthCurrentPassword = string.Empty;
                AuthNewPassword = string.Empty;
            }
        }
        finally
        {
            IsAuthBusy = false;
        }
    }

    [RelayCommand]
    private async Task OpenResourceUsageAsync()
        => await UsageModal.OpenCommand.ExecuteAsync(null);

    [RelayCommand]
    private void OpenAdminPanel()
    {
        // Requires both the admin flag and CanOpenCloudPanels. The admin flag comes from the
        // bootstrap and is cleared whenever the sign-in gate is forced. Otherwise the command does
        // nothing and shows no message.
        if (!IsCurrentUserAdmin || !CanOpenCloudPanels)
        {
            return;
        }

        OpenAuthShellPage("/admin");
    }

    [RelayCommand]
    private void OpenAccountRegister()
    {
        OpenAuthShellPage("/account/register", "signup");
    }

    [RelayCommand]
    private void OpenAccountForgotPassword()
    {
        OpenAuthShellPage("/account/forgot-password", "forgot");
    }

    [RelayCommand]
    private void OpenAccountChangePassword()
    {
        OpenAuthShellPage("/account/change-password", "change");
    }

    [RelayCommand]
    private void OpenAccountSecurityDevices()
    {
        OpenAuthShellPage("/account/security/devices", "devices");
    }

    [RelayCommand]
    private void OpenAccountLogin()
    {
        OpenAuthShellPage("/account-center", "login");
    }

    [RelayCommand]
    private async Task ReconnectNowAsync()
    {
        if (_authGuardService is null)
        {
            return;
        }

        // Captured before ApplyAuthGuardState, because that method rewrites IsCloudActionsEnabled.
        // Revoke and replace call this method when the desktop had no cloud access.
        var wasCloudAllowed = IsCloudActionsEnabled;
        var result = await _authGuardService.ValidateNowAsync();
        ApplyAuthGuardState(result);

        if (result.State is AuthGuardState.AuthenticatedOnline or AuthGuardState.EntitlementGrace)
        {
            // The bootstrap runs on every online result. The user-scoped reload runs only when
            // cloud use was off before this call.
            await TryApplyCloudBootstrapAsync();

            // If transitioning from offline to online, reload user-scoped data
            if (!wasCloudAllowed)
            {
                await ReloadUserScopedDesktopStateAsync();
            }
        }
    }

    private void OnUpdateReady(object? sender, string version)
    {
        // All three fields are set together in one posted action, so bindings never see the
        // version without the downloaded flag.
        Dispatcher.UIThread.Post(() =>
        {
            UpdateReadyVersion = version;
            IsUpdateDownloaded = true;
            IsUpdateReadyBannerVisible = true;
        });
    }

    [RelayCommand]
    private void RestartToUpdate()
    {
        // With no update service this does nothing.
        _updateService?.ApplyUpdatesAndRestart();
    }

    [RelayCommand]
    private void DismissUpdateBanner()
    {
        IsUpdateReadyBannerVisible = false;
    }

    [RelayCommand]
    private async Task DownloadUpdateAsync()
    {
        // IsDownloadingUpdate blocks a second download. The progress toast uses the same key as
        // the manual check, so the dismissals here remove any toast shown under that key.
        if (_updateService == null || IsDownloadingUpdate)
        {
            return;
        }

        IsDownloadingUpdate = true;
        _toastService?.ShowProgress("Downloading update...", UpdateCheckToastKey);
        StatusMessage = "Downloading update...";
        try
        {
            var result = await _updateService.DownloadAvailableUpdateAsync();

            _toastService?.Dismiss(UpdateCheckToastKey);
            // The switch has no default branch, so an UpdateAvailable status leaves "Downloading
            // update..." as the status message.
            switch (result.Status)
            {
                case UpdateCheckStatus.UpdateDownloaded:
                    ShowUpdateDownloaded(result.Version);
                    _toastService?.ShowSuccess("Update downloaded. Restart to apply.");
                    StatusMessage = "Update downloaded. Restart to apply.";
                    break;

                case UpdateCheckStatus.UpToDate:
                    IsUpdateReadyBannerVisible = false;
                    _toastService?.ShowSuccess(UpToDateToastText);
                    StatusMessage = UpToDateToastText;
                    break;

                case UpdateCheckStatus.SkippedNotInstalled:
                    const string skippedMessage = "Update downloads are available in installed app builds.";
                    _toastService?.ShowInfo(skippedMessage);
                    StatusMessage = skippedMessage;
                    break;

                case UpdateCheckStatus.Failed:
                    var failedMessage = result.ErrorMessage ?? "Update download failed.";
                    _toastService?.ShowError(failedMessage);
                    StatusMessage = failedMessage;
                    break;
            }
        }
        finally
        {
            IsDownloadingUpdate = false;
            _toastService?.Dismiss(UpdateCheckToastKey);
        }
    }

    /// <summary>
    /// Differs from ShowUpdateDownloaded only in the downloaded flag, which decides whether the
    /// banner offers a download or a restart. A blank version keeps the version shown before.
    /// </summary>
    private void ShowUpdateAvailable(string? version)
    {
        if (!string.IsNullOrWhiteSpace(version))
        {
            UpdateReadyVersion = version;
        }

        IsUpdateDownloaded = false;
        IsUpdateReadyBannerVisible = true;
    }

    private void ShowUpdateDownloaded(string? version)
    {
        if (!string.IsNullOrWhiteSpace(version))
        {
            UpdateReadyVersion = version;
        }

        IsUpdateDownloaded = true;
        IsUpdateReadyBannerVisible = true;
    }

    [RelayCommand]
    private void OpenReleaseNotesArchive()
    {
        OpenExternalUrl(_publicWebOptions.UpdatesArchiveUrl, "release notes archive");
    }

    [RelayCommand]
    private void OpenCurrentReleaseNotes()
    {
        // If normalizing leaves nothing, for example for "Unknown", the archive page opens instead
        // of a version page.
        var currentVersion = NormalizeReleaseVersion(SupportAppVersion);
        var releaseNotesUrl = string.IsNullOrWhiteSpace(currentVersion)
            ? _publicWebOptions.UpdatesArchiveUrl
            : _publicWebOptions.BuildUpdatesVersionUrl(currentVersion);
        OpenExternalUrl(releaseNotesUrl, "release notes");
    }

    [RelayCommand]
    private void OpenWhatsNew()
    {
        WhatsNewRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// For example, " v1.4.0+abc " loses everything from '+' onward and becomes "v1.4.0". Trimming
    /// then removes the leading 'v' and gives "1.4.0". Null gives an empty string, and so does
    /// "unknown" in any case. TrimStart removes every leading 'v' or 'V', not just one.
    /// </summary>
    private static string NormalizeReleaseVersion(string version)
    {
        var normalized = (version ?? string.Empty).Trim();
        var metadataSeparator = normalized.IndexOf('+');
        if (metadataSeparator >= 0)
        {
            normalized = normalized[..metadataSeparator];
        }

        normalized = normalized.Trim().TrimStart('v', 'V');
        return string.Equals(normalized, "unknown", StringComparison.OrdinalIgnoreCase)
            ? string.Empty
            : normalized;
    }

    [RelayCommand]
    private void OpenUpdateReadyReleaseNotes()
    {
        // The order of checks matters. With no version the archive opens, with no subscriber the
        // version's page opens, and otherwise the subscriber receives the version and does the
        // opening itself.
        if (string.IsNullOrWhiteSpace(UpdateReadyVersion))
        {
            OpenExternalUrl(_publicWebOptions.UpdatesArchiveUrl, "release notes archive");
            return;
        }

        if (UpdateReadyReleaseNotesRequested is null)
        {
            OpenExternalUrl(_publicWebOptions.BuildUpdatesVersionUrl(UpdateReadyVersion), "release notes");
            return;
        }

        UpdateReadyReleaseNotesRequested(this, UpdateReadyVersion);
    }

    [RelayCommand]
    private async Task CheckForUpdatesManuallyAsync()
    {
        // IsCheckingForUpdates blocks a second check. It is cleared as soon as the result arrives
        // and is set again only for the not-installed pause.
        if (_updateService == null || IsCheckingForUpdates)
        {
            return;
        }

        IsCheckingForUpdates = true;
        _toastService?.ShowProgress("Checking for updates...", UpdateCheckToastKey);
        StatusMessage = "Checking for updates...";
        try
        {
            var result = await _updateService.CheckForUpdateAvailabilityAsync();
            IsCheckingForUpdates = false;

            _toastService?.Dismiss(UpdateCheckToastKey);
            switch (result.Status)
            {
                case UpdateCheckStatus.UpdateAvailable:
                    ShowUpdateAvailable(result.Version);
                    _toastService?.ShowInfo("Update available.");
                    StatusMessage = "Update available.";
                    break;

                case UpdateCheckStatus.UpToDate:
                    IsUpdateReadyBannerVisible = false;
                    _toastService?.ShowSuccess(UpToDateToastText);
                    StatusMessage = UpToDateToastText;
                    break;

                case UpdateCheckStatus.SkippedNotInstalled:
                    // The busy flag and the progress toast come back for a 700 ms pause before the
                    // informational toast is shown.
                    IsCheckingForUpdates = true;
                    _toastService?.ShowProgress("Checking for updates...", UpdateCheckToastKey);
                    await Task.Delay(700);
                    IsCheckingForUpdates = false;
                    _toastService?.Dismiss(UpdateCheckToastKey);

                    const string skippedMessage = "Update checks are available in installed app builds.";
                    _toastService?.ShowInfo(skippedMessage);
                    StatusMessage = skippedMessage;
                    break;

                case UpdateCheckStatus.Failed:
                    var failedMessage = result.ErrorMessage ?? "Update check failed.";
                    _toastService?.ShowError(failedMessage);
                    StatusMessage = failedMessage;
                    break;
            }
        }
        finally
        {
            IsCheckingForUpdates = false;
            _toastService?.Dismiss(UpdateCheckToastKey);
        }
    }

    /// <summary>
    /// Everything runs on the UI thread. The cloud flag is read before ApplyAuthGuardState changes
    /// it, so the comparison sees the state from before this result.
    /// </summary>
    private void OnAuthGuardStateChanged(AuthGuardResult result)
    {
        Dispatcher.UIThread.Post(() =>
        {
            var wasCloudAllowed = IsCloudActionsEnabled;
            ApplyAuthGuardState(result);
            RefreshSupportInfoProperties();

            // Check if we need to reload user-scoped data after auth state changes
            bool transitionedToOnline = !wasCloudAllowed && result.State is AuthGuardState.AuthenticatedOnline or AuthGuardState.EntitlementGrace;
            if (transitionedToOnline)
            {
                // Connectivity restored, reload user-scoped desktop state
                _ = ReloadUserScopedDesktopStateAsync();
            }
        });
    }

    /// <summary>
    /// Whether a sign-in or start-up stops at the guard's answer: a desktop signed in without a
    /// device seat loads and saves nothing of the account's own until the seat comes.
    /// </summary>
    private bool WaitsForDeviceSeat(AuthGuardResult guard)
        => _isWaitingForDeviceSeat = guard.State == AuthGuardState.DeviceLimitExceeded;

    /// <summary>
    /// Reads and clears _isWaitingForDeviceSeat, the flag WaitsForDeviceSeat sets, so the full
    /// setup runs once per wait. The bootstrap runs before the behavior settings and the lyrics,
    /// and the session starts only after them. The first exception stops the remaining steps and is
    /// logged.
    /// </summary>
    private async Task ReloadUserScopedDesktopStateAsync()
    {
        // A desktop given its seat now is set up as at a sign-in: bootstrap and session as well.
        var isFirstLoad = _isWaitingForDeviceSeat;
        _isWaitingForDeviceSeat = false;
        try
        {
            if (isFirstLoad)
                await TryApplyCloudBootstrapAsync();
            await LoadAndApplyBehaviorSettingsAsync();
            await LoadLyricsLibraryAsync();
            if (isFirstLoad)
                await InitializeSessionAsync();
            await RefreshResourceReadinessAsync();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to reload user-scoped desktop state after auth transition");
        }
    }

    private void ApplyAuthGuardState(AuthGuardResult result)
    {
        // Validating changes nothing at all, not even the catalog reload or the readiness refresh
        // below.
        if (result.State == AuthGuardState.Validating)
        {
            // Startup transient state; keep current UI until validation resolves.
            return;
        }

        var wasCloudAllowed = IsCloudActionsEnabled;
        // A signed-in account in its plan's billing grace may use the cloud, as the guard allows.
        var isSignedIn = result.State is AuthGuardState.AuthenticatedOnline or AuthGuardState.EntitlementGrace;
        IsCloudActionsEnabled = isSignedIn;
        AccountEntitlement = result.Entitlement ?? AccountEntitlement;
        // Every state not listed, including DeviceLimitExceeded, QuotaExceeded and AuthRequired,
        // shows "Sign in".
        AuthStatusBadgeText = result.State switch
        {
            AuthGuardState.AuthenticatedOnline or AuthGuardState.EntitlementGrace => "Online",
            AuthGuardState.OfflineGrace => "Offline",
            AuthGuardState.AuthExpired => "Re-auth required",
            _ => "Sign in"
        };

        // The banner also tells a signed-in account why its plan refuses the cloud.
        var showAuthBanner = result.State is AuthGuardState.OfflineGrace or AuthGuardState.AuthExpired
            or AuthGuardState.QuotaExceeded or AuthGuardState.SubscriptionInactive;
        // For example, OfflineGrace gives the "Offline" badge and the local-Bible banner while the
        // gate stays as it is. QuotaExceeded gives the server's message, or "Authentication
        // required." when it is blank.
        IsAuthStatusBannerVisible = showAuthBanner;
        if (showAuthBanner)
        {
            // De-dupe banner text: OfflineGrace has a dedicated state badge; avoid duplicating the same message.
            // Its banner tells what offline mode leaves out instead.
            if (result.State != AuthGuardState.OfflineGrace)
            {
                AuthStatusBannerText = string.IsNullOrWhiteSpace(result.Message)
                    ? "Authentication required."
                    : result.Message!;
            }
            else
            {
                AuthStatusBannerText = OfflineLocalBibleBannerMessage;
            }
        }
        else
        {
            AuthStatusBannerText = string.Empty;
        }

        var forcesAuthGate = result.State is AuthGuardState.AuthRequired or AuthGuardState.AuthExpired;
        // AuthRequired and AuthExpired return here, before the catalog reload, the
        // CanUseQuoteRefinement notification and the readiness refresh below.
        if (forcesAuthGate)
        {
            IsAuthGateVisible = true;
            IsBootstrapping = false;
            StatusMessage = "Sign in required";
            AuthMode = "login";
            AuthStatusMessage = result.Message;
            IsCurrentUserAdmin = false;
            return;
        }
        else if (isSignedIn)
        {
            IsAuthGateVisible = false;
            StatusMessage = "Authenticated";
        }
        else if (result.State == AuthGuardState.DeviceLimitExceeded)
        {
            // Signed in without a device seat: the sign-in card stays, with its device-limit action.
            IsAuthGateVisible = true;
            // The reason code is stored with the message, so the sign-in card can show its
            // device-limit action.
            AuthStatusCode = result.Reason;
            IsAuthStatusError = true;
            AuthStatusMessage = result.Message;
        }

        // Reload Bible versions when transitioning auth state to or from cloud-enabled
        if (!wasCloudAllowed && IsCloudActionsEnabled)
        {
            _logger.LogDebug("Auth guard transitioned online; reloading Bible versions with cloud catalog.");
            _ = LoadAvailableVersionsAsync();
        }
        else if (wasCloudAllowed && !IsCloudActionsEnabled)
        {
            _logger.LogDebug("Auth guard transitioned offline; reloading Bible versions with local-only catalog.");
            _ = LoadAvailableVersionsAsync();
        }

        // Raised and refreshed for every applied non-gate state, not only when cloud use changes.
        OnPropertyChanged(nameof(CanUseQuoteRefinement));
        _ = RefreshResourceReadinessAsync();
    }

    private void OpenCloudPage(string relativePath)
    {
        try
        {
            // The trailing slash is trimmed, so a base URL ending in "/" joined with "/admin"
            // never produces a double slash. Any exception while building or opening the URL is
            // logged.
            var baseUrl = _desktopCloudOptions.BaseUrl?.TrimEnd('/') ?? "http://localhost:5289";
            var url = $"{baseUrl}{relativePath}";
            OpenExternalUrl(url, $"cloud page ({relativePath})");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to open cloud page: {Path}", relativePath);
        }
    }
}
