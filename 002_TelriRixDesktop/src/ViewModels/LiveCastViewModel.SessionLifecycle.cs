/*
 * Manages the live-cast session's lifetime. At startup it decides whether to offer the last
 * session for resume, reuse an open empty one, or create a new one. It also handles the resume,
 * new-session and inactivity commands, and a timer-driven autosave gated by a dirty flag.
 * Activity, the dirty flag, ActiveSessionId and the two timers are shared by all of these, so
 * StartAutoSaveTimer runs only after a session decision has been made. Saved verses, quotes,
 * pending items and tab/chapter state are merged back on resume. Smaller helpers resolve the
 * speech-to-text provider label and persist per-user preferences through the settings service.
 */
using Avalonia;
using Avalonia.Threading;
using Avalonia.Controls.ApplicationLifetimes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http;
using System.Net.Http.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TelriRix.Application.Interfaces;
using TelriRix.Application.DTOs;
using TelriRix.Application.Scripture;
using TelriRix.Domain.Entities;
using TelriRix.Desktop.Services;
using TelriRix.Desktop.Models;
using TelriRix.Infrastructure.Services;

namespace TelriRix.Desktop.ViewModels;

public partial class LiveCastViewModel
{
    #region Dirty Tracking & Explicitness Utilities

    /// <summary>
    /// Builds "BOOK:chapter:verse:VERSION" with book and version uppercased invariantly, so lookups
    /// ignore case; e.g. BookId "jhn", 3, 16, VersionId "kjv" gives "JHN:3:16:KJV". A null BookId
    /// or VersionId leaves an empty segment. Verse text is not part of this key, unlike
    /// BuildVerseMergeKey.
    /// </summary>
    private static string MakeVerseIdentityKey(BibleVerse verse)
    {
        // Normalize: use uppercase book and version, include chapter:verse
        var book = verse.BookId?.ToUpperInvariant();
        var version = verse.VersionId?.ToUpperInvariant();
        return $"{book}:{verse.Chapter}:{verse.Verse}:{version}";
    }

    /// <summary>
    /// Clones with a staging-time timestamp and the label from
    /// ResolveVerseVersionDisplayLabel(verse, true); a blank resolved label keeps the verse's own
    /// VersionLabel.
    /// </summary>
    private BibleVerse CloneVerseForStaging(BibleVerse verse, DateTime timestamp)
    {
        return CloneVerseWithTimestamp(verse, timestamp, ResolveVerseVersionDisplayLabel(verse, true));
    }

    private static BibleVerse CloneVerseWithTimestamp(BibleVerse verse, DateTime timestamp, string? versionLabel = null)
    {
        // Fields are copied one by one into a new instance, so the source verse keeps its
        // timestamp; a property added to BibleVerse must be added here or clones will drop it.
        return new BibleVerse
        {
            Reference = verse.Reference,
            Text = verse.Text,
            Confidence = verse.Confidence,
            Timestamp = timestamp,
            IsInferred = verse.IsInferred,
            BookId = verse.BookId,
            Chapter = verse.Chapter,
            Verse = verse.Verse,
            VersionId = verse.VersionId,
            VersionLabel = string.IsNullOrWhiteSpace(versionLabel) ? verse.VersionLabel : versionLabel
        };
    }

