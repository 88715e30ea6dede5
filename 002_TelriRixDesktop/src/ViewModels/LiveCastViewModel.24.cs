/*
 * Runs the UI commands of the live cast screen. CommunityToolkit's RelayCommand generator turns
 * each private method into a bindable command. The lyrics commands share state: the selection
 * collection and its key change together, the transcript preview list is renumbered after every
 * insert or removal, and collapse state lives in a key set. The session, queue and remote-control
 * commands mostly call injected services and then refresh queues, transcript or status text.
 * Derived UI properties are raised by hand with OnPropertyChanged, and NotifyCanExecuteChanged
 * runs after the remote-control state changes.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Configuration;
using System.Linq;
using TelriRix.Application.DTOs;
using TelriRix.Application.Services;
using TelriRix.Desktop.Services;
using TelriRix.Desktop.Updates;
using TelriRix.Domain.Entities;
using TelriRix.Infrastructure.Data;
using TelriRix.Infrastructure.Persistence;

namespace TelriRix.Desktop.ViewModels;

public partial class LiveCastViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// The toggle goes through SetLyricsSectionMode, so flipping the mode also runs the detail
    /// refresh, not just the flag change.
    /// </summary>
    [RelayCommand]
    private void ToggleLyricsSectionMode()
        => SetLyricsSectionMode(!IsLyricsSectionModeEnabled);

    [RelayCommand]
    private void SetLyricsSectionMode(bool isEnabled)
    {
        IsLyricsSectionModeEnabled = isEnabled;
        // This runs after the flag is assigned, so the refresh sees the new mode. It passes
        // refreshListFilter: true so the list filter is redone as well.
        RefreshCurrentLyricsDetail(refreshListFilter: true);
    }

    [RelayCommand]
    private void SetLyricsMode(string? mode)
    {
        // Anything other than the synced constant (compared case-insensitively) selects the
        // original mode, including null or an unknown string. The property therefore only ever
        // holds one of the two constants.
        SelectedLyricsLineDisplayMode = string.Equals(mode, LyricsLineDisplayModeSynced, StringComparison.OrdinalIgnoreCase)
            ? LyricsLineDisplayModeSynced
            : LyricsLineDisplayModeOriginal;
    }

    [RelayCommand]
    private void ToggleWrapLongLyricsLines()
        => IsWrapLongLyricsLinesEnabled = !IsWrapLongLyricsLinesEnabled;

    [RelayCommand]
    private void SetLyricsPreviewMode(string? mode)
    {
        // This uses the same two-way choice as SetLyricsMode but sets the preview's own property,
        // so the preview and main lyrics modes stay independent.
        SelectedLyricsPreviewLineDisplayMode = string.Equals(mode, LyricsLineDisplayModeSynced, StringComparison.OrdinalIgnoreCase)
            ? LyricsLineDisplayModeSynced
            : LyricsLineDisplayModeOriginal;
    }

    [RelayCommand]
    private void ToggleLyricsPreviewWrap()
        => IsLyricsPreviewWrapEnabled = !IsLyricsPreviewWrapEnabled;

    [RelayCommand]
    private void ToggleLyricsSectionCollapse(LyricsSectionDisplayItem? section)
    {
        if (section is null)
        {
            return;
        }

        // Collapse state is kept by key in _collapsedLyricsSectionKeys, not on the display item.
        var key = GetLyricsSectionKey(section);
        // Remove returns false when the key was absent, so one call acts as a toggle: a collapsed
        // section expands, any other section is added to the set and collapses.
        if (!_collapsedLyricsSectionKeys.Remove(key))
        {
            _collapsedLyricsSectionKeys.Add(key);
        }

        // The views are rebuilt because the changed key set is only reflected after rebuilding.
        RebuildLyricsDetailViews();
    }

    [RelayCommand]
    private void SelectLyricsSection(LyricsSectionDisplayItem? section)
    {
        // A section without a Line has nothing to select, so the command does nothing.
        if (section?.Line is null)
        {
            return;
        }

        // The selection is replaced by the section's single line, and the matching key is stored
        // alongside it so the collection and key stay in step.
        SelectedLyricsLines.Clear();
        SelectedLyricsLines.Add(section.Line);
        _selectedLyricsLineSelectionKey = GetLyricsLineSelectionKey(section.Line);
    }

    [RelayCommand]
    private void SelectLyricsLine(LyricsLineDisplayItem? line)
    {
        // Clearing comes first, so a null argument deselects everything and also resets the stored
        // key.
        SelectedLyricsLines.Clear();
        if (line is null)
        {
            _selectedLyricsLineSelectionKey = null;
            return;
        }

        SelectedLyricsLines.Add(line);
        _selectedLyricsLineSelectionKey = GetLyricsLineSelectionKey(line);
    }

    [RelayCommand]
    private void StageLyricsSection(LyricsSectionDisplayItem? section)
    {
        if (section is null)
        {
            return;
        }

        // The section is selected first, then each of its lines is staged in order. Lines without
        // a SourceLine are skipped by StageLyricsLine.
        SelectLyricsSection(section);
        foreach (var line in section.Lines)
        {
            StageLyricsLine(line);
        }
    }

    [RelayCommand]
    private void StageLyricsLine(LyricsLineDisplayItem? line)
    {
        if (line?.SourceLine is null)
        {
            return;
        }

        // StageSelectedEntity works from SelectedTranscriptPreviewLine, so that property is set
        // first. After staging a whole section, the section's last staged line is left selected
        // there.
        SelectedTranscriptPreviewLine = line.SourceLine;
        StageSelectedEntity();
    }

    [RelayCommand]
    private async Task SaveLyricsEditsAsync()
    {
        // Nothing is saved without both a session and a selected lyrics line.
        if (SelectedAudioSession is null || SelectedLyricsLine is null)
        {
            return;
        }

        // A line is only sent when it is being edited or flagged as suspected sung text, and its
        // edit differs from the stored translation; null edit text is sent as an empty string.
        // Example: an edited line with changed text, an edited line left unchanged and a flagged
        // line with changed text give two updates.
        var updates = EditingLyricsDetails
            .Where(line => (line.IsEditing || line.Line.IsSuspectedSungText)
                && !line.Line.EqualsTranslationText(line.EditTranslationText))
            .Select(line => new TranscriptTranslationLineUpdate
            {
                Id = line.Line.Id,
                TranslationText = line.EditTranslationText ?? string.Empty
            })
            .ToList();

        if (updates.Count == 0)
        {
            SetStatusMessage("None of these lines have translation text changes to save.");
            return;
        }

        // The count is shown before the save starts.
        StatusMessage = $"Saving up to {updates.Count} line(s)...";
        await RunOperationAsync("Saving lines...", async () =>
        {
            // A null result from the service becomes an InvalidOperationException, so none of the
            // refreshes below run.
            var updatedSession = await _sessionManagementService.UpdateTranscriptTranslationTextsAsync(SelectedAudioSession.Id, updates, CancellationToken.None)
                ?? throw new InvalidOperationException("Could not save these lines.");

            ProjectMonitoringStatus? status = null;
            var mustRefreshMonitoring = false;
            // Each queue is checked separately for items from this session. Only the pending
            // refresh returns a status, and that status feeds the final message. The queues are
            // reloaded once at the end if any refresh ran.
            if (PendingItems.Any(item => item.SessionId == updatedSession.Id))
            {
                status = await _monitoringService.RefreshPendingVersesForSessionAsync(updatedSession.Id, CancellationToken.None);
                mustRefreshMonitoring = true;
            }

            if (ApprovedItems.Any(item => item.SessionId == updatedSession.Id))
            {
                await _monitoringService.RefreshStaleApprovedVersesForSessionAsync(updatedSession.Id, CancellationToken.None);
                mustRefreshMonitoring = true;
            }

            if (SentItems.Any(item => item.SessionId == updatedSession.Id))
            {
                await _monitoringService.RefreshStaleSentVersesForSessionAsync(updatedSession.Id, CancellationToken.None);
                mustRefreshMonitoring = true;
            }

            if (mustRefreshMonitoring)
            {
                await RefreshQueuesAsync();
            }

            // The transcript is always reloaded from the saved session, whether or not any queue
            // was refreshed.
            await LoadTranscriptForSessionAsync(updatedSession.Id);
            SetStatusMessage(status is null
                ? $"Saved translation text for {updates.Count} line(s)."
                : $"Saved {updates.Count} line(s). {FormatPendingStatus(status)}");
        });
    }

    [RelayCommand]
    private void StartLyricsEdit()
    {
        // ToList passes a snapshot of the current selection rather than the live collection.
        StartEditingLyricsLines(SelectedLyricsLines.ToList());
    }

    [RelayCommand]
    private void CancelLyricsEdit()
    {
        // Each edited line's text is reset to its stored translation before the editing list is
        // emptied.
        var editingLines = EditingLyricsDetails;
        if (editingLines.Count == 0)
        {
            return;
        }

        foreach (var line in editingLines)
        {
            line.EditTranslationText = line.Line.TranslationText;
        }
        EditingLyricsDetails = [];
        StatusMessage = "Ready";
    }

    [RelayCommand]
    private void AddLyricsLine(LyricsSectionDisplayItem? section)
    {
        if (SelectedAudioSession is null || section is null)
        {
            return;
        }

        var position = section.Line?.Position ?? SelectedLyricsLine?.Position ?? _transcriptPreviewLines.Count + 1;
        var line = new TranscriptPreviewLine { Position = position };
        _transcriptPreviewLines.Insert(Math.Clamp(position - 1, 0, _transcriptPreviewLines.Count), line);

        // Renumbers every line 1..n after the insert, so the new line keeps its place in the
        // order; positions always end up contiguous and one-based.
        for (var i = 0; i < _transcriptPreviewLines.Count; i++)
        {
            _transcriptPreviewLines[i].Position = i + 1;
        }

        // Positions have changed, so the selection and its key are cleared. Then the views are
        // rebuilt, the line count is raised and the edit state is updated.
        SelectedLyricsLines.Clear();
        _selectedLyricsLineSelectionKey = null;
        RebuildLyricsDetailViews();
        NotifyTranscriptLineCountChanged();
        UpdateLyricsEditState();
    }

    [RelayCommand]
    private void RemoveLyricsLine(LyricsLineDisplayItem? line)
    {
        if (SelectedAudioSession is null || line?.SourceLine is null)
        {
            return;
        }

        var sourceLine = line.SourceLine;
        // Removal is by reference to the line's SourceLine. If that object is not in the list,
        // nothing is removed, but the renumbering below still runs.
        _transcriptPreviewLines.Remove(sourceLine);

        for (var i = 0; i < _transcriptPreviewLines.Count; i++)
        {
            _transcriptPreviewLines[i].Position = i + 1;
        }

        SelectedLyricsLines.Clear();
        _selectedLyricsLineSelectionKey = null;
        RebuildLyricsDetailViews();
        NotifyTranscriptLineCountChanged();
        UpdateLyricsEditState();
    }

    [RelayCommand]
    private void NavigateStageVerse(int delta)
    {
        // Navigation needs a selected entity and a non-empty queue.
        if (SelectedOutboundEntity is null || PrioritizedQueue.Count == 0)
        {
            return;
        }

        // The index is found by reference identity, so an equal but distinct object does not
        // match. The result is −1 when the selected entity is not in the queue.
        var selectedIndex = PrioritizedQueue
            .Select((item, index) => new { item, index })
            .FirstOrDefault(x => ReferenceEquals(x.item, SelectedOutboundEntity))?
            .index ?? -1;

        if (selectedIndex < 0)
        {
            return;
        }

        // The target is clamped to the queue's ends. Example: in a 4-item queue with index 3
        // selected, delta +1 clamps back to 3 and nothing changes; from index 1, delta −2 clamps
        // to 0.
        var targetIndex = Math.Clamp(selectedIndex + delta, 0, PrioritizedQueue.Count - 1);
        if (targetIndex == selectedIndex)
        {
            return;
        }

        SelectedOutboundEntity = PrioritizedQueue[targetIndex];
    }

    [RelayCommand]
    private void JumpToVerse(int searchResultIndex)
    {
        // ElementAtOrDefault yields null for an out-of-range index, and NavigateToReferenceAsync
        // returns at once on null. The task is discarded, not awaited.
        _ = NavigateToReferenceAsync(SearchResults.ElementAtOrDefault(searchResultIndex));
    }

    [RelayCommand]
    private void MoveSelectedChapterVerse(int delta)
    {
        // The async move is started without awaiting, so the command returns immediately.
        _ = MoveSelectedChapterVerseAsync(delta);
    }

    [RelayCommand]
    private void ToggleStagedSort()
    {
        // Any value other than "Unsorted" switches to "Unsorted", so the mode settles on one of
        // the two values.
        StagedSortMode = StagedSortMode == "Unsorted" ? "Adjacency" : "Unsorted";
    }

    [RelayCommand]
    private void ToggleAutoSendToStage()
    {
        IsAutoSendToStageEnabled = !IsAutoSendToStageEnabled;
        UpdateDisplayStatus();
    }

    [RelayCommand]
    private async Task NavigateToReferenceAsync(BibleVerse? verse)
    {
        if (verse is null)
        {
            return;
        }

        // Navigation uses only the verse's reference text.
        NavigateToReference(verse.VerseReference);
    }

    [RelayCommand]
    private void AddSearchResultToQueue(BibleVerse? verse)
    {
        if (verse is null || SelectedAudioSession is null)
        {
            return;
        }

        // The preamble is the selected Bible's name when one is selected, otherwise the verse
        // reference. The verse text falls back to the reference when it is blank.
        var refText = SelectedBible?.Name ?? verse.VerseReference;
        var verseText = string.IsNullOrWhiteSpace(verse.Text) ? verse.VerseReference : verse.Text;
        var now = DateTime.UtcNow;

        var pending = new PendingQueueItem
        {
            SessionId             = SelectedAudioSession.Id,
            TransciptTranslationId = SelectedTranscriptPreviewLine?.Id,
            VerseId               = verse.Id,
            ScripturePreamble     = refText,
            ScriptureText         = verseText,
            VerseReference        = verse.VerseReference,
            BibleId               = verse.BibleId,
            EvidenceText          = _selectedSuggestionLine?.Text ?? PendingEvidenceText,
            LastEvidenceAt        = now,
            Type                  = DisplayContentType.Scripture,
            Status                = ContentStatus.Pending
        };

        // The queue is reset to hold only this item: approved and sent lists are cleared, pending
        // is replaced, and the selection moves to the new item. CurrentTopic's change is raised
        // explicitly.
        _approvedItems.Clear();
        _sentItems.Clear();
        PendingItems.Clear();
        PendingItems.Add(pending);
        SelectedPendingItem = pending;
        SelectedApprovedItem = null;
        SelectedSentItem = null;
        CurrentTopic = string.Empty;
        OnPropertyChanged(nameof(CurrentTopic));

        SelectView("Ipm");
        SetStatusMessage($"Added {verse.VerseReference} to queue.");
    }

    [RelayCommand]
    private void DismissStageSuggestion()
    {
        // The suggestion is captured in a local before HideLyricsSuggestionsForSelectedLine runs,
        // so the same object is used for the ignore state and the status message.
        var suggestion = ActiveStageSuggestion;
        if (suggestion is null)
        {
            return;
        }

        HideLyricsSuggestionsForSelectedLine();
        // Only an ignored suggestion gets the dismissed flag persisted; any other suggestion is
        // only hidden for the selected line.
        if (suggestion.IsIgnored)
        {
            suggestion.IsDismissed = true;
            PersistIgnoredSuggestionIgnoreState(suggestion);
        }
        ApplyFilter();
        SetStatusMessage($"Dismissed {suggestion.VerseReference}.");
    }

    [RelayCommand]
    private async Task ResumeSessionAsync()
    {
        if (PendingNewSession is null)
        {
            return;
        }

        // Resuming drops the pending-session prompt, resets the badge and returns to the LiveCast
        // view. The await on Task.CompletedTask only satisfies the async signature.
        CleanupPendingNewSession();
        NotificationBadgeCount = 0;
        SelectView("LiveCast");
        StatusMessage = "Session resumed.";
        await Task.CompletedTask;
    }

    [RelayCommand]
    private async Task StartNewSessionManuallyAsync()
    {
        await ConfirmNewSessionAsync();
    }

    [RelayCommand]
    private async Task ConfirmNewSessionAsync()
    {
        if (PendingNewSession is null)
        {
            return;
        }

        // PendingNewSession is copied to a local before cleanup runs, so its SessionId is what
        // gets activated.
        var summary = PendingNewSession;
        CleanupPendingNewSession();
        // The pending session is made active first. Then a new session is created, made active and
        // the list reloaded. The selection is matched by SessionId and becomes null if the new
        // session is missing from the reloaded list.
        await _sessionManagementService.SetActiveSessionAsync(summary.SessionId, CancellationToken.None);
        NotificationBadgeCount = 0;
        SelectView("LiveCast");
        await RunOperationAsync("Starting new session...", async () =>
        {
            var newSession = await _sessionManagementService.CreateAudioSessionAsync(DateTime.Now, 30);
            await _sessionManagementService.SetActiveSessionAsync(newSession.Id, CancellationToken.None);
            await LoadSessionsAsync();
            SelectedAudioSession = AudioSessions.FirstOrDefault(x => x.SessionId == newSession.Id);
        });
    }

    [RelayCommand]
    private void CancelNewSession()
    {
        CleanupPendingNewSession();
        SelectView("LiveCast");
    }

    [RelayCommand]
    private void StayActive()
    {
        // Records activity with the monitor before closing the notification.
        _inactivityMonitorService.MarkActivity();
        IsInactivityNotificationOpen = false;
    }

    [RelayCommand]
    private async Task ResumeAfterInactivityAsync()
    {
        NotificationBadgeCount = 0;
        await Task.CompletedTask;
        IsInactivityNotificationOpen = false;
    }

    [RelayCommand]
    private async Task StartNewAfterInactivityAsync()
    {
        NotificationBadgeCount = 0;
        IsInactivityNotificationOpen = false;
        // This goes through ConfirmNewSessionAsync, which does nothing when there is no
        // PendingNewSession.
        await StartNewSessionManuallyAsync();
    }

    [RelayCommand]
    private async Task SaveQuoteTitleAsDefaultAsync(string? titleSentence)
    {
        // A blank title is ignored. Invalidate on the title sentence service is called only after
        // the save completes.
        if (string.IsNullOrWhiteSpace(titleSentence))
            return;

        await _sessionManagementService.SaveQuoteTitleSentenceAsync(titleSentence, CancellationToken.None);
        _titleSentenceService.Invalidate();
    }

    [RelayCommand]
    private void SetStagedFilter(string filterType)
    {
        // Only these three exact, case-sensitive values are accepted; anything else leaves the
        // filter unchanged.
        if (filterType != "All" && filterType != "Scripture" && filterType != "Quote")
            return;

        _stagedFilterType = filterType;
        ApplyFilter();
        // _stagedFilterType is a plain field, so the change notifications for the three
        // active-state properties are raised by hand.
        OnPropertyChanged(nameof(IsFilterAllActive));
        OnPropertyChanged(nameof(IsFilterScriptureActive));
        OnPropertyChanged(nameof(IsFilterQuoteActive));
    }

    [RelayCommand]
    private void MoveApprovedItem((int oldIndex, int newIndex) move)
        => _ = MoveApprovedItemAsync(move.oldIndex, move.newIndex);

    [RelayCommand]
    private async Task RefreshPendingVersesForSelectedVersionAsync()
    {
        if (SelectedAudioSession is null)
        {
            return;
        }

        // The refresh runs first, then the queues are reloaded so the lists show the refreshed
        // verses, then the status is reported.
        var status = await _monitoringService.RefreshPendingVersesForSessionAsync(SelectedAudioSession.Id, CancellationToken.None);
        await RefreshQueuesAsync();
        SetStatusMessage(FormatPendingStatus(status));
    }

    [RelayCommand]
    private async Task RefreshApprovedVersesForSelectedVersionAsync()
    {
        if (SelectedAudioSession is null)
        {
            return;
        }

        var refresh = await _monitoringService.RefreshStaleApprovedVersesForSessionAsync(SelectedAudioSession.Id, CancellationToken.None);
        await RefreshQueuesAsync();
        // A TranslationCount of zero means no approved scripture items were found; otherwise both
        // the refreshed and skipped counts are shown.
        SetStatusMessage(
            refresh.TranslationCount == 0
                ? "No approved scripture queue items found."
                : $"Updated {refresh.RefreshedCount} approved verse(s); skipped {refresh.SkippedCount}.");
    }

    [RelayCommand]
    private void OpenRemoteControlModal()
    {
        IsRemoteControlModalOpen = true;
    }

    [RelayCommand]
    private void CloseRemoteControlModal()
    {
        IsRemoteControlModalOpen = false;
        // Closing the modal also clears the connection code state.
        ClearRemoteConnectionCodeState();
    }

    [RelayCommand]
    private async Task RefreshTrustedRemoteDevicesAsync()
    {
        // Trusted devices can only be listed while remote control is stopped.
        if (_remoteControlService.IsActive)
        {
            StatusMessage = "Stop remote control before managing trusted devices.";
            return;
        }

        FeedbackMessage = string.Empty;
        RequestFeedbackMessage = string.Empty;
        try
        {
            // The list is cleared before fetching, so on failure it stays empty. A null result is
            // treated as no devices.
            TrustedRemoteDevices.Clear();
            var devices = await _remoteControlService.GetTrustedDevicesAsync(CancellationToken.None) ?? [];
            foreach (var device in devices)
            {
                TrustedRemoteDevices.Add(device);
            }

            StatusMessage = TrustedRemoteDevices.Count == 0
                ? "No trusted remote devices."
                : $"{TrustedRemoteDevices.Count} trusted remote device(s) loaded.";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not load trusted devices: {ex.Message}";
        }
    }

    [RelayCommand]
    private async Task RevokeTrustedRemoteDeviceAsync(DesktopTrustedRemoteDeviceDto? device)
    {
        if (device is null)
        {
            return;
        }

        FeedbackMessage = string.Empty;
        RequestFeedbackMessage = string.Empty;
        try
        {
            // The device is removed locally only after the service call succeeds; on an exception
            // the list is left as it was.
            await _remoteControlService.RevokeTrustedDeviceAsync(device.Id, CancellationToken.None);
            TrustedRemoteDevices.Remove(device);
            StatusMessage = "Trusted device removed.";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not remove trusted device: {ex.Message}";
        }
    }

    [RelayCommand]
    private async Task EnableRemoteControlAsync()
    {
        // The public URL is shown when the email service is not configured. The properties that
        // depend on it are raised.
        _remoteControlShowPublicUrl = !_remoteEmailService.IsConfigured;
        IsRemoteEmailSentFeedbackVisible = false;
        OnPropertyChanged(nameof(IsRemoteEmailComposeVisible));
        OnPropertyChanged(nameof(IsRemoteReadySplitPaneVisible));
        // Runtime configuration is loaded once, before the first enable, if it has not been
        // resolved yet.
        if (!_isRuntimeResolved)
        {
            await LoadRuntimeConfigurationAsync();
        }

        try
        {
            FeedbackMessage = string.Empty;
            RequestFeedbackMessage = string.Empty;
            IsRemoteControlConnecting = true;
            OnPropertyChanged(nameof(IsRemoteConnectionOverlayVisibleCopy));
            // The preferred Bible id is trimmed and becomes an empty string when the setting is
            // missing.
            var bibleId = _configuration.GetValue<string>("Bibles:PreferredBibleId")?.Trim() ?? string.Empty;
            var status = await _remoteControlService.EnableAsync(bibleId, CurrentScriptureMappings, CancellationToken.None);
            ApplyRemoteControlStatus(status, $"Remote control is {status.ToFriendlyState().ToTitleCase()}.");
            OnPropertyChanged(nameof(IsRemoteConnectionOverlayVisibleCopy));
            OnPropertyChanged(nameof(IsRemoteStopVisible));
            StopRemoteControlCommand.NotifyCanExecuteChanged();
        }
        catch (Exception ex)
        {
            // On failure every connection flag is reset and the status text reads "Failed".
            IsRemoteControlActive = false;
            IsRemoteCodeVisible = false;
            RemoteControlStatusText = "Failed";
            StatusMessage = $"Could not enable remote control: {ex.Message}";
            IsRemoteControlConnecting = false;
            OnPropertyChanged(nameof(IsRemoteConnectionOverlayVisibleCopy));
            StopRemoteControlCommand.NotifyCanExecuteChanged();
        }
    }

    [RelayCommand]
    private async Task StopRemoteControlAsync()
    {
        try
        {
            FeedbackMessage = string.Empty;
            RequestFeedbackMessage = string.Empty;
            // On success the disconnecting flag is cleared and the connection code is cleared
            // last. On failure the flag is cleared too, but the code is kept.
            IsRemoteControlDisconnecting = true;
            OnPropertyChanged(nameof(IsRemoteConnectionOverlayVisibleCopy));
            var status = await _remoteControlService.DisableAsync(CancellationToken.None);
            ApplyRemoteControlStatus(status, "Remote control stopped.");
            IsRemoteControlDisconnecting = false;
            OnPropertyChanged(nameof(IsRemoteConnectionOverlayVisibleCopy));
            OnPropertyChanged(nameof(IsRemoteStopVisible));
            StopRemoteControlCommand.NotifyCanExecuteChanged();
            await ClearRemoteConnectionCodeAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not stop remote control: {ex.Message}";
            IsRemoteControlDisconnecting = false;
            OnPropertyChanged(nameof(IsRemoteConnectionOverlayVisibleCopy));
            OnPropertyChanged(nameof(IsRemoteStopVisible));
            StopRemoteControlCommand.NotifyCanExecuteChanged();
        }
    }

    [RelayCommand]
    private async Task SendRemoteSessionEmailAsync()
    {
        // A blank list name falls back to "Default".
        var emailListName = string.IsNullOrWhiteSpace(SelectedRemoteEmailListName) ? "Default" : SelectedRemoteEmailListName.Trim();
        // At least one address must survive normalisation. The editor is still synced to settings
        // before returning.
        if (!NormalizeRemoteEmailAddresses(RemoteEmailAddresses).Any())
        {
            SetRemoteEmailFeedback("Add at least one valid email address.", isError: true);
            SyncRemoteEmailListEditorToSettings();
            return;
        }

        // A PublicUrl exists only once remote control has started, so sending is refused without
        // it.
        if (string.IsNullOrWhiteSpace(RemoteControlConnection.PublicUrl))
        {
            SetRemoteEmailFeedback("Start remote control before sending the email.", isError: true);
            return;
        }

        try
        {
            SetRemoteEmailFeedback("Sending email...", animate: true);
            SyncRemoteEmailListEditorToSettings();
            await SaveRuntimeConfigurationAsync();
            // The subject code is upper-cased. When it is blank, it is built from the default
            // session code prefix plus the connection code.
            var subjectCode = RemoteEmailSubjectCode?.Trim().ToUpperInvariant();
            if (string.IsNullOrWhiteSpace(subjectCode))
            {
                var prefix = await _sessionManagementService.GetDefaultTranscriptSessionCodePrefixAsync(CancellationToken.None);
                subjectCode = prefix + RemoteControlConnection.ConnectionCode;
            }

            // The Uri constructor throws on an invalid URL, which is caught below and reported as
            // an email failure.
            var pairingWebUri = new Uri(RemoteControlConnection.RemoteUrl);
            var reconnectWebUri = new Uri(RemoteControlConnection.ReconnectWebUrl);
            var emailHandoff = await _sharedLinkHandoffService.CreateForPairingEmailAsync(
                subjectCode,
                pairingWebUri,
                reconnectWebUri,
                CancellationToken.None);
            // The with-expression replaces the connection record so that RemoteUrl and PublicUrl
            // hold the handoff URLs. The email body and send call below use these new values.
            RemoteControlConnection = RemoteControlConnection with
            {
                RemoteUrl = emailHandoff.PairingUrl,
                PublicUrl = emailHandoff.ReconnectUrl
            };
            var subject = $"TelriRix remote control - {subjectCode}";
            var body = $"Pair this TelriRix Stage device with the following link or code, then press Enter.{RemoteControlConnection.EmailPairingDetails}";
            await _remoteEmailService.SendPublicUrlAsync(RemoteControlConnection.PublicUrl, RemoteControlConnection.RemoteUrl, RemoteControlConnection.ConnectionCode, emailListName, subject, body, CancellationToken.None);
            await RefreshRemoteEmailHistoryAsync();
            ShowRemoteEmailSentFeedbackNotification();
            // After sending, the history is refreshed, the sent notification is shown and the
            // remote-control window is hidden.
            await HideRemoteControlWindowForEmailedSessionAsync();
        }
        catch (Exception ex)
        {
            // A failure in any step shows both the email feedback and the status message.
            SetRemoteEmailFeedback($"Email failed: {ex.Message}", isError: true);
            StatusMessage = $"Remote email failed: {ex.Message}";
        }
    }

    [RelayCommand]
    private async Task ApproveRemotePairingAsync(RemotePendingRequestViewModel? pending)
    {
        if (pending is null)
        {
            return;
        }

        FeedbackMessage = string.Empty;
        RequestFeedbackMessage = string.Empty;
        try
        {
            await _remoteControlService.ApproveRemoteDeviceAsync(pending.RequestId, CancellationToken.None);
            StatusMessage = $"{pending.DeviceName} approved.";
            // The status is refreshed after approval so the pending and approved device state is
            // reloaded.
            await RefreshRemoteControlStatusAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not approve {pending.DeviceName}: {ex.Message}";
        }
    }

}
