/*
 * Handlers that the CommunityToolkit.Mvvm generated property setters call after a value changes.
 * Most of them raise PropertyChanged for computed properties bound in the UI, since those have no
 * setter of their own to notify. Display, NDI, screen, remote-control and auto-send changes also
 * start preference saves without awaiting them. NDI edits rebuild the capture target while NDI is
 * running. Lyrics-mode handlers share the _syncingLyricsMode flag so that LyricsMode and
 * IsLyricsSectionMode can set each other without looping.
 */
using System;
using System.Net.Http;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using TelriRix.Application.DTOs;
using TelriRix.Application.Interfaces;
using TelriRix.Desktop.Services;
using TelriRix.Domain.Entities;

namespace TelriRix.Desktop.ViewModels;

public partial class LiveCastViewModel : ObservableObject, IDisposable
{
    partial void OnNdiEnabledChanged(bool value)
    {
        // Both of these computed properties read the NDI flag, so bound views must be told to read
        // them again.
        OnPropertyChanged(nameof(IsSelectedOutputModeActive));
        OnPropertyChanged(nameof(DisplayToggleStatusLabel));
    }

    // ── Stage Presentation Mode ──

    partial void OnIsStagePresentationModeActiveChanged(bool value)
    {
        OnPropertyChanged(nameof(IsSelectedOutputModeActive));
        OnPropertyChanged(nameof(DisplayToggleStatusLabel));
    }

    partial void OnSelectedDisplayOutputModeChanged(DisplayOutputMode value)
    {
        OnPropertyChanged(nameof(IsSelectedOutputModeScreen));
        OnPropertyChanged(nameof(IsSelectedOutputModeNdi));
        OnPropertyChanged(nameof(ActiveDisplayModeLabel));
        OnPropertyChanged(nameof(IsSelectedOutputModeActive));
        OnPropertyChanged(nameof(DisplayToggleStatusLabel));
        // The task is discarded so the setter returns at once; this handler never sees an
        // exception from the save.
        _ = SaveDisplayOutputPreferencesAsync();
    }

    // ── Remote Control QR ──

    partial void OnRemoteControlStartOnStartupChanged(bool value)
    {
        // Turning off start-on-startup also clears the email option, so that option can only stay
        // on while startup is on. Clearing it runs OnRemoteControlEmailSessionDetailsChanged,
        // which starts its own save, so one change can start two saves.
        if (!value && RemoteControlEmailSessionDetails)
        {
            RemoteControlEmailSessionDetails = false;
        }

        // Skipped while stored preferences are being applied, so loading values does not write
        // them straight back.
        if (!_isLoadingRemoteControlPreferences)
        {
            _ = SaveRemoteControlPreferencesAsync();
        }
    }

    partial void OnRemoteControlEmailSessionDetailsChanged(bool value)
    {
        if (!_isLoadingRemoteControlPreferences)
        {
            _ = SaveRemoteControlPreferencesAsync();
        }
    }

    /// <summary>
    /// Each tab toggle passes its tab key and new state to one shared handler.
    /// </summary>
    partial void OnRemoteControlBibleTabVisibleChanged(bool value) =>
        OnRemoteControlVisibleTabChanged("bible", value);

    partial void OnRemoteControlSuggestionsTabVisibleChanged(bool value) =>
        OnRemoteControlVisibleTabChanged("suggestions", value);

    partial void OnRemoteControlQuotesTabVisibleChanged(bool value) =>
        OnRemoteControlVisibleTabChanged("quotes", value);

    partial void OnRemoteControlLyricsTabVisibleChanged(bool value) =>
        OnRemoteControlVisibleTabChanged("lyrics", value);

    // ── Screen Selection ──

    partial void OnSelectedScreenIndexChanged(int value)
    {
        // Only the preference is saved here; nothing in this handler moves output to the chosen
        // screen.
        _ = SaveDisplayOutputPreferencesAsync();
    }

    // ── NDI Settings ──

    partial void OnNdiStreamNameChanged(string value)
    {
        // The property pattern fails on a null service as well as an unavailable one, so the
        // capture target is rebuilt only when NDI can actually run. The save below runs either
        // way, so edits made while NDI is off still persist.
        if (NdiEnabled && _ndiService is { IsAvailable: true })
            _ = EnsureNdiCaptureTargetAsync();
        _ = SaveDisplayOutputPreferencesAsync();
    }

    partial void OnNdiResolutionPresetChanged(string value)
    {
        if (NdiEnabled && _ndiService is { IsAvailable: true })
            _ = EnsureNdiCaptureTargetAsync();
        _ = SaveDisplayOutputPreferencesAsync();
    }

    partial void OnNdiFrameRatePresetChanged(string value)
    {
        if (NdiEnabled && _ndiService is { IsAvailable: true })
            _ = EnsureNdiCaptureTargetAsync();
        _ = SaveDisplayOutputPreferencesAsync();
    }

    partial void OnNdiTransparentEnabledChanged(bool value)
    {
        if (NdiEnabled && _ndiService is { IsAvailable: true })
            _ = EnsureNdiCaptureTargetAsync();
        _ = SaveDisplayOutputPreferencesAsync();
    }