    /// <summary>
    /// Determines if a verse should auto-stage. Final detections require higher confidence
    /// to override recent partial detections (reduce oscillation).
    /// </summary>
    private bool ShouldAutoStageVerse(BibleVerse verse, VerseFlowSource source)
    {
        // Each gate below returns false on its own; true is reached only when every check passes,
        // cheapest flags first.
        if (!AutoSendToStage)
        {
            return false;
        }

        // In transcript-only mode, only transcript detections may auto-stage
        var meetsConfidenceFloor = source is VerseFlowSource.TranscriptPartial or VerseFlowSource.TranscriptFinal;
        if (_autoSendTranscriptOnly && !meetsConfidenceFloor)
        {
            return false;
        }

        // Block manual search results from auto-staging (they're deliberate searches)
        if (source == VerseFlowSource.ManualSearchDetected)
        {
            return false;
        }

        // Require confidence threshold
        if (verse.Confidence < _autoSendConfidenceThreshold)
        {
            return false;
        }

        // Guard against rapid flip-flopping (no auto-stage within 1 second of the last decision)
        if ((DateTime.UtcNow - _lastAutoStageDecisionAt).TotalSeconds < 1.0)
        {
            return false;
        }

        // Don't re-stage the same verse
        if (StagedType == "verse" &&
            StagedReference != null &&
            string.Equals(StagedReference, verse.Reference, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Final detection with higher confidence can override partial detections
        if (source == VerseFlowSource.TranscriptFinal &&
            string.Equals(StagedType, "verse", StringComparison.OrdinalIgnoreCase) &&
            _stageDetectionConfidence.HasValue &&
            verse.Confidence < _stageDetectionConfidence.Value + FinalOverwriteConfidenceDelta)
        {
            return false;
        }

        return true;
    }

    /// <summary>Checks whether the input text contains a book + chapter + verse pattern (explicit Bible reference).</summary>
    private bool HasExplicitBookChapterVerseReference(string text)
    {
        // Blank input and input with no detected reference both return false before any intent
        // checks run.
        if (string.IsNullOrWhiteSpace(text))
            return false;

        var references = _scriptureDetection.GetReferencesForInput(text);
        if (references.Count == 0)
            return false;

        // Only the highest-confidence reference decides; OrderByDescending is stable, so on a tie
        // the earlier reference in the list wins.
        var topRef = references.OrderByDescending(r => r.Confidence).First();

        // Other intents count only when the reference itself carries explicit verse intent
        if (topRef.Intent != ScriptureReferenceIntent.Verse)
        {
            return topRef.HasExplicitVerseIntent;
        }

        // For verse-intent references, require a verse signal or a "chapter verse" number pair
        return HasExplicitVerseSignal(text) ||
            System.Text.RegularExpressions.Regex.IsMatch(text, @"\b\d{1,3}\s+\d{1,3}\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    }

    /// <summary>Marks user activity to reset inactivity timer.</summary>
    private void MarkActivity()
    {
        // Unlike RefreshActivityWithoutMarkingDirty, this also sets the dirty flag and cancels a
        // pending discard-on-shutdown, so a later shutdown saves again.
        _lastActivityTime = DateTime.UtcNow;
        _discardUnsavedChangesOnShutdown = false;
        _autoSaveDirty = true;  // Always mark dirty on any activity
        // Restarts the one-shot warning countdown from now, so the warning only appears after a
        // full quiet period.
        ResetInactivityWarningTimer();

        if (ShowInactivityWarning)
        {
            ShowInactivityWarning = false;
        }
    }

    /// <summary>Refreshes activity timers without marking the session as dirty (no change to save state).</summary>
    private void RefreshActivityWithoutMarkingDirty()
    {
        _lastActivityTime = DateTime.UtcNow;
        ResetInactivityWarningTimer();

        if (ShowInactivityWarning)
        {
            ShowInactivityWarning = false;
        }
    }

    /// <summary>
    /// All three conditions must hold: a dirty session with no segments, staged items, drafts or
    /// pending items reports false, as does any state without an active session.
    /// </summary>
    public bool HasDirtySessionChanges => ActiveSessionId.HasValue && _autoSaveDirty && SessionHasContent();

    /// <summary>
    /// Delegates to the dirty-gated save, so nothing is written when the flag is clear or no
    /// session is active.
    /// </summary>
    public async Task SaveDirtySessionSnapshotAsync()
    {
        await SaveSessionSnapshotAsync();
    }

    /// <summary>
    /// Clearing the dirty flag turns later snapshot saves into no-ops until MarkActivity runs,
    /// which also resets the discard flag.
    /// </summary>
    public void DiscardDirtySessionChangesOnShutdown()
    {
        _discardUnsavedChangesOnShutdown = true;
        _autoSaveDirty = false;
    }

    #endregion

    /// <summary>
    /// Outcomes: no previous session creates one; a previous session with saved content raises the
    /// resume prompt and leaves the timer to the user's choice; an empty open session is reused by
    /// id; an empty ended session is replaced by a new one.
    /// </summary>
    private async Task InitializeSessionAsync()
    {
        try
        {
            try
            {
                var userId = await GetRequiredUserIdAsync();
                var lastSession = await _sessionService.GetLastSessionAsync(userId);

                if (lastSession == null)
                {
                    // No previous session — start fresh silently.
                    await CreateNewSessionAsync(userId);
                    StartAutoSaveTimer();
                }
                else if (lastSession.SegmentCount > 0 || lastSession.VerseCount > 0 || lastSession.QuoteCount > 0)
                {
                    // Non-empty session exists — ask the user whether to resume or start fresh.
                    // StartAutoSaveTimer is deferred until after the user responds so that
                    // RefreshActivityWithoutMarkingDirty can reset _lastActivityTime before the
                    // inactivity countdown begins, preventing a false inactivity warning.
                    Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                    {
                        SessionToResume = lastSession;
                        IsBootstrapping = false;
                        ShowResumePrompt = true;
                    });
                }
                else
                {
                    // Empty session. Only resume it if it has NOT been explicitly closed by the user —
                    // closed sessions must always open fresh.
                    if (lastSession.EndedAt == null)
                    {
                        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                        {
                            ActiveSessionId = lastSession.Id;
                        });
                        StartAutoSaveTimer();
                    }
                    else
                    {
                        await CreateNewSessionAsync(userId);
                        StartAutoSaveTimer();
                    }
                }
            }
            catch (Exception ex)
            {
                // The fallback creates a fresh session and starts the autosave timer, and a
                // failure here propagates after the finally block resets bootstrapping.
                _logger.LogError(ex, "Failed to initialize session");
                var fallbackUserId = await GetRequiredUserIdAsync();
                await CreateNewSessionAsync(fallbackUserId);
                StartAutoSaveTimer();
            }
        }
        finally
        {
            // Posted in every outcome, including failures, so the command buttons are always
            // released once initialization finishes.
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                IsBootstrapping = false;
            });
        }
    }

