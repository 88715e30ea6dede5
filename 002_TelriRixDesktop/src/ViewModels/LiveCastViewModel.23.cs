using System.Net.Http;
using Avalonia;
using Avalonia.Input.Platform;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;
using QRCoder;
using Velopack;
using TelriRix.Application.Abstractions.Persistence;
using TelriRix.Application.DTOs;
using TelriRix.Application.Services;
using TelriRix.Desktop.Infrastructure.Account;
using TelriRix.Desktop.Infrastructure.Announcements;
using TelriRix.Desktop.Infrastructure.Audio;
using TelriRix.Desktop.Infrastructure.Cloud;
using TelriRix.Desktop.Infrastructure.ResourceSetup;
using TelriRix.Desktop.Infrastructure.Speech;
using TelriRix.Desktop.Infrastructure.Subtitle;
using TelriRix.Desktop.Infrastructure.Translation;
using TelriRix.Desktop.Infrastructure.Translation.Projection;
using TelriRix.Desktop.Infrastructure.Translation.Refinement;
using TelriRix.Desktop.Infrastructure.Translation.Sidecar;
using TelriRix.Desktop.Views;
using TelriRix.Desktop.Infrastructure.Updates;
using TelriRix.Desktop.ViewModels.SubManagers;

// Resolve ambiguity between Avalonia's Window and exported Velopack updateWindow (per Velopack Avalonia sample).
using Window = Avalonia.Controls.Window;

namespace TelriRix.Desktop.ViewModels;