    partial void OnSttProviderChanged(string value)
    {
        // Changing the provider can change whether listening is allowed and what the tooltip and
        // support text say.
        UpdateTranscriptStatsProviderName();
        OnPropertyChanged(nameof(CanStartListening));
        OnPropertyChanged(nameof(ListeningButtonTooltip));
        OnPropertyChanged(nameof(SupportInfoText));
    }

    partial void OnSearchQueryChanged(string value)
    {
        // A blank query empties the results. A non-blank one leaves the current results in place
        // until a search replaces them, and the flyout state is recomputed in both cases.
        if (string.IsNullOrWhiteSpace(value))
        {
            SearchResults.Clear();
        }

        UpdateSearchFlyoutState();
    }

    /// <summary>
    /// The approved order and lyrics selection depend on all three staged fields, so a change to
    /// any of them rebuilds both.
    /// </summary>
    partial void OnStagedReferenceChanged(string value) { RebuildApprovedOrder(); RefreshLyricsSelectionState(); }
    partial void OnStagedTextChanged(string value) { RebuildApprovedOrder(); RefreshLyricsSelectionState(); }
    partial void OnStagedTypeChanged(string value) { RebuildApprovedOrder(); RefreshLyricsSelectionState(); }
    partial void OnIsBibleTabActiveChanged(bool value) { UpdateSearchFlyoutState(); }

    // ======================================
    // LYRICS LIBRARY
    // ======================================

    partial void OnLyricsLibraryFilterChanged(string value) =>
        OnPropertyChanged(nameof(FilteredLyricsLibrarySongs));

    partial void OnLyricsPreviewDraftChanged(LyricsPreviewDraft? value)
    {
        OnPropertyChanged(nameof(HasLyricsPreviewDraft));
        OnPropertyChanged(nameof(LyricsPreviewThemePreset));
    }

    partial void OnActiveLyricsSongChanged(TelriRix.Application.DTOs.SongDto? value)
    {
        OnPropertyChanged(nameof(HasActiveLyricsSong));
        OnPropertyChanged(nameof(ActiveSongLyricsThemePreset));
        RebuildLyricsSections();
        RefreshPreparedLyricsActiveState();
        OnPropertyChanged(nameof(CanLoadNextPreparedLyrics));
        OnPropertyChanged(nameof(CanLoadPreviousPreparedLyrics));
    }