    [RelayCommand]
    private async Task ResumeSessionAsync()
    {
        // Captured locally because SessionToResume is cleared at the end and other commands can
        // change it during the awaits below.
        var sessionToResume = SessionToResume;
        if (sessionToResume is null) return;

        ShowResumePrompt = false;
        IsBootstrapping = false;  // release command buttons now that a decision has been made

        var userId = await GetRequiredUserIdAsync();

        try
        {
            // Reopen the session if the user previously closed it — this clears EndedAt
            // so subsequent activity can be saved and the session reloads correctly.
            if (sessionToResume.EndedAt != null)
                await _sessionService.ReopenSessionAsync(sessionToResume.Id, userId);

            // Prime the dashboard with the existing session's segments and state
            var detail = await _sessionService.GetSessionAsync(sessionToResume.Id, userId);
            if (detail != null)
            {
                // Awaited rather than posted so the collections are filled before
                // ApplySavedLiveCastStateAsync runs.
                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                {
                    ActiveSessionId = sessionToResume.Id;
                    if (!string.IsNullOrWhiteSpace(detail.Title))
                    {
                        SessionTitle = detail.Title;
                    }

                    TranscriptSegments.Clear();
                    // The visible list keeps only the last MaxTranscriptSegments while
                    // _allSessionSegments keeps everything; e.g. 500 saved segments with a limit
                    // of 200 show 200 but all 500 stay available.
                    foreach (var seg in detail.Segments.TakeLast(MaxTranscriptSegments))
                        TranscriptSegments.Add(seg);

                    _allSessionSegments.Clear();
                    _allSessionSegments.AddRange(detail.Segments);

                    // Merge saved verses into staging state
                    MergeLoadedVersesIntoStaged(detail.Verses);
                    MergeLoadedQuotesIntoStaged(detail.Quotes);

                    PendingItems.Clear();
                    _pinnedPendingItemKeys.Clear();
                    // Type names are compared case-sensitively; entries of any other type,
                    // including the live-cast state entry, produce no pending item here.
                    foreach (var item in detail.PendingItems)
                    {
                        PendingItem? pi = null;
                        if (item.Type == "Verse" && item.Verse is not null)
                            pi = new PendingVerseItem(item.Verse.Timestamp, item.Verse);
                        else if (item.Type == "Quote" && item.Quote is not null)
                            pi = new PendingQuoteItem(item.Quote.Timestamp, item.Quote);

                        if (pi is not null)
                        {
                            PendingItems.Add(pi);
                            // The pin key comes from the rebuilt item, so it matches the keys
                            // GetPendingKey produces later.
                            if (item.IsPinned) _pinnedPendingItemKeys.Add(GetPendingKey(pi));
                        }
                    }

                    // Rebuilt only after the whole list is restored so the verse-key set matches
                    // PendingItems exactly.
                    RebuildPendingVerseKeys();

                    _pinnedApprovedItemKeys.Clear();
                    foreach (var key in detail.PinnedApprovedKeys)
                    {
                        _pinnedApprovedItemKeys.Add(key);
                    }
                });

                // Restore the saved chapter, tabs, drafts and lyrics state
                var liveCastState = detail.PendingItems
                    .FirstOrDefault(p => string.Equals(p.Type, LiveCastStateItemType, StringComparison.OrdinalIgnoreCase))
                    ?.LiveCastState;
                await ApplySavedLiveCastStateAsync(liveCastState);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to resume session {Id}", sessionToResume.Id);
            StatusMessage = "Could not fully restore the previous session.";
            // A new session is created only when the failure happened before ActiveSessionId was
            // assigned; otherwise the partly restored session stays active.
            if (ActiveSessionId == null)
                await CreateNewSessionAsync(userId);
        }

        // These run after both success and a caught failure, so the prompt state is cleared and
        // autosave always starts.
        SessionToResume = null;
        StartAutoSaveTimer();
        // Refresh timestamps only — do NOT call MarkActivity() (which sets _autoSaveDirty = true)
        // to avoid an unnecessary auto-save on every resume where nothing changed.
        RefreshActivityWithoutMarkingDirty();
    }