public partial class LiveCastViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Shown only after a newer version is found. Its change handler raises both the "available"
    /// and "downloaded" visibility flags, so bindings that read those derived properties stay in
    /// step.
    /// </summary>
    [ObservableProperty] private bool isUpdateReadyBannerVisible;
    [ObservableProperty] private string? updateReadyVersion;

    /// <summary>
    /// Both banner variants are derived from this flag together with IsUpdateDownloaded. Each
    /// change must notify both, or one banner can stay visible after the other takes over.
    /// </summary>
    partial void OnIsUpdateReadyBannerVisibleChanged(bool value)
    {
        OnPropertyChanged(nameof(IsUpdateAvailableBannerVisible));
        OnPropertyChanged(nameof(IsUpdateDownloadedBannerVisible));
    }

    partial void OnUpdateReadyVersionChanged(string? value)
    {
        OnPropertyChanged(nameof(UpdateReadyReleaseNotesUrl));
        OnPropertyChanged(nameof(UpdateBannerStatusText));
    }

    /// <summary>
    /// Downloading moves the banner from the "available" state to the "downloaded" state. The
    /// status text and both visibility flags depend on this value.
    /// </summary>
    partial void OnIsUpdateDownloadedChanged(bool value)
    {
        OnPropertyChanged(nameof(UpdateBannerStatusText));
        OnPropertyChanged(nameof(IsUpdateAvailableBannerVisible));
        OnPropertyChanged(nameof(IsUpdateDownloadedBannerVisible));
    }
    [ObservableProperty] private bool downloadUpdatesAutomatically = true;
    /// <summary>
    /// Set while stored preferences are being applied to DownloadUpdatesAutomatically. This keeps
    /// the load from writing the same value straight back as if the user had changed it.
    /// </summary>
    private bool _isLoadingUpdatePreferences;

    /// <summary>
    /// Saves are fire-and-forget. The task is discarded, so any failure must be handled inside
    /// SaveDownloadUpdatesAutomaticallyAsync. Saving is skipped while preferences load, and when no
    /// preferences service exists.
    /// </summary>
    partial void OnDownloadUpdatesAutomaticallyChanged(bool value)
    {
        if (_isLoadingUpdatePreferences || _updatePreferencesService == null)
        {
            return;
        }

        _ = SaveDownloadUpdatesAutomaticallyAsync(value);
    }
    [ObservableProperty] private bool isCloudActionsEnabled = true;
    /// <summary>
    /// Quote refinement requires cloud actions in addition to the local models, so it is
    /// re-evaluated here as well.
    /// </summary>
    partial void OnIsCloudActionsEnabledChanged(bool value)
    {
        OnPropertyChanged(nameof(CanOpenCloudPanels));
        OnPropertyChanged(nameof(CanUseQuoteRefinement));
    }

    [ObservableProperty] private bool isResourceSetupConsentRequired;
    partial void OnIsResourceSetupConsentRequiredChanged(bool value)
    {
        OnPropertyChanged(nameof(ResourceSetupStartActionLabel));
        OnPropertyChanged(nameof(CanDismissResourceSetupBanner));
    }

    [ObservableProperty] private bool isResourceSetupInProgress;
    partial void OnIsResourceSetupInProgressChanged(bool value)
    {
        OnPropertyChanged(nameof(CanStartResourceSetupNow));
        OnPropertyChanged(nameof(CanDismissResourceSetupBanner));
    }

    [ObservableProperty] private bool isResourceSetupFailed;
    partial void OnIsResourceSetupFailedChanged(bool value)
    {
        OnPropertyChanged(nameof(CanStartResourceSetupNow));
    }

    [ObservableProperty] private bool isResourceSetupComplete;
    partial void OnIsResourceSetupCompleteChanged(bool value)
    {
        OnPropertyChanged(nameof(CanStartResourceSetupNow));
    }

    [ObservableProperty] private double resourceSetupProgress;
    partial void OnResourceSetupProgressChanged(double value)
    {
        OnPropertyChanged(nameof(ResourceSetupProgressPercent));
    }

    /// <summary>
    /// Listening requires the Whisper model. The button's enabled state and its tooltip both follow
    /// this flag.
    /// </summary>
    [ObservableProperty] private bool isWhisperReady;
    partial void OnIsWhisperReadyChanged(bool value)
    {
        OnPropertyChanged(nameof(CanStartListening));
        OnPropertyChanged(nameof(ListeningButtonTooltip));
    }

    [ObservableProperty] private bool isEmbeddingReady;
    partial void OnIsEmbeddingReadyChanged(bool value)
    {
        OnPropertyChanged(nameof(CanUseSemanticSearch));
    }

    [ObservableProperty] private bool isQuoteModelReady;
    partial void OnIsQuoteModelReadyChanged(bool value)
    {
        OnPropertyChanged(nameof(CanUseQuoteRefinement));
    }

    /// <summary>
    /// Quote refinement needs both the quote model and the llama runtime, plus cloud actions. Each
    /// of the three handlers re-raises CanUseQuoteRefinement.
    /// </summary>
    [ObservableProperty] private bool isLlamaRuntimeReady;
    partial void OnIsLlamaRuntimeReadyChanged(bool value)
    {
        OnPropertyChanged(nameof(CanUseQuoteRefinement));
    }

    [ObservableProperty] private string? stageBibleSuggestion;
    partial void OnStageBibleSuggestionChanged(string? value)
    {
        OnPropertyChanged(nameof(HasStageBibleSuggestion));
    }

    [RelayCommand]
    private void DismissAnnouncementBanner()
    {
        AnnouncementBanner = null;
    }

    [RelayCommand]
    private void OpenSupportCenter()
    {
        _ = _appShellNavigationService.OpenSupportCenterAsync();
    }

    [RelayCommand]
    private void OpenDocumentation()
    {
        _ = _appShellNavigationService.OpenDocumentationAsync();
    }

    [RelayCommand]
    private void OpenFeedbackForm()
    {
        _ = _appShellNavigationService.OpenFeedbackFormAsync();
    }

    [RelayCommand]
    private void OpenPrivacyPolicy()
    {
        _ = _appShellNavigationService.OpenPrivacyPolicyAsync();
    }

    [RelayCommand]
    private void OpenAccountCenterFromProfile()
    {
        AcknowledgePasswordChangeIfNeeded();
        RefreshProfileShellState();
        IsProfileMenuOpen = false;
        IsAccountCustomizationPanelOpen = false;
        IsSettingsOpen = false;
        IsSupportPanelOpen = false;
        IsSupportCenterPanelOpen = false;
        IsSrsDonationPanelOpen = false;
        IsAccountModuleOpen = true;
        SettingsStatusMessage = "Account Center is ready. Sign in with email ID or username.";
    }

    /// <summary>
    /// Panels are reset before awaiting the cloud connection. The profile menu is left open on
    /// purpose, so that a failed connect in OpenDeviceManagementAsync leaves the user where they
    /// started.
    /// </summary>
    [RelayCommand]
    private async Task ShowDeviceManagementFromProfileAsync()
    {
        AcknowledgePasswordChangeIfNeeded();
        IsAccountCustomizationPanelOpen = false;
        IsSettingsOpen = false;
        IsAccountModuleOpen = false;
        IsSupportPanelOpen = false;
        IsSupportCenterPanelOpen = false;
        IsSrsDonationPanelOpen = false;
        IsProfileMenuOpen = true;
        await OpenDeviceManagementAsync();
    }

    [RelayCommand]
    private async Task OpenDeviceManagementAsync()
    {
        // Without a usable cloud account, the user is sent to the sign-in panel's devices section
        // rather than attempting a connection.
        if (!CanUseTheCloudAccount)
        {
            IsProfileMenuOpen = false;
            AcknowledgePasswordChangeIfNeeded();
            OpenAccountSecurityDevices();
            SettingsStatusMessage = "Sign in to manage your Security devices.";
            return;
        }

        // The connection stage follows the current mode. Filtered mode keeps its selected stage,
        // and every other mode connects with no translation.
        var stage = IsFilteredSelected ? GetSelectedFilteredStageMode() : StageMode.NoTranslation;
        var connected = await EnsureConnectedSaasAsync(stage, "managing linked devices");
        if (!connected)
        {
            return;
        }

        IsProfileMenuOpen = false;
        IsAccountCustomizationPanelOpen = false;
        IsSettingsOpen = false;
        IsAccountModuleOpen = false;
        IsSupportPanelOpen = false;
        IsSupportCenterPanelOpen = false;
        IsSrsDonationPanelOpen = false;
        // The success message is shown only when the refresh recorded no error.
        // RefreshAuthDevicesAsync reports its own failures through AuthErrorMessage.
        await RefreshAuthDevicesAsync();
        if (string.IsNullOrWhiteSpace(AuthErrorMessage))
        {
            SettingsStatusMessage = $"Loaded {AuthDevices.Count} device(s). Pick Remove or Set this device.";
        }
    }

    [RelayCommand]
    private async Task RefreshAuthDevicesAsync()
    {
        if (!CanUseTheCloudAccount)
        {
            return;
        }

        AuthErrorMessage = null;
        try
        {
            var devices = await _cloudConnectionService.ListDesktopDevicesAsync();
            AuthDevices.Clear();
            foreach (var d in devices)
            {
                AuthDevices.Add(d);
            }
        }
        catch (SubscriptionRequiredForCloudException sx)
        {
            ShowSubscriptionRequired(sx.Message);
        }
        catch (Exception ex)
        {
            AuthErrorMessage = $"Could not load devices: {ex.Message}";
        }
    }

    [RelayCommand]
    private async Task RevokeAuthDeviceAsync(DesktopDeviceDto? device)
    {
        if (device == null)
        {
            return;
        }

        AuthErrorMessage = null;
        AuthStatusMessage = null;
        try
        {
            // Fetch the server's current device list directly rather than iterating AuthDevices.
            // Using AuthDevices.Contains() would silently give the wrong answer if the list
            // is stale (e.g. the device was already removed on another device or from the web).
            var currentDevices = await _cloudConnectionService.ListDesktopDevicesAsync();
            var match = currentDevices.FirstOrDefault(d => d.Id == device.Id);
            if (match == null)
            {
                AuthErrorMessage = "Device not found or already removed. Refreshing list…";
                await RefreshAuthDevicesAsync();
                return;
            }

            // The server flag is checked instead of the local list. Revoking the slot this session
            // is using would cut off the current connection.
            if (match.IsCurrentDevice)
            {
                AuthErrorMessage = "Disconnect from TelriRix first, then revoke this device.";
                return;
            }

            await _cloudConnectionService.RevokeDeviceAsync(match.Id);
            AuthStatusMessage = $"Removed device {match.ClientId}.";
            await RefreshAuthDevicesAsync();
        }
        catch (SubscriptionRequiredForCloudException sx)
        {
            ShowSubscriptionRequired(sx.Message);
        }
        catch (Exception ex)
        {
            AuthErrorMessage = $"Could not remove device: {ex.Message}";
        }
    }

    [RelayCommand]
    private async Task ReplaceAuthDeviceWithCurrentAsync(DesktopDeviceDto? device)
    {
        if (device == null)
        {
            return;
        }

        AuthErrorMessage = null;
        AuthStatusMessage = null;
        try
        {
            var currentDevices = await _cloudConnectionService.ListDesktopDevicesAsync();
            var match = currentDevices.FirstOrDefault(d => d.Id == device.Id);
            if (match == null)
            {
                AuthErrorMessage = "Device not found or already removed. Refreshing list…";
                await RefreshAuthDevicesAsync();
                return;
            }

            // Safety net: even if the stale AuthDevices list said this row was safe to
            // replace, re-check the fresh server data right before calling the API.
            var currentSlot = currentDevices.FirstOrDefault(d => d.IsCurrentDevice);
            if (currentSlot != null && match.Id == currentSlot.Id)
            {
                AuthErrorMessage = "Cannot replace the device F-PROD-04 is signed in on.";
                return;
            }

            await _cloudConnectionService.RegisterCurrentDeviceAsync(match.Id);
            AuthStatusMessage = $"Replaced device slot I-PROD-014: {match.ClientId} now uses this desktop.";
            await RefreshAuthDevicesAsync();
            // Re-authentication happens last, after the list refresh, so the device list shown
            // does not depend on the new session.
            await AuthenticateSaasAsync();
        }
        catch (SubscriptionRequiredForCloudException sx)
        {
            ShowSubscriptionRequired(sx.Message);
        }
        catch (Exception ex)
        {
            AuthErrorMessage = $"Could not replace device: {ex.Message}";
        }
    }

    [RelayCommand]
    private void CloseAuthGate()
    {
        // Closing the gate also discards the debug and pairing state, so reopening it starts with
        // no half-finished pairing.
        IsAuthGateOpen = false;
        IsAccountCustomizationPanelOpen = false;
        IsSettingsOpen = false;
        AuthErrorMessage = null;
        AuthStatusMessage = null;
        ResetCloudDeveloperDebugState();
        ResetCloudPairingState();
    }

    [RelayCommand]
    private Task ChangePasswordAsync()
        => RunSerializedAccountActionAsync(ChangePasswordCoreAsync);

    [RelayCommand]
    private async Task OpenResourceUsageAsync()
    {
        AuthErrorMessage = null;
        AuthStatusMessage = null;
        // The panel opens before any network call, with a placeholder message. That message is
        // replaced by the plan details or by the error.
        ResourceUsageMessage = "Checking plan and resource access.";
        IsResourceUsageOpen = true;

        if (!CanUseTheCloudAccount)
        {
            ResourceUsageMessage = "Sign in to manage plan and resource usage from TelriRix Cloud.";
            AuthErrorMessage = ResourceUsageMessage;
            return;
        }

        try
        {
            var user = await _cloudConnectionService.GetMeAsync();
            UpdateManagedAccountCache(user);
            ResourceUsageMessage = BuildResourceUsageMessage(user);
            AuthStatusMessage = "Plan and resource access refreshed.";
        }
        catch (SubscriptionRequiredForCloudException sx)
        {
            ResourceUsageMessage = sx.Message;
            ShowSubscriptionRequired(sx.Message);
        }
        catch (Exception ex)
        {
            ResourceUsageMessage = $"Could not load plan usage: {ex.Message}";
            AuthErrorMessage = ResourceUsageMessage;
        }
    }

    [RelayCommand]
    private void OpenAdminPanel()
    {
        _ = OpenAdminPanelAsync();
    }

    [RelayCommand]
    private void OpenAccountRegister()
    {
        menuState.OpenAccountRegister(OpenUsernameAuthPanel);
    }

    [RelayCommand]
    private void OpenAccountForgotPassword()
    {
        menuState.OpenAccountForgotPassword(OpenUsernameAuthPanel);
    }

    [RelayCommand]
    private void OpenAccountChangePassword()
    {
        menuState.OpenAccountChangePassword(OpenUsernameAuthPanel);
    }

    [RelayCommand]
    private void OpenAccountSecurityDevices()
    {
        menuState.OpenAccountSecurityDevices(OpenUsernameAuthPanel);
    }

    [RelayCommand]
    private void OpenAccountLogin()
    {
        menuState.OpenAccountLogin(OpenUsernameAuthPanel);
    }

    [RelayCommand]
    private async Task ReconnectNowAsync()
    {
        // Reconnecting is ignored during a manual logout, so it cannot undo the sign-out the user
        // just asked for.
        if (manualCloudLogoutInProgress)
        {
            return;
        }

        if (!CanUseTheCloudAccount)
        {
            SettingsStatusMessage = "Sign in to TelriRix Cloud to connect to your pastor and church items.";
            AuthGateMessage = "Sign in to continue using TelriRix Cloud.";
            IsAuthGateOpen = true;
            return;
        }

        var stage = IsFilteredSelected ? GetSelectedFilteredStageMode() : StageMode.NoTranslation;
        var connected = await EnsureConnectedSaasAsync(stage, "manually reconnecting to TelriRix Cloud");
        if (!connected)
        {
            SettingsStatusMessage = "Could not reconnect yet. Check your sign-in and internet connection.";
            return;
        }

        SettingsStatusMessage = "Reconnected to TelriRix Cloud.";
        // Filtered mode also needs its session refreshed after reconnecting. Other modes keep
        // running as they are.
        if (IsFilteredSelected)
        {
            await RequestFilteredSessionRefreshAsync("manual reconnect");
        }
    }

    [RelayCommand]
    private void RestartToUpdate()
    {
        try
        {
            // Velopack's apply step runs while TelriRix is exiting. Start it before shutdown so it can spawn after the app is gone.
            UpdateManager?.ApplyUpdatesAndRestart(null);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Restart and apply update call failed.");
        }

        // The shell is prepared before shutdown is queued, so it can finish its restart steps
        // while the window still exists.
        if (desktop?.MainWindow?.DataContext is MainShellViewModel shell)
        {
            shell.PrepareForUpdateRestart();
        }

        // Shutdown is posted at Background priority instead of being called directly. This lets
        // pending UI work, including the shell preparation, run first. The update apply call above
        // has already been made by then, even if it threw.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            desktop?.Shutdown(0);
        }, Avalonia.Threading.DispatcherPriority.Background);
    }

    [RelayCommand]
    private void DismissUpdateBanner()
    {
        IsUpdateReadyBannerVisible = false;
    }

    [RelayCommand]
    private async Task DownloadUpdateAsync()
    {
        await DownloadUpdateInternalAsync(false);
    }

    [RelayCommand]
    private void OpenReleaseNotesArchive()
    {
        _appShellNavigationService.OpenReleaseNotesArchive();
    }

    [RelayCommand]
    private void OpenCurrentReleaseNotes()
    {
        _appShellNavigationService.OpenCurrentReleaseNotes();
    }

    [RelayCommand]
    private void OpenWhatsNew()
    {
        _appShellNavigationService.OpenWhatsNew();
    }

    [RelayCommand]
    private void OpenUpdateReadyReleaseNotes()
    {
        _ = _appShellNavigationService.OpenReleaseNotesAsync(UpdateReadyVersion);
    }

    [RelayCommand]
    private async Task CheckForUpdatesManuallyAsync()
    {
        await CheckForUpdatesInternalAsync(true);
    }

    [RelayCommand]
    private void OpenNdiInstallPage()
    {
        _ = _appShellNavigationService.OpenNdiInstallPageAsync();
    }

    [RelayCommand]
    private void RetryNdiDetection()
    {
        RefreshNdiDetectionState();
    }

    [RelayCommand]
    private void StartOnboardingTour()
    {
        _ = StartOnboardingTourAsync();
    }

    [RelayCommand]
    private void PreviousOnboardingStep()
    {
        // Step 0 has no previous step, so the Back action does nothing there.
        if (onboardingStepIndex <= 0)
        {
            return;
        }

        _ = ShowOnboardingStepAsync(onboardingStepIndex - 1);
    }

    [RelayCommand]
    private async Task AdvanceOnboardingAsync()
    {
        // The tour ends when the current index is at or below 0, or already on the last step. For
        // example, with 5 steps, index 4 finishes instead of moving to 5.
        if (onboardingStepIndex <= 0 || onboardingStepIndex >= OnboardingSteps.Count - 1)
        {
            await FinishOnboardingTourAsync();
            return;
        }

        var nextIndex = onboardingStepIndex + 1;
        // NDI detection is refreshed before the NDI step is shown, so that step reflects the
        // current install state.
        if (IsOnboardingNdiStep(nextIndex))
        {
            RefreshNdiDetectionState();
        }

        // A step with its own action, such as opening a panel, may take over navigation. When it
        // does, the index is not advanced here.
        if (await TryHandleOnboardingActionAsync())
        {
            return;
        }

        // The last step is never shown through Next. Reaching index Count − 1 ends the tour. For
        // example, with 5 steps, moving to index 4 finishes the tour.
        if (nextIndex >= OnboardingSteps.Count - 1)
        {
            await FinishOnboardingTourAsync();
            return;
        }

        await ShowOnboardingStepAsync(nextIndex);
    }

    [RelayCommand]
    private async Task SkipOnboardingAsync()
    {
        await FinishOnboardingTourAsync();
    }

    [RelayCommand]
    private void ToggleSettings() => windowCommandActions.ToggleSettings();

    [RelayCommand]
    private void CloseSettings() => windowCommandActions.CloseSettings();

    [RelayCommand]
    private async Task SaveAndApplySettings()
    {
        // Filtered mode applies settings by refreshing its session and returns early. The settings
        // panel is not closed on this path.
        if (IsFilteredSelected)
        {
            await RequestFilteredSessionRefreshAsync("settings change");
            return;
        }

        if (IsListening)
        {
            SettingsStatusMessage = "Settings saved. Projector output will refresh on the next translation.";
            // Voice changes cannot affect speech already playing. The message tells the user what
            // to do, depending on whether playback is active or the current text can be replayed.
            if (IsSpeechPlaying || IsSpeechPlaybackPaused)
            {
                SettingsStatusMessage = "Settings saved for future project. Stop or finish the current playback before applying the new voice.";
            }
            else if (translationViewModel.HasReplayableCurrentSpeech)
            {
                SettingsStatusMessage = "Settings saved. Project the current text again to hear it with the selected voice settings.";
            }
        }
        else
        {
            SettingsStatusMessage = "Settings saved.";
        }

        await CloseSettingsAsyncInternal();
    }

    /// <summary>
    /// History is reloaded on open only when settings are open, because settings may have changed
    /// what history shows.
    /// </summary>
    [RelayCommand]
    private Task ToggleHistory() => historyState.ToggleHistoryAsync(reloadOnOpen: IsSettingsOpen);

    [RelayCommand]
    private void CloseHistory() => historyState.CloseHistory();

    [RelayCommand]
    private async Task RefreshHistory()
    {
        await LoadHistoryAsync();
        // Cloud sync runs only after a clean local load, so a failed load is never followed by a
        // sync pass.
        if (string.IsNullOrWhiteSpace(HistoryErrorMessage))
        {
            HistoryStatusMessage = $"Loaded {HistoryItems.Count} session(s) sorted by latest started time.";
            await TrySyncLocalSessionsToCloudAsync($"Refreshed {HistoryItems.Count} session(s).");
        }
    }

    [RelayCommand]
    private Task SyncLocalSessionsNowAsync()
        => TrySyncLocalSessionsToCloudAsync("Ran a manual local session sync pass.");

    [RelayCommand]
    private async Task LoadSessionFromHistoryAsync(SessionHistoryItemViewModel? item)
    {
        if (item == null)
        {
            return;
        }

        try
        {
            var translations = await sessionRepository.GetTranslationsAsync(item.SessionId);
            // Session details are looked up among the latest 1000 sessions. An older session gives
            // a null session, while its translations still load.
            var sessions = await sessionRepository.GetSessionsAsync(1000);
            var session = sessions.FirstOrDefault(s => s.Id == item.SessionId);

            historyState.ApplySelectedTranslations(translations, session);
            HistoryStatusMessage = $"Loaded {translations.Count} translation(s) from the selected session.";
            historyState.ClearHistoryError();

            selectedHistorySessionAudioState.Refresh(
                selectedHistorySessionSortOrder: HistoryItems.FirstOrDefault(i => i.SessionId == item.SessionId)?.SortOrder,
                selectedSession: session,
                translations: translations,
                setHistoryStatusMessage: message => HistoryStatusMessage = message);

            // The session is already loaded locally before persistence runs. A persistence failure
            // is only logged and reported in the status message, and it does not undo the load.
            if (selectedSessionPersistence != null)
            {
                try
                {
                    await selectedSessionPersistence.PersistSelectedSessionAsync(item.SessionId);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Selected session {SessionId} cached locally but cloud sync failed.", item.SessionId);
                    HistoryStatusMessage = "Session loaded locally, but cloud sync is pending on TelriRix.";
                }
            }
        }
        catch (Exception ex)
        {
            HistoryErrorMessage = $"Failed to load selected session: {ex.Message}";
        }
    }

    [RelayCommand]
    private void SwitchAuthMode(string? mode)
    {
        cloudAuthState.SwitchAuthMode(mode);
    }
    [ObservableProperty] private bool isNdiReady;
    [ObservableProperty] private bool isCheckingForUpdates;
    [ObservableProperty] private bool isDownloadingUpdate;
    [ObservableProperty] private bool isUpdateDownloaded;
    [ObservableProperty] private double updateDownloadProgress;
    [ObservableProperty] private bool isOnboardingTourVisible;
}
