/*
 * Supplies the values the desktop view binds to, mostly computed on each read from other
 * view-model state such as the settings tab index, update flags, auth mode, onboarding steps,
 * lyrics collections and remote-control tab flags. Most getters are plain expressions, so the view
 * sees a new value only when the code that changes their inputs raises a change notification for
 * them; the few backed properties notify through SetProperty themselves. The lyrics-library search
 * normalizes the filter and each song's text the same way, so cached and freshly built search text
 * compare alike. Remote-control tab handling keeps at least one tab visible and uses a guard flag
 * so programmatic changes are not saved.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TelriRix.Application.Configuration;
using TelriRix.Application.DTOs;
using TelriRix.Desktop.Services;
using TelriRix.Desktop.ViewModels.Usage;
using Avalonia.Controls;
using System.Reflection;
using QRCoder;

namespace TelriRix.Desktop.ViewModels;

public partial class LiveCastViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// SetProperty raises a change notification only when the new value differs from the stored
    /// one.
    /// </summary>
    public bool IsAddQuoteDraftPinned
    {
        get => _isAddQuoteDraftPinned;
        set => SetProperty(ref _isAddQuoteDraftPinned, value);
    }
    public bool CanSaveAddQuoteTitleAsDefault
    {
        get => _canSaveAddQuoteTitleAsDefault;
        set => SetProperty(ref _canSaveAddQuoteTitleAsDefault, value);
    }
    /// <summary>
    /// Indices outside 0–4 fall through to the generic label; the five tab-selected flags below use
    /// the same index mapping.
    /// </summary>
    public string SettingsActiveTabLabel => SettingsTabIndex switch
    {
        0 => "General",
        1 => "Display",
        2 => "Audio",
        3 => "Data",
        4 => "Help",
        _ => "Settings"
    };
    public bool IsSettingsGeneralTabSelected => SettingsTabIndex == 0;
    public bool IsSettingsDisplayTabSelected => SettingsTabIndex == 1;
    public bool IsSettingsAudioTabSelected => SettingsTabIndex == 2;
    public bool IsSettingsDataTabSelected => SettingsTabIndex == 3;
    public bool IsSettingsHelpTabSelected => SettingsTabIndex == 4;
    /// <summary>
    /// Clamps the index so an out-of-range value still returns a step, e.g. index 7 with 5 steps
    /// returns the step at index 4 and -1 returns the first. An empty list gives null, which the
    /// onboarding text properties turn into defaults.
    /// </summary>
    private OnboardingStep GetCurrentOnboardingStep()
    {
        if (OnboardingSteps.Count == 0)
            return null;
        var safeIndex = Math.Clamp(OnboardingStepIndex, 0, OnboardingSteps.Count - 1);
        return OnboardingSteps[safeIndex];
    }
    public string UpToDateToastText => "VerseRelay is up to date";
    public string ReleaseNotesArchiveUrl => _publicWebOptions.UpdatesArchiveUrl;
    /// <summary>
    /// Built from UpdateReadyVersion, so it reflects whatever version was last recorded as ready.
    /// </summary>
    public string UpdateReadyReleaseNotesUrl => _publicWebOptions.BuildUpdatesVersionUrl(UpdateReadyVersion);
    public string UpdateBannerStatusText => IsUpdateDownloaded
        ? $"v{UpdateReadyVersion} is ready - restart to apply"
        : $"v{UpdateReadyVersion} is available";
    /// <summary>
    /// Both banners split IsUpdateReadyBannerVisible on the download flag, so at most one of them
    /// is visible at a time.
    /// </summary>
    public bool IsUpdateAvailableBannerVisible => IsUpdateReadyBannerVisible && !IsUpdateDownloaded;
    public bool IsUpdateDownloadedBannerVisible => IsUpdateReadyBannerVisible && IsUpdateDownloaded;
    public event EventHandler<string> UpdateReadyReleaseNotesRequested;
    public event EventHandler WhatsNewRequested;
    public string SupportAppVersion => ResolveAppVersion();
    /// <summary>
    /// Without an auth service these support fields show placeholder text instead of throwing.
    /// </summary>
    public string SupportDeviceId => _desktopAuthService?.DeviceId ?? "Unavailable";
    public string SupportUserId => _desktopAuthService?.UserId ?? "Not signed in";
    /// <summary>
    /// An email entered in the auth form wins over the one the auth service holds.
    /// </summary>
    public string SupportEmail =>
        !string.IsNullOrWhiteSpace(AuthEmail)
            ? AuthEmail
            : (_desktopAuthService?.Email ?? "Not signed in");
    public string SupportPlatform =>
        $"{System.Runtime.InteropServices.RuntimeInformation.OSDescription.Trim()} ({System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture})";
    public string SupportDiagnosticsStatus =>
        Settings.DiagnosticsImprovementOptIn ? "Enabled" : "Disabled";
    public string SupportInfoText => BuildSupportInfoText();
    public bool HasRecentAuthEmails => RecentAuthEmails.Count > 0;
    public bool HasAuthDevices => AuthDevices.Count > 0;
    /// <summary>
    /// A device counts only when it has no revocation time and its status is "active" in any letter
    /// case; a pending or revoked device does not.
    /// </summary>
    public bool HasTrustedRemoteDevices => TrustedRemoteDevices.Any(d =>
        !d.RevokedAtUtc.HasValue && string.Equals(d.Status, "active", StringComparison.OrdinalIgnoreCase));
    public string NdiInstallUrl => "https://ndi.video/tools/";
    public string NdiRuntimeCheckLabel => IsNdiRuntimeInstalled ? "Runtime installed: Yes" : "Runtime installed: No";
    public string NdiOutputWindowCheckLabel => IsNdiOutputWindowOpen ? "Output window open: Yes" : "Output window open: No";
    public string NdiStreamCheckLabel => IsNdiStreamActive ? "NDI stream active: Yes" : "NDI stream active: No";
    public string NdiNetworkHint => "Receiver should be on the same network/subnet for discovery.";
    public bool IsSelectedOutputModeScreen => SelectedDisplayOutputMode == DisplayOutputMode.Screen;
    public bool IsSelectedOutputModeNdi => SelectedDisplayOutputMode == DisplayOutputMode.Ndi;
    public string ActiveDisplayModeLabel => SelectedDisplayOutputMode == DisplayOutputMode.Screen ? "Screen" : "NDI";
    /// <summary>
    /// For screen output this follows stage presentation mode; for the other mode it follows
    /// NdiEnabled.
    /// </summary>
    public bool IsSelectedOutputModeActive => SelectedDisplayOutputMode == DisplayOutputMode.Screen
        ? IsStagePresentationModeActive
        : NdiEnabled;
    public string DisplayToggleStatusLabel => IsSelectedOutputModeActive ? "On" : "Off";
    public SettingsViewModel Settings { get; private set; }
    public UsageModalViewModel UsageModal { get; }
    public IRemoteControlService RemoteControl => _remoteControlService;
    /// <summary>
    /// macOS gets Cmd and every other OS Ctrl; the shortcut hints below are built from this.
    /// </summary>
    public string PrimaryModifierPill => OperatingSystem.IsMacOS() ? "Cmd" : "Ctrl";
    public string SearchShortcutHint => $"{PrimaryModifierPill}+F";
    public string ClearStageShortcutHint => $"{PrimaryModifierPill}+X";
    public string AppWindowTitle => "VerseRelay";
    public string AppBrandName => "VerseRelay";
    public string AppVersionPill => BuildAppVersionPill();
    public string AppLoadingTitle => "Loading VerseRelay...";
    public string AuthSignInTitle => "Sign in to your account";
    /// <summary>
    /// Listening is blocked only when the trimmed provider name contains "whisper" in any case and
    /// the model is not ready; a null provider is treated as empty and allowed.
    /// </summary>
    public bool CanStartListening =>
        !(SttProvider ?? string.Empty).Trim().Contains("whisper", StringComparison.OrdinalIgnoreCase) || IsWhisperReady;
    public string ListeningButtonTooltip => CanStartListening
        ? "Start/stop listening"
        : "Start/stop listening (requires Whisper model)";

    /// <summary>
    /// Private setters keep transcript stats writable only inside this class, while SetProperty
    /// still notifies the view.
    /// </summary>
    public int TranscriptWordCount
    {
        get => _transcriptWordCount;
        private set => SetProperty(ref _transcriptWordCount, value);
    }

    public string TranscriptStatsProviderName
    {
        get => _transcriptStatsProviderName;
        private set => SetProperty(ref _transcriptStatsProviderName, value);
    }

    public long TranscriptStatsPackets
    {
        get => _transcriptStatsPackets;
        private set => SetProperty(ref _transcriptStatsPackets, value);
    }

    public int TranscriptStatsStt
    {
        get => _transcriptStatsStt;
        private set => SetProperty(ref _transcriptStatsStt, value);
    }

    public int TranscriptStatsTranscripts
    {
        get => _transcriptStatsTranscripts;
        private set => SetProperty(ref _transcriptStatsTranscripts, value);
    }

    /// <summary>
    /// Prefers the informational version, falling back to the assembly version, then to "vdev" when
    /// neither exists.
    /// </summary>
    private static string BuildAppVersionPill()
    {
        var assembly = System.Reflection.Assembly.GetEntryAssembly();
        var informational = assembly?.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informational))
        {
            // Build metadata after '+' is dropped, e.g. "1.4.2+abc123" becomes "v1.4.2".
            var plusIndex = informational.IndexOf('+');
            if (plusIndex >= 0)
                informational = informational[..plusIndex];
            informational = informational.Trim();
            if (!string.IsNullOrWhiteSpace(informational))
                return $"v{informational}";
        }

        // Version.Build is -1 when undefined, so Math.Max turns version 2.1 into "v2.1.0".
        var version = assembly?.GetName().Version;
        if (version != null)
            return $"v{version.Major}.{version.Minor}.{Math.Max(0, version.Build)}";

        return "vdev";
    }

    public bool CanUseSemanticSearch => IsEmbeddingReady;
    /// <summary>
    /// With no auth guard service, cloud refinement counts as unavailable.
    /// </summary>
    private bool IsCloudQuoteRefinementAvailable => _authGuardService?.IsCloudAllowed ?? false;
    /// <summary>
    /// Refinement needs either cloud access or both the local quote model and the local runtime.
    /// </summary>
    public bool CanUseQuoteRefinement
        => IsCloudQuoteRefinementAvailable || (IsQuoteModelReady && IsLlamaRuntimeReady);

    public bool HasActiveLyricsSong => ActiveLyricsSong is not null;
    /// <summary>
    /// The playlist column collapses to zero width while editing lyrics and is a fixed 250 pixels
    /// otherwise.
    /// </summary>
    public GridLength LyricsPlaylistColumnWidth =>
        IsLyricsEditing ? new GridLength(0, GridUnitType.Pixel) : new GridLength(250, GridUnitType.Pixel);
    public bool HasPreparedLyrics => PreparedLyricsSongs.Count > 0;
    /// <summary>
    /// Only a count of exactly one uses the singular, so 0 gives "0 songs".
    /// </summary>
    public string PreparedLyricsCountLabel => PreparedLyricsSongs.Count == 1
        ? "1 song"
        : $"{PreparedLyricsSongs.Count} songs";
    /// <summary>
    /// True whenever the neighbour lookup finds an item in that direction.
    /// </summary>
    public bool CanLoadNextPreparedLyrics => GetNextPreparedLyricsItem() is not null;
    public bool CanLoadPreviousPreparedLyrics => GetPreviousPreparedLyricsItem() is not null;
    public bool HasLyricsPreviewDraft => LyricsPreviewDraft is not null;
    public bool IsLyricsSearchMode => string.Equals(LyricsModalMode, "search", StringComparison.OrdinalIgnoreCase);
    public bool IsLyricsPasteMode => string.Equals(LyricsModalMode, "paste", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// The getter resolves the preset from the active song's theme id. The setter does nothing
    /// without an active song; otherwise it stores the id (null clears it), notifies, then starts
    /// the reload without awaiting it.
    /// </summary>
    public StageThemePresetDto ActiveSongLyricsThemePreset
    {
        get => ResolveLyricsThemePreset(ActiveLyricsSong?.LyricsThemeId);
        set
        {
            if (ActiveLyricsSong is null)
                return;

            ActiveLyricsSong.LyricsThemeId = value?.Id;
            OnPropertyChanged(nameof(ActiveSongLyricsThemePreset));
            _ = ReloadActiveLyricsSongThemeAsync(false);
        }
    }

    /// <summary>
    /// Unlike the active-song preset, changing the preview theme only records the id and notifies;
    /// no reload is started.
    /// </summary>
    public StageThemePresetDto LyricsPreviewThemePreset
    {
        get => ResolveLyricsThemePreset(LyricsPreviewDraft?.LyricsThemeId);
        set
        {
            if (LyricsPreviewDraft is null)
                return;

            LyricsPreviewDraft.LyricsThemeId = value?.Id;
            OnPropertyChanged(nameof(LyricsPreviewThemePreset));
        }
    }
    /// <summary>
    /// An empty or whitespace filter returns the whole collection. Otherwise the result is a lazy
    /// query, re-evaluated on each enumeration, that passes each song's cached search text when the
    /// index has one so the text isn't rebuilt per song.
    /// </summary>
    public IEnumerable<SongDto> FilteredLyricsLibrarySongs
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(LyricsLibraryFilter))
                return LyricsLibrarySongs.Where(s =>
                    SongMatchesLyricsLibraryFilter(
                        s,
                        LyricsLibraryFilter,
                        _lyricsLibrarySearchIndex.TryGetValue(s.Id, out var searchText) ? searchText : null));

            return LyricsLibrarySongs;
        }
    }
    /// <summary>
    /// The filter is normalized first, e.g. "  Amazing   GRACE " becomes "amazing grace"; a blank
    /// result matches every song. Matching is a case-insensitive substring test on the search text.
    /// </summary>
    public static bool SongMatchesLyricsLibraryFilter(SongDto song, string filter, string indexedSearchText = null)
    {
        var normalizedFilter = NormalizeLyricsLibrarySearchText(filter);
        if (string.IsNullOrWhiteSpace(normalizedFilter))
            return true;

        // Blank or missing cached text makes the search text be rebuilt from the song itself.
        var searchText = string.IsNullOrWhiteSpace(indexedSearchText)
            ? BuildLyricsLibrarySearchText(song)
            : indexedSearchText;
        return searchText.Contains(normalizedFilter, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Joins title, artist, then each section label followed by its lines, skipping null or blank
    /// parts; null Sections or Lines are treated as empty.
    /// </summary>
    public static string BuildLyricsLibrarySearchText(SongDto song)
    {
        var parts = new List<string?> { song.Title, song.Artist };
        foreach (var section in song.Sections ?? new List<SongSectionDto>())
        {
            parts.Add(section.Label);
            foreach (var line in section.Lines ?? new List<string>())
                parts.Add(line);
        }

        return NormalizeLyricsLibrarySearchText(string.Join(
            " ",
            parts.Where(part => !string.IsNullOrWhiteSpace(part))));
    }

    /// <summary>
    /// Trims, lowercases with the invariant culture, splits on any whitespace and rejoins with
    /// single spaces; null becomes empty. Line breaks therefore act as spaces, so a phrase spanning
    /// two lyric lines, such as "grace how", still matches.
    /// </summary>
    private static string NormalizeLyricsLibrarySearchText(string value)
    {
        return string.Join(" ", (value ?? string.Empty)
            .Trim()
            .ToLowerInvariant()
            .Split(default(char[]), StringSplitOptions.RemoveEmptyEntries));
    }
    public bool IsAuthModeLogin => string.Equals(AuthMode, "login", StringComparison.OrdinalIgnoreCase);
    public bool IsAuthModeSignup => string.Equals(AuthMode, "signup", StringComparison.OrdinalIgnoreCase);
    public bool IsAuthModeForgot => string.Equals(AuthMode, "forgot", StringComparison.OrdinalIgnoreCase);
    public bool IsAuthModeReset => string.Equals(AuthMode, "reset", StringComparison.OrdinalIgnoreCase);
    public bool IsAuthModeChangePassword => string.Equals(AuthMode, "change", StringComparison.OrdinalIgnoreCase);
    public bool IsAuthModeDevices => string.Equals(AuthMode, "devices", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Constant false, so the password field is hidden in login mode.
    /// </summary>
    public bool IsNativePasswordLoginEnabled => false;
    /// <summary>
    /// The password field shows in signup, reset and any unrecognized mode, and is hidden for
    /// forgot, change, devices and login.
    /// </summary>
    public bool IsAuthPasswordVisible => !IsAuthModeForgot && !IsAuthModeChangePassword && !IsAuthModeDevices
        && (!IsAuthModeLogin || IsNativePasswordLoginEnabled);
    public bool IsAuthShowResendVerification => IsAuthModeSignup;
    public bool IsRecentEmailPickerVisible => HasRecentAuthEmails && _showRecentEmailPicker;
    /// <summary>
    /// Shown only for an error status whose code equals "device_limit_exceeded" in any case.
    /// </summary>
    public bool IsAuthDeviceLimitActionVisible => IsAuthStatusError &&
        string.Equals(AuthStatusCode, "device_limit_exceeded", StringComparison.OrdinalIgnoreCase);
    public string CurrentDeviceIdForDisplay => _desktopAuthService?.DeviceId ?? "Unknown";
    public bool CanOpenCloudPanels => IsCloudActionsEnabled;

    /// <summary>
    /// Progress is clamped to 0–1 before scaling, so 1.3 shows "100%" and 0.456 shows "46%";
    /// Math.Round rounds halves to even, so 0.125 shows "12%".
    /// </summary>
    public string ResourceSetupProgressPercent => $"{Math.Round(Math.Clamp(ResourceSetupProgress, 0, 1) * 100):F0}%";
    /// <summary>
    /// Setup can start only when it is not complete, not running and not failed.
    /// </summary>
    public bool CanStartResourceSetupNow => !IsResourceSetupComplete && !IsResourceSetupInProgress && !IsResourceSetupFailed;
    public string ResourceSetupStartActionLabel => IsResourceSetupConsentRequired
        ? "Start setup"
        : "Download now";
    /// <summary>
    /// The banner can be dismissed only when setup is idle and no consent is pending.
    /// </summary>
    public bool CanDismissResourceSetupBanner => !IsResourceSetupInProgress && !IsResourceSetupConsentRequired;
    public bool HasChapterSuggestions =>
        !string.IsNullOrWhiteSpace(ChapterAlternateSuggestion) || SisterBookSuggestions.Count > 0;
    /// <summary>
    /// The tour waits while the sign-in card covers the window it points at.
    /// </summary>
    public bool IsOnboardingTourVisible => IsOnboardingOpen && !IsBootstrapping && !IsAuthGateVisible;
    /// <summary>
    /// These fall back to default text when there is no current step.
    /// </summary>
    public string OnboardingTitle => GetCurrentOnboardingStep()?.Title ?? "Welcome";
    public string OnboardingBody => GetCurrentOnboardingStep()?.Body ?? "Let's take a quick look around.";
    public string CurrentOnboardingTargetKey => GetCurrentOnboardingStep()?.TargetKey ?? string.Empty;
    public int OnboardingTotalSteps => OnboardingSteps.Count;
    /// <summary>
    /// The step number is one-based and clamped into 1..total, e.g. index 2 of 5 steps reads "Step
    /// 3 of 5"; the upper bound is at least 1 even for an empty list.
    /// </summary>
    public int OnboardingStepNumber => Math.Clamp(OnboardingStepIndex + 1, 1, Math.Max(1, OnboardingTotalSteps));
    public string OnboardingProgressText => $"Step {OnboardingStepNumber} of {OnboardingTotalSteps}";
    public bool CanGoToPreviousOnboardingStep => OnboardingStepIndex > 0;
    /// <summary>
    /// Only the last index, total minus one, shows "Finish"; with an empty list index 0 is not
    /// below -1, so it also shows "Finish".
    /// </summary>
    public string OnboardingPrimaryActionLabel => OnboardingStepIndex < OnboardingTotalSteps - 1 ? "Next" : "Finish";

    public bool HasStageBibleSuggestion => !string.IsNullOrEmpty(StageBibleSuggestion);

    /// <summary>
    /// True only when a version is selected and its IsLocal is false; with no selection the
    /// comparison gives false.
    /// </summary>
    public bool IsSelectedBibleVersionCloud => SelectedAvailableVersion?.IsLocal == false;

    public string SelectedBibleVersionLatencyHint => CloudBibleLatencyHintMessage;

    /// <summary>
    /// The getter matches SelectedVersionId case-insensitively and returns null for a blank or
    /// unknown id. The setter only starts SelectVersionAsync and ignores null, so the getter
    /// changes once that call updates SelectedVersionId.
    /// </summary>
    public BibleVersionDto? SelectedAvailableVersion
    {
        get => string.IsNullOrWhiteSpace(SelectedVersionId)
            ? null
            : AvailableVersions.FirstOrDefault(v =>
                string.Equals(v.Id, SelectedVersionId, StringComparison.OrdinalIgnoreCase));
        set
        {
            if (value is not null)
                _ = SelectVersionAsync(value.Id);
        }
    }
    /// <summary>
    /// Returns early while preferences are loading or tabs are being applied, so those programmatic
    /// changes are not saved. Hiding the last visible tab is undone and reported instead of saved;
    /// any other change starts a save that is not awaited.
    /// </summary>
    private void OnRemoteControlVisibleTabChanged(string tab, bool value)
    {
        if (_isLoadingRemoteControlPreferences || _isApplyingRemoteControlVisibleTabs)
            return;

        if (!value && !HasAnyRemoteControlTabVisible())
        {
            // The guard flag makes the property change caused by re-showing the tab return early
            // here instead of re-entering; finally clears it even if the setter throws.
            _isApplyingRemoteControlVisibleTabs = true;
            try
            {
                SetRemoteControlTabVisibility(tab, visible: true);
            }
            finally
            {
                _isApplyingRemoteControlVisibleTabs = false;
            }

            StatusMessage = "Keep at least one remote tab visible.";
            return;
        }

        _ = SaveRemoteControlPreferencesAsync();
    }

    private bool HasAnyRemoteControlTabVisible()
        => RemoteControlBibleTabVisible ||
           RemoteControlSuggestionsTabVisible ||
           RemoteControlQuotesTabVisible ||
           RemoteControlLyricsTabVisible;

    /// <summary>
    /// Collects names in a fixed order and passes them through the shared contract's normalization
    /// before returning.
    /// </summary>
    private List<string> GetRemoteControlVisibleTabs()
    {
        var visibleTabs = new List<string>();
        if (RemoteControlBibleTabVisible)
            visibleTabs.Add("bible");
        if (RemoteControlSuggestionsTabVisible)
            visibleTabs.Add("suggestions");
        if (RemoteControlQuotesTabVisible)
            visibleTabs.Add("quotes");
        if (RemoteControlLyricsTabVisible)
            visibleTabs.Add("lyrics");

        return RemoteControlTabContract.NormalizeVisibleTabs(visibleTabs);
    }

    /// <summary>
    /// All four flags are set under the guard flag, so no per-flag save runs and the last-tab check
    /// never sees the half-applied state.
    /// </summary>
    private void ApplyRemoteControlVisibleTabs(IEnumerable<string> visibleTabs)
    {
        var normalized = RemoteControlTabContract.NormalizeVisibleTabs(visibleTabs);
        _isApplyingRemoteControlVisibleTabs = true;
        try
        {
            RemoteControlBibleTabVisible = normalized.Contains("bible");
            RemoteControlSuggestionsTabVisible = normalized.Contains("suggestions");
            RemoteControlQuotesTabVisible = normalized.Contains("quotes");
            RemoteControlLyricsTabVisible = normalized.Contains("lyrics");
        }
        finally
        {
            _isApplyingRemoteControlVisibleTabs = false;
        }
    }

    /// <summary>
    /// Unknown tab names are ignored, and the match is case-sensitive.
    /// </summary>
    private void SetRemoteControlTabVisibility(string tab, bool visible)
    {
        switch (tab)
        {
            case "bible":
                RemoteControlBibleTabVisible = visible;
                break;
            case "suggestions":
                RemoteControlSuggestionsTabVisible = visible;
                break;
            case "quotes":
                RemoteControlQuotesTabVisible = visible;
                break;
            case "lyrics":
                RemoteControlLyricsTabVisible = visible;
                break;
        }
    }
}