    [RelayCommand]
    private async Task StartNewSessionManuallyAsync()
    {
        // Confirmation is asked only when there is something to lose; an empty session is replaced
        // straight away.
        if (SessionHasContent())
        {
            // Show inline confirmation before wiping
            ShowNewSessionConfirm = true;
            return;
        }
        await ConfirmNewSessionAsync();
    }

    [RelayCommand]
    private async Task ConfirmNewSessionAsync()
    {
        ShowNewSessionConfirm = false;
        ShowResumePrompt = false;
        IsBootstrapping = false;  // release command buttons now that a decision has been made

        var userId = await GetRequiredUserIdAsync();

        // If we have an older session (from SessionToResume), make sure it's marked as ended
        // before we create a new session.
        if (SessionToResume != null)
        {
            if (SessionToResume.EndedAt == null)
                await _sessionService.EndSessionAsync(SessionToResume.Id, userId);
            SessionToResume = null;
        }

        // If starting a new session manually, also ensure current session is ended.
        if (ActiveSessionId != null)
        {
            await StopRemoteControlForSessionEndAsync();
            // SaveSnapshotAsync is called directly, not through the dirty-gated wrapper, so the
            // outgoing session is saved even when nothing is marked dirty.
            await SaveSnapshotAsync();
            await _sessionService.EndSessionAsync(ActiveSessionId.Value, userId);
        }

        // ResetDashboardState posts its clearing to the UI thread, so it runs after this method's
        // current UI work rather than immediately.
        ResetDashboardState();
        await CreateNewSessionAsync(userId);
        StartAutoSaveTimer();
    }

    [RelayCommand]
    private void CancelNewSession()
    {
        ShowNewSessionConfirm = false;
    }

    [RelayCommand]
    private void StayActive()
    {
        MarkActivity();
    }

    [RelayCommand]
    private async Task ResumeAfterInactivityAsync()
    {
        ShowSessionEndedOverlay = false;
        // The activity time is set directly so the dirty flag is untouched. This command differs
        // from StartNewAfterInactivityAsync only in keeping the dashboard contents.
        _lastActivityTime = DateTime.UtcNow;
        // The ended session can't be reused; keep the in-memory state and start a new session.
        var userId = await GetRequiredUserIdAsync();
        await CreateNewSessionAsync(userId);
        StartAutoSaveTimer();
    }

    [RelayCommand]
    private async Task StartNewAfterInactivityAsync()
    {
        ShowSessionEndedOverlay = false;
        _lastActivityTime = DateTime.UtcNow;

        ResetDashboardState();
        var userId = await GetRequiredUserIdAsync();
        await CreateNewSessionAsync(userId);
        StartAutoSaveTimer();
    }