    partial void OnLyricsModeChanged(string value)
    {
        // Assigning LyricsMode below re-enters this handler, and setting IsLyricsSectionMode runs
        // its handler. Both return here while the flag is set. Null or blank becomes "line", and "
        // Section " is trimmed and lowercased to "section". Either result then passes through
        // NormalizeLyricsDisplayMode, whose result is written back.
        if (_syncingLyricsMode) return;
        _syncingLyricsMode = true;
        var normalized = string.IsNullOrWhiteSpace(value) ? "line" : value.Trim().ToLowerInvariant();
        normalized = NormalizeLyricsDisplayMode(normalized);
        LyricsMode = normalized;
        IsLyricsSectionMode = normalized == "section";
        _syncingLyricsMode = false;

        // The mode is stored on the active song, so the song keeps its own display mode.
        if (ActiveLyricsSong != null) ActiveLyricsSong.LyricsDisplayMode = normalized;

        // Only lyrics that are already staged with text are refreshed and republished, so the
        // output picks up the new mode at once. Other staged types are left untouched.
        if (string.Equals(StagedType, "lyrics", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(StagedText))
        {
            RefreshStagedTrailContext(StagedLyricsSectionOrder, StagedLyricsLineIndex, StagedText);
            RefreshCurrentStageCanvasState();
            PublishCurrentStagedItemWithTheme(GetStyleForStageType("lyrics"));
        }
    }

    partial void OnWrapLongLyricsLinesChanged(bool value)
    {
        // The song copy is updated even while display preferences are being applied. The stage
        // refresh is skipped then, because the preference application handles it.
        if (ActiveLyricsSong != null) ActiveLyricsSong.WrapLongLyricsLines = value;
        if (_applyingLyricsDisplayPreferences) return;

        if (string.Equals(StagedType, "lyrics", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(StagedText))
        {
            RefreshCurrentStageCanvasState();
            PublishCurrentStagedItemWithTheme(GetStyleForStageType("lyrics"));
        }
    }

    partial void OnIsLyricsEditingChanged(bool value)
    {
        OnPropertyChanged(nameof(LyricsPlaylistColumnWidth));
    }

    partial void OnIsLyricsSectionModeChanged(bool value)
    {
        // Returns while OnLyricsModeChanged or the song's preferences set this flag. A change that
        // starts here writes LyricsMode, whose handler then updates the song and the stage.
        if (_syncingLyricsMode) return;
        // Setting the flag always selects section mode. Clearing it falls back to "line" only when
        // the mode was "section", so any other mode is kept.
        if (value)
            LyricsMode = "section";
        else if (string.Equals(LyricsMode, "section", StringComparison.OrdinalIgnoreCase))
            LyricsMode = "line";
    }

    partial void OnLyricsModalModeChanged(string value)
    {
        OnPropertyChanged(nameof(IsLyricsSearchMode));
        OnPropertyChanged(nameof(IsLyricsPasteMode));
    }

    partial void OnSelectedVerseChanged(BibleVerseItemVm? value)
    {
        // A null selection is replaced with the preferred verse whenever the chapter has verses.
        // If the resolver also returns null, the setter sees no change and this handler does not
        // run again.
        if (value is null && ChapterVerses.Count > 0)
        {
            SelectedVerse = ResolvePreferredChapterSelection(null);
        }
    }

    partial void OnChapterAlternateSuggestionChanged(string? value)
    {
        OnPropertyChanged(nameof(HasChapterSuggestions));
    }

    partial void OnSelectedVersionIdChanged(string value)
    {
        // These computed properties all derive from the selected version id.
        OnPropertyChanged(nameof(SelectedAvailableVersion));
        OnPropertyChanged(nameof(IsSelectedBibleVersionCloud));
        OnPropertyChanged(nameof(SelectedBibleVersionLatencyHint));
        OnPropertyChanged(nameof(SupportInfoText));
    }

    partial void OnQuoteDraftTitleInputChanged(string value)
    {
        RefreshCanSaveAddQuoteTitleAsDefault();
    }

    partial void OnIsBootstrappingChanged(bool value)
    {
        // Tour visibility depends on bootstrapping, the onboarding flag and the auth gate, so each
        // of their handlers raises it.
        OnPropertyChanged(nameof(IsOnboardingTourVisible));
    }

    partial void OnIsOnboardingOpenChanged(bool value)
    {
        OnPropertyChanged(nameof(IsOnboardingTourVisible));
    }

    partial void OnOnboardingStepIndexChanged(int value)
    {
        // All step-dependent texts and navigation states derive from the step index.
        OnPropertyChanged(nameof(OnboardingTitle));
        OnPropertyChanged(nameof(OnboardingBody));
        OnPropertyChanged(nameof(CurrentOnboardingTargetKey));
        OnPropertyChanged(nameof(OnboardingTotalSteps));
        OnPropertyChanged(nameof(OnboardingStepNumber));
        OnPropertyChanged(nameof(OnboardingProgressText));
        OnPropertyChanged(nameof(CanGoToPreviousOnboardingStep));
        OnPropertyChanged(nameof(OnboardingPrimaryActionLabel));
    }

    partial void OnSettingsTabIndexChanged(int value)
    {
        // Each tab flag compares against the index, so all of them are raised together.
        OnPropertyChanged(nameof(SettingsActiveTabLabel));
        OnPropertyChanged(nameof(IsSettingsGeneralTabSelected));
        OnPropertyChanged(nameof(IsSettingsDisplayTabSelected));
        OnPropertyChanged(nameof(IsSettingsAudioTabSelected));
        OnPropertyChanged(nameof(IsSettingsDataTabSelected));
        OnPropertyChanged(nameof(IsSettingsHelpTabSelected));
    }

    // ======================================
    // AUTH UI
    // ======================================

    partial void OnIsAuthGateVisibleChanged(bool value)
    {
        OnPropertyChanged(nameof(IsOnboardingTourVisible));
        // Showing the gate resets the recent-email picker to visible. Hiding the gate leaves the
        // picker flag as it was.
        if (value)
        {
            _showRecentEmailPicker = true;
            OnPropertyChanged(nameof(IsRecentEmailPickerVisible));
        }
    }

    partial void OnAuthModeChanged(string value)
    {
        OnPropertyChanged(nameof(IsAuthModeLogin));
        OnPropertyChanged(nameof(IsAuthModeSignup));
        OnPropertyChanged(nameof(IsAuthModeForgot));
        OnPropertyChanged(nameof(IsAuthModeReset));
        OnPropertyChanged(nameof(IsAuthModeChangePassword));
        OnPropertyChanged(nameof(IsAuthModeDevices));
        OnPropertyChanged(nameof(IsNativePasswordLoginEnabled));
        OnPropertyChanged(nameof(IsAuthPasswordVisible));
        OnPropertyChanged(nameof(IsAuthShowResendVerification));
    }

    partial void OnAuthStatusCodeChanged(string value)
    {
        // The device-limit action depends on both the status code and the error flag, so both
        // handlers raise it.
        OnPropertyChanged(nameof(IsAuthDeviceLimitActionVisible));
    }

    partial void OnIsAuthStatusErrorChanged(bool value)
    {
        OnPropertyChanged(nameof(IsAuthDeviceLimitActionVisible));
    }

    // ======================================
    // RESOURCE SETUP (first-launch overlay)
    // ======================================

    [ObservableProperty] private bool _isResourceSetupInProgress;

    // ======================================
    // PROMOTE-FOR-ME
    // ======================================

    partial void OnAutoSendToStageChanged(bool value)
    {
        // The new value is passed straight to the save, so the save gets the value this change
        // set.
        _ = SaveAutoSendPreferenceAsync(value);
    }
}
