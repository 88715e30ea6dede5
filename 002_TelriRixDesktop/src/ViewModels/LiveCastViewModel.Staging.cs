/*
 * Holds the live-cast commands for stopping capture, manual search, staging and approval. A manual
 * search first tries to read the query as a direct scripture reference, then tries semantic verse
 * search, and otherwise hands the query to the keyword search service. Verses and quotes put on
 * stage set the Staged* display properties and the current identity fields. They are also added to
 * StagedVerses or StagedQuotes and to _approvedOrder, followed by RebuildApprovedOrder, a canvas
 * refresh and a publish. Pending items are moved onto the stage when approved. When a pending item
 * is replaced, its pin key is moved to the new item so the pin carries over.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Threading;
using TelriRix.Application.DTOs;
using TelriRix.Application.Interfaces;
using TelriRix.Desktop.Models;
using TelriRix.Desktop.Services;
using TelriRix.Domain.Entities;
using Material.Icons;
using Microsoft.Extensions.Logging;

namespace TelriRix.Desktop.ViewModels;

public partial class LiveCastViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Turns Breathe off and re-enables the mic feed before stopping capture, so the next start
    /// does not begin with the feed paused. Stops STT before final usage is tracked and saves a
    /// snapshot last. An exception at any step is logged and swallowed, and the remaining steps,
    /// including clearing IsRecording, are skipped.
    /// </summary>
    private async Task StopRecordingAsync()
    {
        try
        {
            var audioCaptureService = GetAudioCaptureService();
            IsTranscriptBreatheActive = false;
            audioCaptureService?.SetFeedEnabled(true);
            audioCaptureService?.Stop();
            await _sttService.StopAsync();
            await TrackFinalSttUsageAsync();
            IsRecording = false;
            StatusMessage = "Not listening";
            StopAudioLevelPolling();
            await SaveSnapshotAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to stop recording");
        }
    }

    /// <summary>
    /// Runs in three tiers: a direct reference such as a book, chapter and verse, then semantic
    /// search when resources are ready, then keyword search. Each tier returns, so only one of them
    /// runs per query.
    /// </summary>
    [RelayCommand]
    private async Task SearchAsync()
    {
        // A blank query returns before the try block, so IsSearching and the status message are
        // left untouched.
        if (string.IsNullOrWhiteSpace(SearchQuery))
        {
            return;
        }

        var query = SearchQuery.Trim();
        IsSearching = true;
        StatusMessage = "Searching...";

        try
        {
            // Reference parsing runs on the thread pool. A null result means the query is not read
            // as a reference and falls through to the search tiers.
            var directResolution = await Task.Run(() => TryResolveDirectReference(query));

            if (directResolution != null)
            {
                await TrackUsageSafeAsync(UsageType.DirectSearch, 1, "source=desktop-manual-search");
                await TrackImprovementSafeAsync(
                    "desktop_manual_search_direct_reference",
                    new Dictionary<string, string>
                    {
                        ["has_explicit_verse_intent"] = directResolution.HasExplicitVerseIntent.ToString(),
                        ["suggestion_count"] = directResolution.SuggestionRefs.Count.ToString()
                    });
                // Chapter alternates from the resolution are set first. The later calls pass
                // preserveChapterSuggestions true or clearSuggestions false so these suggestions
                // survive.
                SetChapterAlternateSuggestion(directResolution.SuggestionRefs, directResolution.Primary);

                // When the target verse cannot be resolved, the whole chapter is loaded aimed at
                // the target verse instead.
                var resolvedVerse = await ResolveVerseWithFallbackAsync(
                    directResolution.Primary.Book.Id,
                    directResolution.Primary.Chapter,
                    directResolution.TargetVerse);

                if (resolvedVerse != null)
                {
                    await FocusBibleAndHandleDetectedVerseAsync(
                        resolvedVerse,
                        directResolution.HasExplicitVerseIntent,
                        queueInPending: false,
                        preserveChapterSuggestions: true);
                }
                else
                {
                    await LoadChapterCoreAsync(
                        directResolution.Primary.Book.Id,
                        directResolution.Primary.Chapter,
                        directResolution.TargetVerse,
                        clearSuggestions: false);
                }

                // Tab flags and SearchResults are bound to the UI, so they change on the UI
                // thread. Clearing results after a direct hit lets UpdateSearchFlyoutState hide
                // the result list.
                Dispatcher.UIThread.Post(() =>
                {
                    IsBibleTabActive = true;
                    IsQuotesTabActive = false;
                    IsLyricsTabActive = false;
                    SearchResults.Clear();
                    UpdateSearchFlyoutState();
                });

                // Even after a direct hit, the user is prompted to set up resources when semantic
                // search is unavailable.
                if (!CanUseSemanticSearch)
                {
                    await PromptResourceSetupForSemanticSearchAsync();
                }
                return;
            }

            if (!CanUseSemanticSearch)
            {
                await TrackImprovementSafeAsync(
                    "desktop_manual_search_semantic_unavailable",
                    new Dictionary<string, string>
                    {
                        ["reason"] = "resources_not_ready"
                    });
                await PromptResourceSetupForSemanticSearchAsync();
                StatusMessage = "Semantic search needs local resources. Use Resource setup to download them.";
                return;
            }

            // No reference was resolved here, so suggestions left over from an earlier direct
            // search are dropped.
            ClearChapterSuggestions();

            // Waits up to 1500 ms and starts the engine if needed. Both the helper's result and
            // _verseSearch.IsReady must be true before semantic search is used.
            if (await EnsureVerseSearchReadyAsync(maxWaitMs: 1500, reason: "manual-search", startIfNeeded: true) && _verseSearch.IsReady)
            {
                await TrackUsageSafeAsync(UsageType.Search, 1, "source=desktop-manual-search");

                // Keeps at most 10 matches and only those scoring 0.30 or more.
                var matches = await Task.Run(() => _verseSearch.SearchAsync(query, maxResults: 10, minScore: 0.30f));

                await TrackImprovementSafeAsync(
                    "desktop_manual_search_semantic_results",
                    new Dictionary<string, string>
                    {
                        ["result_count"] = matches.Count.ToString(),
                        ["min_score"] = "0.30"
                    });

                // Replaces the result list as a whole on the UI thread, so an empty match list
                // leaves no stale results.
                Dispatcher.UIThread.Post(() =>
                {
                    SearchResults.Clear();
                    foreach (var match in matches)
                        SearchResults.Add(match);

                    UpdateSearchFlyoutState();
                });

                return;
            }

            // In keyword fallback, results come from _searchService. This method does not fill
            // SearchResults itself.
            _logger.LogInformation("VerseSearch diagnostics: engine=keyword fallback_reason=semantic_not_ready");
            await TrackImprovementSafeAsync(
                "desktop_manual_search_keyword_fallback",
                new Dictionary<string, string>
                {
                    ["reason"] = "semantic_not_ready"
                });
            await _searchService.SearchAsync(query, SelectedVersionId);
            return;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Search failed");
            StatusMessage = $"Search error: {ex.Message}";
            return;
        }
        finally
        {
            // Runs after every tier and after errors. It resets the flag and sets the status from
            // IsRecording.
            IsSearching = false;
            StatusMessage = IsRecording ? "Listening..." : "Ready";
        }
    }

    /// <summary>
    /// Stages a verse and adds it to the approved list when no entry with the same identity is
    /// there.
    /// </summary>
    [RelayCommand]
    private void SendToStage(BibleVerse verse)
    {
        PresentVerseOnStage(verse, addIfMissing: true);
    }

    /// <summary>
    /// With addIfMissing false, as when re-presenting an approved item, the given verse is shown
    /// as-is and the lists are left alone. With true, a new entry is a timestamped clone so the
    /// staged copy is separate from the caller's object.
    /// </summary>
    private void PresentVerseOnStage(BibleVerse verse, bool addIfMissing)
    {
        // IMPORTANT: Use the actual StagedVerses item when the user is re-presenting an existing entry.
        // This keeps stage + transcript + persisted entry aligned on the same verse identity.
        var existing = addIfMissing
            ? StagedVerses.FirstOrDefault(v => IsSameVerseIdentity(v, verse))
            : null;

        var verseToStage = existing ?? (addIfMissing ? CloneVerseForStaging(verse, DateTime.UtcNow) : verse);

        // Clears any detection confidence because this verse was presented by hand.
        _stageDetectionConfidence = null;
        StagedReference = verseToStage.Reference;
        StagedText = verseToStage.Text;
        StagedType = "verse";
        // Falls back to the current version label when the verse carries none.
        StagedVersion = ResolveVerseVersionDisplayLabel(verseToStage, allowCurrentFallback: true);
        _currentStagedLyricsSongIdentity = null;
        // Lyrics tracking is reset because the stage now shows a verse.
        ClearStagedLyricsTrailContext();
        if (addIfMissing && existing == null)
        {
            // The list is capped at 10, so adding an 11th approval first drops one entry from
            // StagedVerses; trimming before the insert keeps the new verse when it goes last.
            TrimList(StagedVerses, MaxApprovedVerses - 1);
            // The list position follows the sort setting, but _approvedOrder always gets the verse
            // at the front before it is rebuilt.
            StagedVerses.Insert(StagedSortNewestFirst ? 0 : StagedVerses.Count, verseToStage);
            _approvedOrder.Insert(0, verseToStage);
            RebuildApprovedOrder();
        }

        // Looks up the index by instance first. If that fails, it falls back to identity matching
        // because a re-presented verse may be a different object. It is -1 when the verse is not
        // in the list.
        _currentStageIndex = StagedVerses.IndexOf(verseToStage);
        if (_currentStageIndex < 0)
        {
            _currentStageIndex = StagedVerses
                .Select((candidate, index) => new { candidate, index })
                .FirstOrDefault(x => IsSameVerseIdentity(x.candidate, verseToStage))?.index ?? -1;
        }

        // Track the verse that's currently showing on stage.
        _currentStagedVerseIdentity = MakeVerseIdentityKey(verseToStage);
        // Only one of the verse identity or the quote id is set at a time. StagedVerse and
        // ClearAllStaged use these to find what is on stage.
        _currentStagedQuoteId = null;

        // Scripture detection gets the context only when the verse has a book id and a positive
        // chapter.
        if (!string.IsNullOrEmpty(verseToStage.BookId) && verseToStage.Chapter > 0)
        {
            _scriptureDetection.SetContext(verseToStage.BookId, verseToStage.Chapter);
        }

        // Update Bible suggestion for next verse
        UpdateStageBibleSuggestion(verseToStage);
        // The canvas state is refreshed before publishing so the published theme applies to the
        // new content.
        RefreshCurrentStageCanvasState();
        PublishCurrentStagedItemWithTheme(GetStyleForStageType("verse"));
        MarkActivity();
    }

    [RelayCommand]
    private void SendQuoteToStage(Quote quote)
    {
        PresentQuoteOnStage(quote, addIfMissing: true);
    }

    /// <summary>
    /// Quotes are matched by Id and staged without cloning. A new quote is inserted at the front,
    /// and then the list is trimmed to MaxApprovedQuotes.
    /// </summary>
    private void PresentQuoteOnStage(Quote quote, bool addIfMissing)
    {
        StagedReference = quote.Title;
        StagedText = quote.Text;
        StagedType = "quote";
        // Quotes carry no version label.
        StagedVersion = null;
        _currentStagedLyricsSongIdentity = null;
        ClearStagedLyricsTrailContext();

        _currentStagedVerseIdentity = null;
        _currentStagedQuoteId = quote.Id;

        if (addIfMissing && !StagedQuotes.Any(q => q.Id == quote.Id))
        {
            StagedQuotes.Insert(0, quote);
            _approvedOrder.Insert(0, quote);
            TrimList(StagedQuotes, MaxApprovedQuotes);
            RebuildApprovedOrder();
        }

        RefreshCurrentStageCanvasState();
        PublishCurrentStagedItemWithTheme(GetStyleForStageType("quote"));
        MarkActivity();
    }

    /// <summary>
    /// Re-presents an approved entry without adding it again. An item with neither a verse nor a
    /// quote does nothing.
    /// </summary>
    [RelayCommand]
    private void PresentApprovedItem(ApprovedItemViewModel item)
    {
        if (item.Verse is { } v)
            PresentVerseOnStage(v, addIfMissing: false);
        else if (item.Quote is { } q)
            PresentQuoteOnStage(q, addIfMissing: false);
    }

    /// <summary>
    /// Empties the display and the next-verse suggestion, then publishes the empty canvas.
    /// StagedVerses and StagedQuotes are not changed.
    /// </summary>
    [RelayCommand]
    private void ClearStage()
    {
        _stageDetectionConfidence = null;
        StagedReference = null;
        StagedText = null;
        StagedType = null;
        StagedVersion = null;
        _currentStagedLyricsSongIdentity = null;
        ClearStagedLyricsTrailContext();

        _currentStagedVerseIdentity = null;
        _currentStagedQuoteId = null;
        StageBibleSuggestion = null;
        _stageSuggestionBookId = null;
        _stageSuggestionChapter = 0;
        _stageSuggestionVerse = 0;

        RefreshCurrentStageCanvasState();
        PublishCanvasState(CurrentStageCanvasState!);
    }

    /// <summary>
    /// Keeps pinned items and the item now on stage. The stage item is matched by identity key or
    /// quote id when set, otherwise by type and reference or title, ignoring case.
    /// </summary>
    [RelayCommand]
    private void ClearAllStaged()
    {
        var keptVerses = StagedVerses.Where(v =>
        {
            if (IsApprovedPinned(v)) return true;
            if (!string.IsNullOrWhiteSpace(_currentStagedVerseIdentity))
                return string.Equals(MakeVerseIdentityKey(v), _currentStagedVerseIdentity, StringComparison.OrdinalIgnoreCase);
            return string.Equals(StagedType, "verse", StringComparison.OrdinalIgnoreCase)
                   && string.Equals(v.Reference, StagedReference, StringComparison.OrdinalIgnoreCase);
        }).ToList();

        var keptQuotes = StagedQuotes.Where(q =>
        {
            if (IsApprovedPinned(q)) return true;
            if (_currentStagedQuoteId.HasValue)
                return q.Id == _currentStagedQuoteId.Value;
            return string.Equals(StagedType, "quote", StringComparison.OrdinalIgnoreCase)
                   && string.Equals(q.Title, StagedReference, StringComparison.OrdinalIgnoreCase);
        }).ToList();

        // Filters _approvedOrder rather than the lists, so survivors keep their approval order.
        // Entries that are neither verses nor quotes are dropped.
        var keptOrder = _approvedOrder.Where(item => item switch
        {
            BibleVerse bibleVerse => keptVerses.Any(v => IsSameVerseIdentity(v, bibleVerse)),
            Quote quote => keptQuotes.Any(q => q.Id == quote.Id),
            _ => false
        }).ToList();

        StagedVerses.Clear();
        StagedQuotes.Clear();
        _approvedOrder.Clear();

        // Rebuilds both lists and _approvedOrder from keptOrder, so StagedVerses ends up in
        // approval order.
        foreach (var item in keptOrder)
        {
            if (item is BibleVerse bibleVerse)
            {
                StagedVerses.Add(bibleVerse);
                _approvedOrder.Add(bibleVerse);
                continue;
            }

            if (item is Quote quote)
            {
                StagedQuotes.Add(quote);
                _approvedOrder.Add(quote);
            }
        }

        // Pin keys of removed items are dropped, so the pinned set only names items still in the
        // lists.
        var survivingPinKeys = keptVerses.Select(GetApprovedKey)
            .Concat(keptQuotes.Select(GetApprovedKey))
            .ToHashSet(StringComparer.Ordinal);
        _pinnedApprovedItemKeys.RemoveWhere(key => !survivingPinKeys.Contains(key));
        RebuildApprovedOrder();

    }

    /// <summary>
    /// Removes the matching pending entry and its dedupe key, if there is one, and then stages the
    /// verse. A verse that was never pending is staged all the same.
    /// </summary>
    [RelayCommand]
    private void ApproveVerse(BibleVerse verse)
    {
        var pending = PendingItems.OfType<PendingVerseItem>().FirstOrDefault(p => IsSameVerseIdentity(p.Verse, verse));
        if (pending != null)
        {
            PendingItems.Remove(pending);
            _pendingVerseKeys.Remove(MakePendingVerseKey(verse));
        }

        SendToStage(verse);
        MarkActivity();
    }

    /// <summary>
    /// Removes the pending entry, its dedupe key and any pin. It does nothing if the verse is not
    /// pending.
    /// </summary>
    [RelayCommand]
    private void RejectPending(BibleVerse verse)
    {
        var pending = PendingItems.OfType<PendingVerseItem>().FirstOrDefault(p => IsSameVerseIdentity(p.Verse, verse));
        if (pending != null)
        {
            PendingItems.Remove(pending);
            _pendingVerseKeys.Remove(MakePendingVerseKey(verse));
            if (IsPendingPinned(pending))
                _pinnedPendingItemKeys.Remove(GetPendingKey(pending));
        }
    }

    /// <summary>
    /// The staged copy is made collapsed with a with-expression, so the quote passed in is left as
    /// it was.
    /// </summary>
    [RelayCommand]
    private void ApprovePendingQuote(Quote quote)
    {
        var pending = PendingItems.OfType<PendingQuoteItem>().FirstOrDefault(p => p.Quote.Id == quote.Id);
        if (pending != null)
        {
            PendingItems.Remove(pending);
            if (IsPendingPinned(pending))
                _pinnedPendingItemKeys.Remove(GetPendingKey(pending));
        }

        SendQuoteToStage(quote with { IsCollapsed = true });
        MarkActivity();
    }

    [RelayCommand]
    private void RejectPendingQuote(Quote quote)
    {
        var pending = PendingItems.OfType<PendingQuoteItem>().FirstOrDefault(p => p.Quote.Id == quote.Id);
        if (pending == null)
            return;

        PendingItems.Remove(pending);
        if (IsPendingPinned(pending))
            _pinnedPendingItemKeys.Remove(GetPendingKey(pending));

        MarkActivity();
    }

    [RelayCommand]
    private void SendPendingQuoteToStage(Quote quote)
    {
        ApprovePendingQuote(quote);
    }

    /// <summary>
    /// The pending item is replaced at the same index instead of being changed in place. The pin is
    /// removed under the old item's key and re-added under the new item's key, so the pin stays
    /// with the entry.
    /// </summary>
    [RelayCommand]
    private void TogglePendingQuoteExpanded(Quote quote)
    {
        var pending = PendingItems.OfType<PendingQuoteItem>().FirstOrDefault(p => p.Quote.Id == quote.Id);
        if (pending == null)
            return;

        var index = PendingItems.IndexOf(pending);
        if (index < 0)
            return;

        var wasPinned = IsPendingPinned(pending);
        if (wasPinned)
            _pinnedPendingItemKeys.Remove(GetPendingKey(pending));

        var updatedQuote = quote with { IsCollapsed = !quote.IsCollapsed };
        var updatedPending = new PendingQuoteItem(pending.AddedAt, updatedQuote);
        PendingItems[index] = updatedPending;

        if (wasPinned)
            _pinnedPendingItemKeys.Add(GetPendingKey(updatedPending));
    }

    /// <summary>
    /// Blank text keeps the quote's old text, and other text is trimmed. The title goes through
    /// ResolveQuoteTitle. The saved quote is collapsed. If the quote is no longer pending, nothing
    /// is saved.
    /// </summary>
    public void SavePendingQuoteEdits(Quote quote, string? title, string? text)
    {
        var editedTitle = ResolveQuoteTitle(title);
        var editedText = string.IsNullOrWhiteSpace(text)
            ? quote.Text
            : text.Trim();

        var pending = PendingItems.OfType<PendingQuoteItem>().FirstOrDefault(p => p.Quote.Id == quote.Id);
        if (pending == null)
            return;

        var index = PendingItems.IndexOf(pending);
        if (index < 0)
            return;

        var updatedQuote = quote with
        {
            Title = editedTitle,
            Text = editedText,
            IsCollapsed = true
        };

        var wasPinned = IsPendingPinned(pending);
        if (wasPinned)
            _pinnedPendingItemKeys.Remove(GetPendingKey(pending));

        var updatedPending = new PendingQuoteItem(pending.AddedAt, updatedQuote);
        PendingItems[index] = updatedPending;

        if (wasPinned)
            _pinnedPendingItemKeys.Add(GetPendingKey(updatedPending));

        MarkActivity();
    }

    /// <summary>The approved verse that is on stage now, or null when the stage shows anything else.</summary>
    public BibleVerse? StagedVerse =>
        string.Equals(StagedType, "verse", StringComparison.OrdinalIgnoreCase) && _currentStagedVerseIdentity is { } identity
            ? StagedVerses.FirstOrDefault(v => string.Equals(MakeVerseIdentityKey(v), identity, StringComparison.OrdinalIgnoreCase))
            : null;

    /// <summary>Copies what is on stage, with its reference on a second line.</summary>
    [RelayCommand]
    private async Task CopyPresentAsync()
    {
        // There is nothing to copy when the stage text is blank.
        if (string.IsNullOrWhiteSpace(StagedText))
            return;

        // For example, text "In the beginning" with reference "Genesis 1:1" gives "In the
        // beginning", a newline, then "— Genesis 1:1". With a null reference, only the text is
        // copied.
        var payload = StagedReference is not null
            ? $"{StagedText}\n— {StagedReference}"
            : StagedText;
        StatusMessage = await TrySetClipboardTextAsync(payload)
            ? "Copied to clipboard"
            : "Could not copy to clipboard.";
    }

    /// <summary>Puts text on the clipboard of the app's main window; false when there is none.</summary>
    private static async Task<bool> TrySetClipboardTextAsync(string text)
    {
        // Returns false when there is no classic desktop lifetime, no main window, or no clipboard
        // on its top level.
        if (Avalonia.Application.Current?.ApplicationLifetime is not Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime { MainWindow: { } window }
            || Avalonia.Controls.TopLevel.GetTopLevel(window)?.Clipboard is not { } clipboard)
            return false;

        await Avalonia.Input.Platform.ClipboardExtensions.SetTextAsync(clipboard, text);
        return true;
    }

    /// <summary>
    /// The stage is cleared only when the displayed reference and type match this verse. The match
    /// is by reference string, not by identity key.
    /// </summary>
    [RelayCommand]
    private void RemoveStagedVerse(BibleVerse verse)
    {
        StagedVerses.Remove(verse);
        _approvedOrder.Remove(verse);
        RebuildApprovedOrder();

        // If this was the verse on stage, clear the display
        if (StagedReference == verse.Reference && StagedType == "verse")
        {
            ClearStage();
        }

        MarkActivity();
    }

    /// <summary>
    /// As with verses, the stage is cleared only when the displayed title and type match this
    /// quote.
    /// </summary>
    [RelayCommand]
    private void RemoveStagedQuote(Quote quote)
    {
        StagedQuotes.Remove(quote);
        _approvedOrder.Remove(quote);
        RebuildApprovedOrder();

        // If this was the quote on stage, clear the display
        if (StagedReference == quote.Title && StagedType == "quote")
        {
            ClearStage();
        }

        MarkActivity();
    }

    /// <summary>
    /// Does nothing without an active session. It stops recording, which also saves a snapshot, and
    /// stops remote control. It then saves again and ends the session. No exceptions are caught
    /// here, and ActiveSessionId is cleared only after the service call returns.
    /// </summary>
    [RelayCommand]
    private async Task EndSessionAsync()
    {
        if (ActiveSessionId == null)
        {
            return;
        }

        if (IsRecording)
        {
            await StopRecordingAsync();
        }

        await StopRemoteControlForSessionEndAsync();

        var userId = await GetRequiredUserIdAsync();
        await SaveSnapshotAsync();
        await _sessionService.EndSessionAsync(ActiveSessionId.Value, userId);
        ActiveSessionId = null;
        StatusMessage = "Session ended";
    }

    /// <summary>
    /// Ignores blank text and calls made while a refinement is running. It shows setup when the
    /// runtime is missing. A refinement that takes over 45 seconds is cancelled and reported as
    /// timed out. Other exceptions propagate, but the finally block still clears the in-progress
    /// flag.
    /// </summary>
    [RelayCommand]
    private async Task CreateQuoteFromTextAsync(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return;

        if (IsQuoteRefinementInProgress)
            return;

        if (!CanUseQuoteRefinement)
        {
            await PromptResourceSetupForQuoteRefinementAsync();
            StatusMessage = "Quote refinement is unavailable offline until local runtime is installed.";
            return;
        }

        IsQuoteRefinementInProgress = true;
        StatusMessage = "Refining quote...";

        try
        {
            using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(45));
            var refined = await _quoteRefinement.RefineAsync(text, timeoutCts.Token);
            if (refined == null)
            {
                StatusMessage = "Quote refinement unavailable";
                return;
            }

            // The title comes from the default title setting, then the refined title, then
            // "Quote". For example, a blank setting and a refined title of " Grace " give "Grace",
            // and if both are blank the title is "Quote".
            var title = !string.IsNullOrWhiteSpace(Settings.QuoteDefaultTitle)
                ? Settings.QuoteDefaultTitle.Trim()
                : (refined.Value.Title ?? string.Empty).Trim();

            var draftQuote = new Domain.Entities.Quote
            {
                Title = string.IsNullOrWhiteSpace(title) ? "Quote" : title,
                Text = refined.Value.Text
            };

            // The new draft goes to the top of the drafts list, and the Quotes tab is shown.
            QuoteDrafts.Insert(0, new QuoteDraftItemViewModel(draftQuote));

            IsBibleTabActive = false;
            IsQuotesTabActive = true;
            IsLyricsTabActive = false;

            StatusMessage = "Quote draft created";
            MarkActivity();
        }
        catch (OperationCanceledException)
        {
            StatusMessage = "Quote refinement timed out";
        }
        finally
        {
            IsQuoteRefinementInProgress = false;
        }
    }

    /// <summary>
    /// An index of -1 means there is no active partial segment. In-flight partial detection and
    /// auto-search are cancelled. The recent detected references are forgotten, so the same
    /// reference can be detected again. Packet counters are kept because resetPackets is false.
    /// </summary>
    [RelayCommand]
    private void ClearTranscript()
    {
        TranscriptSegments.Clear();
        _activePartialIndex = -1;
        CurrentPartialText = null;
        TranscriptWordCount = 0;
        ResetTranscriptStatsCounters(resetPackets: false);
        _partialDetectionCts?.Cancel();
        CancelPartialAutoSearch();
        _lastPartialDetectedRefKey = null;
        _lastPartialDetectedRefAtUtc = DateTime.MinValue;
        _recentPartialDetectedRefs.Clear();
        _recentPartialDetectedRefTimes.Clear();
        _pendingTranscriptBook = null;
        MarkActivity();
    }

    /// <summary>
    /// Turning auto-search off also cancels any partial search already scheduled.
    /// </summary>
    [RelayCommand]
    private void ToggleTranscriptAutoSearch()
    {
        IsTranscriptAutoSearchEnabled = !IsTranscriptAutoSearchEnabled;
        if (!IsTranscriptAutoSearchEnabled)
        {
            CancelPartialAutoSearch();
        }

        MarkActivity();
    }

    /// <summary>
    /// While Breathe is on, the mic feed is paused. When it is switched on and the STT service
    /// takes turn endpoints, the current turn is ended at once.
    /// </summary>
    [RelayCommand]
    private async Task ToggleTranscriptBreathe()
    {
        IsTranscriptBreatheActive = !IsTranscriptBreatheActive;
        GetAudioCaptureService()?.SetFeedEnabled(!IsTranscriptBreatheActive);

        if (IsTranscriptBreatheActive &&
            _sttService is IRealtimeTurnEndpointSink endpointSink)
        {
            await endpointSink.ForceEndpointAsync();
        }

        StatusMessage = IsTranscriptBreatheActive
            ? "Breathe on: mic feed paused"
            : "Breathe off";
        MarkActivity();
    }
}