    private async Task CreateNewSessionAsync(string userId)
    {
        // The title is the local time in the culture's full date, short time format.
        string title = DateTime.Now.ToString("f");
        var id = await _sessionService.CreateSessionAsync(userId, SttProvider, title);

        // ActiveSessionId and the title are posted to the UI thread and may not be set right after
        // this returns, while _allSessionSegments is cleared on the calling thread.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            ActiveSessionId = id;
            SessionTitle = title;
        });
        _allSessionSegments.Clear();
    }

    private void StartAutoSaveTimer()
    {
        // Disposing the old timer first stops two autosave timers from ticking at once; the first
        // tick comes one full interval after start.
        _autoSaveTimer?.Dispose();
        var interval = TimeSpan.FromSeconds(_sessionOptions.AutoSaveIntervalSeconds);
        _autoSaveTimer = new Timer(AutoSaveCallback, null, interval, interval);
        ResetInactivityWarningTimer();
    }

    private void ResetInactivityWarningTimer()
    {
        _inactivityWarningTimer?.Dispose();
        // The warning fires once at timeout minus lead; e.g. a 900 s timeout with a 60 s lead
        // warns after 840 s. A delay of zero or less disposes the old timer and creates none.
        var warningDelay = _sessionOptions.InactivityTimeoutSeconds - _sessionOptions.InactivityWarningLeadSeconds;
        if (warningDelay > 0)
        {
            _inactivityWarningTimer = new Timer(InactivityWarningCallback, null,
                TimeSpan.FromSeconds(warningDelay), Timeout.InfiniteTimeSpan);
        }
    }

    private void InactivityWarningCallback(object? state)
    {
        Avalonia.Threading.Dispatcher.UIThread.Post(() => ShowInactivityWarning = true);
    }

    private void AutoSaveCallback(object? state)
    {
        // Guard against concurrent callback invocations — skip this tick if a save is already running.
        if (_isAutoSaving) return;

        _ = Task.Run(async () =>
        {
            if (_isAutoSaving) return;
            try
            {
                await SaveSessionSnapshotAsync();

                // Check inactivity timeout
                if ((DateTime.UtcNow - _lastActivityTime).TotalSeconds >= _sessionOptions.InactivityTimeoutSeconds)
                {
                    // Posted because ending the session changes properties bound to the UI.
                    Avalonia.Threading.Dispatcher.UIThread.Post(() => EndSessionDueToInactivityAsync());
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Auto-save failed");
            }
        });
    }

    private async Task EndSessionDueToInactivityAsync()
    {
        // Recording stops and both timers are disposed first, so no autosave tick or warning can
        // fire while the session is being ended.
        if (IsRecording) await StopRecordingAsync();
        _autoSaveTimer?.Dispose();
        _autoSaveTimer = null;
        _inactivityWarningTimer?.Dispose();
        _inactivityWarningTimer = null;

        if (ActiveSessionId != null)
        {
            await StopRemoteControlForSessionEndAsync();

            // Force a final save so the current state persists to the DB before the session is ended.
            // Without this, _autoSaveDirty may be false at this point, causing
            // SaveSessionSnapshotAsync to be skipped (it early-returns when not dirty).
            _autoSaveDirty = true;
            await SaveSessionSnapshotAsync();

            var userId = await GetRequiredUserIdAsync();

            // Only keep sessions that have content; delete empty ones
            if (SessionHasContent())
                await _sessionService.EndSessionAsync(ActiveSessionId.Value, userId);
            else
                await _sessionService.DeleteSessionAsync(ActiveSessionId.Value, userId);

            // With no active session, snapshot saves become no-ops and HasDirtySessionChanges is
            // false until a new session is created.
            ActiveSessionId = null;
        }

        ShowInactivityWarning = false;
        ShowSessionEndedOverlay = true;
    }

    private async Task StopRemoteControlForSessionEndAsync()
    {
        // The null-conditional comparison covers both a missing service and a disabled one.
        if (_remoteControlService?.IsEnabled != true)
            return;

        try
        {
            await _remoteControlService.StopAsync();
            // Raised so bindings on RemoteControl reread its state after stopping.
            OnPropertyChanged(nameof(RemoteControl));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to stop remote control while ending session");
            StatusMessage = "Session ended, but remote control may still be stopping.";
        }
    }


    private async Task SaveSessionSnapshotAsync()
    {
        // The dirty flag is cleared only after a successful save; if SaveSnapshotAsync throws, it
        // stays set and the next tick tries again.
        if (!_autoSaveDirty || ActiveSessionId == null) return;
        _isAutoSaving = true;
        try
        {
            await SaveSnapshotAsync();
            _autoSaveDirty = false;
        }
        finally
        {
            _isAutoSaving = false;
        }
    }

    /// <summary>Returns true if the current in-memory state has any meaningful content worth preserving.</summary>
    private bool SessionHasContent() =>
        _allSessionSegments.Count > 0
        || StagedVerses.Count > 0
        || StagedQuotes.Count > 0
        || QuoteDrafts.Count > 0
        || PendingItems.Count > 0;

    private void ResetDashboardState()
    {
        // All clearing happens in one posted UI-thread action, so bound collections and staged
        // fields are not changed from a background thread.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            TranscriptSegments.Clear();
            _allSessionSegments.Clear();
            StagedVerses.Clear();
            StagedQuotes.Clear();
            _approvedOrder.Clear();
            PendingItems.Clear();
            QuoteDrafts.Clear();
            SearchResults.Clear();
            SessionHistory.Clear();
            _pendingVerseKeys.Clear();
            _pinnedPendingItemKeys.Clear();
            _pinnedApprovedItemKeys.Clear();
            _recentlyAddedRefs.Clear();
            _recentlyAddedRefSet.Clear();
            _recentPartialDetectedRefs.Clear();
            _recentPartialDetectedRefTimes.Clear();

            StagedReference = null;
            StagedText = null;
            StagedType = null;
            StagedVersion = null;
            _currentStagedLyricsSongIdentity = null;
            ClearStagedLyricsTrailContext();
            CurrentStageCanvasState = BuildEmptyCanvasState(null);
            CurrentPartialText = null;
            TranscriptWordCount = 0;
            _pendingTranscriptBook = null;
            ResetTranscriptStatsCounters(resetPackets: true);
            // Called after every source list is emptied, so the approved order is rebuilt empty.
            RebuildApprovedOrder();
        });
    }

    private void ClearStagedLyricsTrailContext()
    {
        StagedLyricsRenderMode = "default";
        StagedTrailPreviousLine = null;
        StagedTrailCurrentLine = null;
        StagedTrailNextLine = null;
    }

    /// <summary>
    /// With resetPackets false, only the STT and transcript counters reset and the packet count
    /// continues.
    /// </summary>
    private void ResetTranscriptStatsCounters(bool resetPackets)
    {
        if (resetPackets)
        {
            GetAudioCaptureService()?.ResetForwardedPacketCount();
            TranscriptStatsPackets = 0L;
        }

        TranscriptStatsStt = 0;
        TranscriptStatsTranscripts = 0;
    }

    private void UpdateTranscriptStatsProviderName()
    {
        TranscriptStatsProviderName = ResolveTranscriptStatsProviderName();
    }

    /// <summary>
    /// Tries, in order: the runtime status's active provider, Whisper when running in fallback, the
    /// STT service's runtime type name, the selected SttProvider, then "Unknown". E.g. no active
    /// provider, no fallback, type ResilientDesktopSttService and SttProvider "AzureSpeech" give
    /// "Azure".
    /// </summary>
    private string ResolveTranscriptStatsProviderName()
    {
        var activeProvider = NormalizeProviderName(_effectiveSttRuntimeStatusSource?.ActiveProvider);
        if (!string.Equals(activeProvider, "Unknown", StringComparison.OrdinalIgnoreCase))
            return activeProvider;

        if (_effectiveSttRuntimeStatusSource?.IsFallback == true)
            return "Whisper";

        var runtimeTypeName = _sttService.GetType().Name;
        if (runtimeTypeName.Contains("Whisper", StringComparison.OrdinalIgnoreCase))
            return "Whisper";
        if (runtimeTypeName.Contains("Assembly", StringComparison.OrdinalIgnoreCase))
            return "Assembly AI";
        if (runtimeTypeName.Contains("Azure", StringComparison.OrdinalIgnoreCase))
            return "Azure";

        var selected = NormalizeProviderName((SttProvider ?? string.Empty).Trim());
        if (!string.Equals(selected, "Unknown", StringComparison.OrdinalIgnoreCase))
            return selected;

        if (runtimeTypeName.Contains("ResilientDesktopSttService", StringComparison.OrdinalIgnoreCase))
            return activeProvider;

        return "Unknown";
    }

    private static string NormalizeProviderName(string? provider)
    {
        // Substring matches ignoring case, tested in the order assembly, whisper, azure; null,
        // blank or unmatched input returns "Unknown".
        var normalized = (provider ?? string.Empty).Trim();
        if (normalized.Contains("assembly", StringComparison.OrdinalIgnoreCase))
            return "Assembly AI";
        if (normalized.Contains("whisper", StringComparison.OrdinalIgnoreCase))
            return "Whisper";
        if (normalized.Contains("azure", StringComparison.OrdinalIgnoreCase))
            return "Azure";

        return "Unknown";
    }

    private void OnSttRuntimeStatusChanged(object? sender, SttRuntimeStatusChangedEventArgs e)
    {
        _logger.LogInformation(
            "STT runtime status changed. activeProvider={ActiveProvider} isFallback={IsFallback} message={Message}",
            e.ActiveProvider,
            e.IsFallback,
            e.Message ?? "(none)");

        // The provider label and status message are bound to the UI, so both updates run on the UI
        // thread; the message is shown only while recording.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            UpdateTranscriptStatsProviderName();
            if (IsRecording && !string.IsNullOrWhiteSpace(e.Message))
            {
                StatusMessage = e.Message;
            }
        });
    }

    /// <summary>Merges verses loaded from a saved session into the staging list without duplicates.</summary>
    private void MergeLoadedVersesIntoStaged(List<BibleVerse> verses)
    {
        // Keys include normalized text, so the same reference with different wording is kept as a
        // separate entry. Each new verse also joins _approvedOrder before the list is trimmed to
        // MaxApprovedVerses and the order is rebuilt.
        if (verses.Count == 0) return;
        var existingKeys = new HashSet<string>(StagedVerses.Select(BuildVerseMergeKey), StringComparer.OrdinalIgnoreCase);
        foreach (var v in verses)
        {
            var key = BuildVerseMergeKey(v);
            if (!existingKeys.Add(key)) continue;
            StagedVerses.Add(v);
            _approvedOrder.Add(v);
        }

        TrimList(StagedVerses, MaxApprovedVerses);
        RebuildApprovedOrder();
    }

    /// <summary>Merges quotes loaded from a saved session into the staging list without duplicates.</summary>
    private void MergeLoadedQuotesIntoStaged(List<Quote> quotes)
    {
        // Same merge as for verses, keyed by BuildQuoteMergeKey and trimmed to MaxApprovedQuotes.
        if (quotes.Count == 0) return;
        var existingKeys = new HashSet<string>(StagedQuotes.Select(BuildQuoteMergeKey), StringComparer.OrdinalIgnoreCase);
        foreach (var q in quotes)
        {
            var key = BuildQuoteMergeKey(q);
            if (!existingKeys.Add(key)) continue;
            StagedQuotes.Add(q);
            _approvedOrder.Add(q);
        }

        TrimList(StagedQuotes, MaxApprovedQuotes);
        RebuildApprovedOrder();
    }

    private static string BuildVerseMergeKey(BibleVerse verse)
    {
        // The version falls back to the label when VersionId is null. Text is split only on spaces
        // and rejoined, so "In  the beginning " becomes "In the beginning", while tabs and
        // newlines stay.
        var versionKey = verse.VersionId ?? verse.VersionLabel ?? string.Empty;
        var normalizedText = string.Join(' ', (verse.Text ?? string.Empty)
            .Split(' ', StringSplitOptions.RemoveEmptyEntries));

        return $"{verse.BookId}|{verse.Chapter}|{verse.Verse}|{versionKey}|{normalizedText}";
    }

    private static string BuildQuoteMergeKey(Quote quote)
    {
        var normalizedTitle = (quote.Title ?? string.Empty).Trim();
        var normalizedText = string.Join(' ', (quote.Text ?? string.Empty)
            .Split(' ', StringSplitOptions.RemoveEmptyEntries));

        // The Id is part of the key, so two quotes with identical title and text but different Ids
        // are both kept.
        return $"{quote.Id}|{normalizedTitle}|{normalizedText}";
    }

    /// <summary>
    /// Uses the trimmed generated title, else the trimmed user default, else the literal "Quote".
    /// </summary>
    private string ResolveQuoteTitle(string? generatedTitle)
    {
        var trimmedGenerated = generatedTitle?.Trim();
        if (!string.IsNullOrWhiteSpace(trimmedGenerated))
        {
            return trimmedGenerated;
        }

        var fallback = Settings.QuoteDefaultTitle?.Trim();
        return string.IsNullOrWhiteSpace(fallback) ? "Quote" : fallback;
    }

    [RelayCommand]
    private async Task SaveQuoteTitleAsDefaultAsync(string? title)
    {
        var normalized = title?.Trim();
        if (string.IsNullOrWhiteSpace(normalized))
            return;

        // Short-circuit if already the stored title — no need to hit the DB again.
        if (string.Equals(normalized, Settings.QuoteDefaultTitle?.Trim(), StringComparison.OrdinalIgnoreCase))
            return;

        // The in-memory setting is updated before persisting; a persistence failure is only
        // logged, so the status message still appears.
        Settings.QuoteDefaultTitle = normalized;
        await SaveQuoteDefaultTitleAsync(normalized);
        StatusMessage = $"Saved \"{normalized}\" as default quote title";

        // Sync any open draft inputs so their own CanSaveAsDefault guards stay consistent.
        foreach (var draft in QuoteDrafts)
            draft.DefaultTitleReference = normalized;

        RefreshCanSaveAddQuoteTitleAsDefault();
    }

    private void RefreshCanSaveAddQuoteTitleAsDefault()
    {
        // Enabled only for non-blank input that differs from the stored default, ignoring case and
        // surrounding spaces.
        var input = (QuoteDraftTitleInput ?? string.Empty).Trim();
        var stored = (Settings.QuoteDefaultTitle ?? string.Empty).Trim();
        CanSaveAddQuoteTitleAsDefault = !string.IsNullOrWhiteSpace(input)
            && !string.Equals(input, stored, StringComparison.OrdinalIgnoreCase);
    }

    private async Task SaveQuoteDefaultTitleAsync(string? title)
    {
        try
        {
            var userId = await GetRequiredUserIdAsync();
            // Reads the full settings, changes one field and saves all of them; a null result
            // starts from a new DTO. A blank title is stored as null.
            var settings = await _settingsService.GetSettingsAsync(userId) ?? new UserSettingsDto();
            settings.QuoteDefaultTitle = string.IsNullOrWhiteSpace(title) ? null : title.Trim();
            await _settingsService.SaveSettingsAsync(userId, settings);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to persist quote default title");
        }
    }

    private async Task SaveAutoSendPreferenceAsync(bool enabled)
    {
        try
        {
            // Same read-modify-write as the quote title; failures are logged as warnings and not
            // rethrown.
            var userId = await GetRequiredUserIdAsync();
            var settings = await _settingsService.GetSettingsAsync(userId) ?? new UserSettingsDto();
            settings.AutoSendToStage = enabled;
            await _settingsService.SaveSettingsAsync(userId, settings);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to persist auto-send preference");
        }
    }

    private async Task SaveWrapLongLyricsLinesPreferenceAsync(bool enabled)
    {
        try
        {
            // Same pattern for the lyrics line-wrap flag.
            var userId = await GetRequiredUserIdAsync();
            var settings = await _settingsService.GetSettingsAsync(userId) ?? new UserSettingsDto();
            settings.WrapLongLyricsLines = enabled;
            await _settingsService.SaveSettingsAsync(userId, settings);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to persist lyrics line-wrap preference");
        }
    }

    private async Task ApplySavedLiveCastStateAsync(LiveCastSessionStateDto? state)
    {
        if (state is null)
        {
            return;
        }

        // Navigate to the saved chapter first (loads verses into ChapterVerses)
        if (!string.IsNullOrWhiteSpace(state.CurrentChapterBookId) && state.CurrentChapter is > 0)
        {
            await LoadChapterAsync(state.CurrentChapterBookId!, state.CurrentChapter!.Value, state.SelectedVerse);
        }

        Dispatcher.UIThread.Post(() =>
        {
            var tab = state.ActiveTab?.Trim();
            // A missing or blank tab name selects the Bible tab; an unrecognized name leaves all
            // three flags false.
            IsBibleTabActive = string.IsNullOrWhiteSpace(tab) || string.Equals(tab, "Chapter", StringComparison.OrdinalIgnoreCase);
            IsQuotesTabActive = string.Equals(tab, "Quotes", StringComparison.OrdinalIgnoreCase);
            IsLyricsTabActive = string.Equals(tab, "Lyrics", StringComparison.OrdinalIgnoreCase);

            QuoteDrafts.Clear();
            foreach (var quote in state.DraftQuotes)
            {
                QuoteDrafts.Add(new QuoteDraftItemViewModel(quote));
            }

            ActiveLyricsSong = state.ActiveSong is null ? null : CloneSong(state.ActiveSong);
            // Runs after ActiveLyricsSong is assigned, so the display preferences and
            // prepared-lyrics state follow the restored song, or its absence.
            ApplyLyricsDisplayPreferencesForActiveSong();
            RefreshPreparedLyricsActiveState();

            if (state.SelectedVerse.HasValue)
            {
                // Find the verse in the now-loaded ChapterVerses
                SelectedVerse = ChapterVerses.FirstOrDefault(v => v.Verse == state.SelectedVerse.Value);
            }
        });
    }
}
