/*
 * Covers three jobs: turning detected or inferred verses into UI actions, matching transcript text
 * to verses by semantic search, and saving, tracking and audio monitoring around a live session.
 * Detected references are resolved on the thread pool before being focused, and inferred matches
 * replace the search results on the UI thread. Transcript auto-search builds a bounded query from
 * the tail of a segment's text. It runs a single-result search behind a gate that does not wait,
 * and posts the hit into that segment's match history on the UI thread unless cancellation or a
 * newer partial revision has made it stale. Audio polling samples the capture service every 100 ms
 * and, after sustained silence while packets flow, shows a hint and makes one recovery attempt per
 * polling run. Shared state includes _verseSearchInitTask under _verseSearchInitLock,
 * _partialAutoSearchRevision read through Volatile, and the no-signal counters that start and stop
 * reset.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Runtime.InteropServices;
using TelriRix.Application.DTOs;
using TelriRix.Application.Interfaces;
using TelriRix.Application.Scripture;
using TelriRix.Application.Services;
using TelriRix.Desktop.Services;
using TelriRix.Domain.Entities;

namespace TelriRix.Desktop.ViewModels;

public partial class LiveCastViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Drops detections with no book id or no positive chapter. Resolution and focusing run on the
    /// thread pool, so this handler returns at once.
    /// </summary>
    private void OnVerseFound(BibleVerse verse)
    {
        if (string.IsNullOrWhiteSpace(verse.BookId) || verse.Chapter <= 0)
        {
            return;
        }

        // A verse number of zero or less means only a chapter was named. For example, "John 3"
        // arrives with Verse 0 and becomes targetVerse 1 with intent false, while "John 3:16"
        // becomes 16 with intent true.
        var hasExplicitVerseIntent = verse.Verse > 0;
        var targetVerse = hasExplicitVerseIntent ? verse.Verse : 1;

        _ = Task.Run(async () =>
        {
            BibleVerse? resolvedVerse = await ResolveVerseWithFallbackAsync(verse.BookId, verse.Chapter, targetVerse);
            // A null resolution means no verse could be found for the book and chapter, and the
            // detection is dropped silently.
            if (resolvedVerse == null)
            {
                return;
            }

            await FocusBibleAndHandleDetectedVerseAsync(resolvedVerse, hasExplicitVerseIntent, queueInPending: false);
        });
    }

    /// <summary>
    /// Posts to the UI thread so the collection is changed there, whatever thread raised the event.
    /// An empty list just clears the results before the flyout state is recomputed.
    /// </summary>
    private void OnInferredVersesFound(IReadOnlyList<VerseMatch> matches)
    {
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            SearchResults.Clear();

            foreach (var match in matches)
            {
                SearchResults.Add(match);
            }

            UpdateSearchFlyoutState();
        });
    }

    /// <summary>
    /// Returns readiness of the verse search engine, starting its initialization at most once
    /// unless startIfNeeded is false. It waits at most maxWaitMs, and a timeout leaves
    /// initialization running so a later call can still see it finish. Initialization exceptions
    /// are logged, sent to telemetry and turned into false.
    /// </summary>
    private async Task<bool> EnsureVerseSearchReadyAsync(int maxWaitMs = 2500, string reason = "runtime", bool startIfNeeded = true)
    {
        if (_verseSearch.IsReady)
        {
            return true;
        }

        try
        {
            // With startIfNeeded false and nothing started yet, the caller only wants to know the
            // current state, so the engine load is not triggered.
            if (!startIfNeeded && _verseSearchInitTask == null)
            {
                return false;
            }

            if (_verseSearchInitTask == null)
            {
                // The outer null check skips the lock in the common case. The ??= under the lock
                // makes concurrent first callers share one InitializeAsync task instead of
                // starting two.
                await _verseSearchInitLock.WaitAsync();
                try
                {
                    _verseSearchInitTask ??= _verseSearch.InitializeAsync();
                }
                finally
                {
                    _verseSearchInitLock.Release();
                }
            }

            if (_verseSearchInitTask == null)
            {
                return _verseSearch.IsReady;
            }

            // Zero or negative waits report the current state immediately while initialization
            // goes on in the background.
            if (maxWaitMs <= 0)
            {
                // Non-blocking (fire-and-forget)
                return _verseSearch.IsReady;
            }

            // Races initialization against a timer. With the default 2500, an init that ends after
            // 1 s wins and is awaited below, while one still loading at 2.5 s loses and the
            // timeout path reports the engine as still warming.
            var completed = await Task.WhenAny(_verseSearchInitTask, Task.Delay(maxWaitMs));
            if (!ReferenceEquals(completed, _verseSearchInitTask))
            {
                _logger.LogInformation(
                    "VerseSearch diagnostics: engine=hnsw state=warming fallback=keyword reason={Reason}",
                    reason);

                await TrackImprovementSafeAsync(
                    "desktop_verse_search_init_timeout",
                    new Dictionary<string, string>
                    {
                        ["engine"] = "hnsw",
                        ["reason"] = reason,
                        ["max_wait_ms"] = maxWaitMs.ToString()
                    });
                return _verseSearch.IsReady;
            }

            // Awaiting the finished task rethrows any initialization failure into the catch. A
            // faulted task stays stored, so each later call rethrows and returns false through the
            // catch again.
            await _verseSearchInitTask;
            return _verseSearch.IsReady;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "VerseSearch diagnostics: engine=hnsw state=error fallback=keyword reason={Reason}",
                reason);

            await TrackImprovementSafeAsync(
                "desktop_verse_search_init_error",
                new Dictionary<string, string>
                {
                    ["engine"] = "hnsw",
                    ["reason"] = reason,
                    ["exception_type"] = ex.GetType().Name
                });

            return false;
        }
    }

    /// <summary>
    /// Returns false when the search is skipped: auto-search off, no usable query, cancellation,
    /// engine not ready, gate busy or a superseded partial revision. Returns true once a search
    /// result has been handed to the UI thread, even if nothing ends up attached, and also after an
    /// unexpected exception has been logged.
    /// </summary>
    private async Task<bool> SearchAndAttachTopMatchAsync(
        Guid segmentId,
        string text,
        bool isFinalPass,
        string reason,
        long? partialRevision = null,
        CancellationToken ct = default)
    {
        if (!IsTranscriptAutoSearchEnabled)
        {
            return false;
        }

        string query;
        string strategy;
        string? skipReason;
        // The query is either the last sentence or the last few words of the segment text. When it
        // is rejected, the skip reason is logged for diagnostics.
        if (!TryBuildBoundedSemanticQuery(
                text,
                isFinalPass,
                _partialAutoSearchMinChars,
                _semanticSearchTailWordLimit,
                out query,
                out strategy,
                out skipReason))
        {
            _logger.LogInformation(
                "Transcript semantic auto-search skipped. source={Source} segmentId={SegmentId} reason={Reason} skipReason={SkipReason}",
                isFinalPass ? "final" : "partial",
                segmentId,
                reason,
                skipReason ?? "not_actionable");
            return false;
        }

        if (ct.IsCancellationRequested)
        {
            return false;
        }

        try
        {
            // Passes maxWaitMs 0 and startIfNeeded false, so auto-search never blocks on or starts
            // engine loading. It only uses an engine already loaded, and returns false until then.
            await EnsureVerseSearchReadyAsync(reason: reason, maxWaitMs: 0, startIfNeeded: false);
            if (!_verseSearch.IsReady)
            {
                return false;
            }

            if (ct.IsCancellationRequested)
            {
                return false;
            }

            // A zero timeout means a search arriving while the gate has no free slot is dropped
            // and logged as busy rather than queued behind the running one.
            if (!await _transcriptAutoSearchGate.WaitAsync(0, ct))
            {
                _logger.LogInformation(
                    "Transcript semantic auto-search skipped. source={Source} segmentId={SegmentId} reason={Reason} skipReason=busy",
                    isFinalPass ? "final" : "partial",
                    segmentId,
                    reason);
                return false;
            }

            IReadOnlyList<VerseMatch> results;
            try
            {
                if (ct.IsCancellationRequested)
                {
                    return false;
                }

                // Asks only for the single best hit with a score of at least 0.30. If ct is
                // already canceled, Task.Run throws OperationCanceledException, which the outer
                // catch turns into false, and the finally still releases the gate.
                results = await Task.Run(async () => await _verseSearch.SearchAsync(query, maxResults: 1, minScore: 0.30f), ct);
                if (ct.IsCancellationRequested)
                {
                    return false;
                }
            }
            finally
            {
                _transcriptAutoSearchGate.Release();
            }

            var top = results.Count > 0 ? results[0] : null;

            // A partial pass carries the revision it was started for. If a newer partial raised
            // _partialAutoSearchRevision during the search, this result is stale and is discarded.
            // A null revision skips the check.
            if (partialRevision.HasValue && partialRevision.Value != Volatile.Read(ref _partialAutoSearchRevision))
            {
                return false;
            }

            _logger.LogInformation(
                "Transcript semantic auto-search completed. source={Source} segmentId={SegmentId} reason={Reason} strategy={Strategy} queryLength={QueryLength} canceledCount={CanceledCount} hit={HasHit}",
                isFinalPass ? "final" : "partial",
                segmentId,
                reason,
                strategy,
                query.Length,
                Volatile.Read(ref _partialAutoSearchCancelCount),
                top != null);

            // Runs later on the UI thread, so the enabled, cancellation and revision checks are
            // repeated against state that may have changed since the post.
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                if (!IsTranscriptAutoSearchEnabled || ct.IsCancellationRequested)
                {
                    return;
                }

                if (partialRevision.HasValue && partialRevision.Value != Volatile.Read(ref _partialAutoSearchRevision))
                {
                    return;
                }

                // Looks the segment up by Id because its index may have shifted, or the segment
                // may have been removed, since the search started.
                var segmentIndex = -1;
                for (int i = 0; i < TranscriptSegments.Count; i++)
                {
                    if (TranscriptSegments[i].Id == segmentId)
                    {
                        segmentIndex = i;
                        break;
                    }
                }

                if (segmentIndex < 0 || segmentIndex >= TranscriptSegments.Count)
                {
                    return;
                }

                var segment = TranscriptSegments[segmentIndex];
                if (segment.Id != segmentId)
                {
                    return;
                }

                // No hit leaves the segment untouched, although the method has already returned
                // true.
                if (top == null)
                {
                    return;
                }

                var matchedVerse = top.Verse;
                // Fills a missing VersionLabel with the current BibleVersionLabel by building a
                // new BibleVerse, which leaves top.Verse itself unchanged.
                if (string.IsNullOrWhiteSpace(matchedVerse.VersionLabel))
                {
                    matchedVerse = new BibleVerse
                    {
                        Reference = matchedVerse.Reference,
                        Text = matchedVerse.Text,
                        Confidence = matchedVerse.Confidence,
                        Timestamp = matchedVerse.Timestamp,
                        IsInferred = matchedVerse.IsInferred,
                        BookId = matchedVerse.BookId,
                        Chapter = matchedVerse.Chapter,
                        Verse = matchedVerse.Verse,
                        VersionId = matchedVerse.VersionId,
                        VersionLabel = BibleVersionLabel
                    };
                }

                var incomingIdentity = BuildTranscriptVerseIdentity(matchedVerse);
                var existingHistory = segment.MatchHistory?.ToList() ?? new List<TranscriptVerseMatch>();
                // Skips a hit whose identity (book, chapter, verse and version) already appears in
                // this segment's history, so repeated partial passes don't stack the same verse.
                if (existingHistory.Any(m => string.Equals(
                        BuildTranscriptVerseIdentity(m.Verse),
                        incomingIdentity,
                        StringComparison.Ordinal)))
                {
                    _logger.LogInformation(
                        "Transcript semantic auto-search deduped existing verse match. segmentId={SegmentId} reference={Reference}",
                        segmentId,
                        matchedVerse.Reference);
                    return;
                }

                // existingHistory is a fresh list from ToList or new, so adding to it does not
                // change the MatchHistory held by the current segment record.
                var updatedHistory = existingHistory;
                updatedHistory.Add(new TranscriptVerseMatch
                {
                    Verse = matchedVerse,
                    DisplayReference = BuildCompactReferenceLabel(matchedVerse),
                    Score = top.Score
                });

                // The first match wins MatchedVerse and MatchScore, while history collects every
                // distinct hit. For example, with John 3:16 at 0.7 already set, a new Romans 5:8
                // at 0.5 keeps John and 0.7 and adds Romans to the history.
                TranscriptSegments[segmentIndex] = segment with
                {
                    MatchedVerse = segment.MatchedVerse ?? matchedVerse,
                    MatchScore = segment.MatchScore > 0 ? segment.MatchScore : top.Score,
                    MatchHistory = updatedHistory
                };
            });
            return true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Background semantic match failed for transcript segment {SegmentId}", segmentId);
        }

        return true;
    }

    /// <summary>
    /// Builds an ordinal dedup key. With a full location, " JHN ", chapter 3, verse 16 and
    /// VersionId "V1" give "jhn:3:16:v1". Otherwise it uses the lowercased reference, so "John 3"
    /// with no version gives "john 3::".
    /// </summary>
    internal static string BuildTranscriptVerseIdentity(BibleVerse verse)
    {
        if (!string.IsNullOrWhiteSpace(verse.BookId) && verse.Chapter > 0 && verse.Verse > 0)
        {
            return $"{verse.BookId.Trim().ToLowerInvariant()}:{verse.Chapter}:{verse.Verse}:{(verse.VersionId ?? string.Empty).Trim().ToLowerInvariant()}";
        }

        return (verse.Reference ?? string.Empty).Trim().ToLowerInvariant() +
               "::" +
               (verse.VersionId ?? string.Empty).Trim().ToLowerInvariant();
    }

    internal static string BuildCompactReferenceLabel(BibleVerse verse)
    {
        // Without a BookId the reference text is returned unchanged. With one, the display name
        // comes from CompactBookDisplayNames, then BibleBookIndex, then the trimmed id itself.
        if (!string.IsNullOrWhiteSpace(verse.BookId))
        {
            var bookToken = verse.BookId.Trim().ToUpperInvariant();
            var resolvedBookName =
                CompactBookDisplayNames.GetValueOrDefault(bookToken) ??
                BibleBookIndex.FindBookById(bookToken)?.Name ??
                verse.BookId.Trim();

            // The location parsed from Reference is preferred because it keeps ranges such as
            // 16-18. The structured chapter and verse are used only when no location parses.
            var compactLocation = TryExtractReferenceLocation(verse.Reference);
            if (compactLocation != null)
            {
                return $"{resolvedBookName} {compactLocation}";
            }

            if (verse.Chapter > 0 && verse.Verse > 0)
            {
                return $"{resolvedBookName} {verse.Chapter}:{verse.Verse}";
            }
        }

        return verse.Reference;
    }

    private static string? TryExtractReferenceLocation(string? reference)
    {
        if (string.IsNullOrWhiteSpace(reference))
        {
            return null;
        }

        // Takes the first chapter:verse pair, allowing spaces around the colon and an optional
        // verse range with a hyphen or en dash. For example, "John 3 : 16 – 18" gives chapter 3
        // and verse "16 – 18", which becomes "3:16–18" once the spaces are stripped.
        var match = System.Text.RegularExpressions.Regex.Match(
            reference,
            @"\b(?<chapter>\d+)\s*:\s*(?<verse>\d+(?:\s*[-–]\s*\d+)?)\b");

        if (!match.Success)
        {
            return null;
        }

        var verse = System.Text.RegularExpressions.Regex.Replace(match.Groups["verse"].Value, @"\s+", string.Empty);
        return $"{match.Groups["chapter"].Value}:{verse}";
    }

    /// <summary>
    /// Builds a one-entry history for a single scored verse, using the same compact label as the
    /// auto-search path.
    /// </summary>
    internal static IReadOnlyList<TranscriptVerseMatch> BuildAutoSearchMatchHistory(
        BibleVerse verse,
        float score)
    {
        return
        [
            new TranscriptVerseMatch
            {
                Verse = verse,
                DisplayReference = BuildCompactReferenceLabel(verse),
                Score = score
            }
        ];
    }

    /// <summary>
    /// Counts runs of letters or digits. For example, "it's 3:16!" yields it, s, 3 and 16, which is
    /// 4.
    /// </summary>
    internal static int CountSemanticWords(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return 0;
        }

        return System.Text.RegularExpressions.Regex.Matches(text, @"[\p{L}\p{N}]+").Count;
    }

    /// <summary>
    /// The outputs are reset first so every return path leaves defined values. Checks run from
    /// cheapest to costliest: empty, punctuation or symbols only, then an exact skip phrase, before
    /// any tail is built.
    /// </summary>
    internal static bool TryBuildBoundedSemanticQuery(
        string text,
        bool isFinalPass,
        int partialAutoSearchMinChars,
        int semanticSearchTailWordLimit,
        out string query,
        out string strategy,
        out string? skipReason)
    {
        query = string.Empty;
        strategy = "none";
        skipReason = null;

        var normalized = text.Trim();
        if (normalized.Length == 0)
        {
            skipReason = "empty";
            return false;
        }

        if (System.Text.RegularExpressions.Regex.IsMatch(normalized, @"^[\p{P}\p{S}\s]+$"))
        {
            skipReason = "punctuation_only";
            return false;
        }

        if (TranscriptCommandParser.SkipAutoSearchPhrases.Contains(normalized))
        {
            skipReason = "skip_phrase";
            return false;
        }

        // Prefers the last sentence when it is usable on its own. For example, "He spoke of grace.
        // Um." ends with the one-word "Um.", which is rejected, so the word tail is used instead.
        var sentences = SplitIntoSentences(normalized).ToArray();
        var tailSentence = sentences.LastOrDefault();
        if (IsSemanticTailActionable(tailSentence, isFinalPass, partialAutoSearchMinChars))
        {
            query = tailSentence!.Trim();
            strategy = "sentence_tail";
            return true;
        }

        // Words are split only on spaces. Math.Max makes a limit of zero or less still take one
        // word, and with a limit of 12 a 30-word text keeps its last 12 words.
        var words = normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var wordTail = words
            .TakeLast(Math.Max(1, semanticSearchTailWordLimit))
            .ToArray();
        if (wordTail.Length == 0)
        {
            skipReason = "no_tail_words";
            return false;
        }

        var bounded = string.Join(" ", wordTail).Trim();
        // The word tail must pass the same usefulness test as a sentence tail, or the text is
        // rejected as low signal.
        if (!IsSemanticTailActionable(bounded, isFinalPass, partialAutoSearchMinChars))
        {
            skipReason = "low_signal";
            return false;
        }

        query = bounded;
        strategy = "word_tail";
        return true;
    }

    /// <summary>
    /// Decides whether a candidate is worth searching. It needs at least two space-separated words,
    /// must not be a skip phrase once lowercased, and must contain a letter or digit. Short text
    /// can still pass on word count alone.
    /// </summary>
    internal static bool IsSemanticTailActionable(
        string? candidate,
        bool isFinalPass,
        int partialAutoSearchMinChars)
    {
        if (string.IsNullOrWhiteSpace(candidate))
        {
            return false;
        }

        var trimmed = candidate.Trim();
        var wordParts = trimmed.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (wordParts.Length <= 1)
        {
            return false;
        }

        var normalized = string.Join(" ", wordParts).ToLowerInvariant();
        if (TranscriptCommandParser.SkipAutoSearchPhrases.Contains(normalized))
        {
            return false;
        }

        if (normalized is "ok" or "um" or "uh" or "mm" or "okay" or "yeah" or "hmm" or "yep" or "mhm")
        {
            return false;
        }

        if (!System.Text.RegularExpressions.Regex.IsMatch(trimmed, @"[\p{L}\p{N}]"))
        {
            return false;
        }

        // Partial passes need at least max(8, configured) characters. Final passes take the
        // smaller of that and MinimumSemanticFinalChars, so a final pass never needs more
        // characters than a partial one. For example, a configured 5 gives partial passes a
        // threshold of 8.
        var minChars = isFinalPass
            ? Math.Min(Math.Max(8, partialAutoSearchMinChars), MinimumSemanticFinalChars)
            : Math.Max(8, partialAutoSearchMinChars);

        // Text below the character threshold still passes on word count: 3 words for final passes,
        // 4 for partial. For example, "a b c" passes on a final pass but fails on a partial one.
        if (trimmed.Length < minChars)
        {
            var wordCount = wordParts.Length;
            return wordCount >= (isFinalPass ? 3 : 4);
        }

        return true;
    }

    /// <summary>
    /// Saves nothing without an active session and logs any failure instead of throwing. Pending
    /// verse and quote items become DTOs, and items of any other kind are dropped through the null
    /// and OfType filter.
    /// </summary>
    private async Task SaveSnapshotAsync()
    {
        if (ActiveSessionId == null) return;
        try
        {
            var userId = await GetRequiredUserIdAsync();
            var pendingItemDtos = PendingItems.Select(p => (PendingItemDto?)(p switch
            {
                PendingVerseItem v => new PendingItemDto { Type = "Verse", Verse = v.Verse, IsPinned = IsPendingPinned(p) },
                PendingQuoteItem q => new PendingItemDto { Type = "Quote", Quote = q.Quote, IsPinned = IsPendingPinned(p) },
                _ => null
            })).OfType<PendingItemDto>().ToList();

            // The extra entry of type LiveCastStateItemType carries UI state inside the pending
            // list: the active tab (Quotes over Lyrics over Chapter), draft quotes, the current
            // chapter (0 saved as null), the selected verse and a clone of the active song.
            pendingItemDtos.Add(new PendingItemDto
            {
                Type = LiveCastStateItemType,
                LiveCastState = new LiveCastSessionStateDto
                {
                    ActiveTab = IsQuotesTabActive ? "Quotes" : IsLyricsTabActive ? "Lyrics" : "Chapter",
                    DraftQuotes = QuoteDrafts.Select(d => d.Quote).ToList(),
                    CurrentChapterBookId = CurrentBookId,
                    CurrentChapter = CurrentChapter > 0 ? CurrentChapter : null,
                    SelectedVerse = SelectedVerse?.Verse,
                    ActiveSong = ActiveLyricsSong == null ? null : CloneSong(ActiveLyricsSong)
                }
            });

            // Persist approved refs only
            var approvedKeys = StagedVerses.Where(IsApprovedPinned).Select(GetApprovedKey)
                .Concat(StagedQuotes.Where(IsApprovedPinned).Select(GetApprovedKey))
                .ToList();

            // The collections are passed as ToList copies, so later UI changes during the await do
            // not alter what is saved.
            await _sessionService.SaveSnapshotAsync(
                ActiveSessionId.Value,
                userId,
                _allSessionSegments.ToList(),
                StagedVerses.ToList(),
                StagedQuotes.ToList(),
                pendingItemDtos,
                approvedKeys);
        }
        catch (Exception ex) { _logger.LogError(ex, "Failed to save session snapshot"); }
    }

    /// <summary>
    /// Records the seconds since recording started and skips zero or negative durations. The start
    /// time is cleared afterwards, so a second call does not count the same span again.
    /// </summary>
    private async Task TrackFinalSttUsageAsync()
    {
        if (_recordingStartTime == null) return;
        var duration = (DateTime.UtcNow - _recordingStartTime.Value).TotalSeconds;
        if (duration > 0)
        {
            var userId = await GetRequiredUserIdAsync();
            await _usageService.TrackUsageAsync(userId, Domain.Entities.UsageType.SttSeconds, duration, SttProvider);
        }
        _recordingStartTime = null;
    }

    /// <summary>
    /// Skips tracking when no user id is available and logs failures only at debug level, so usage
    /// tracking never breaks the caller.
    /// </summary>
    private async Task TrackUsageSafeAsync(Domain.Entities.UsageType type, double quantity, string? metadata = null)
    {
        try
        {
            var userId = await _currentUserService.GetUserIdAsync();
            if (string.IsNullOrWhiteSpace(userId))
            {
                return;
            }

            await _usageService.TrackUsageAsync(userId, type, quantity, metadata);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Usage tracking failed for {UsageType}", type);
        }
    }

    /// <summary>
    /// Does nothing when no telemetry service is present. Failures are logged at debug level and
    /// never reach the caller.
    /// </summary>
    private async Task TrackImprovementSafeAsync(
        string eventName,
        IReadOnlyDictionary<string, string>? properties = null,
        double? value = null)
    {
        if (_improvementTelemetry is null)
        {
            return;
        }

        try
        {
            await _improvementTelemetry.TrackAsync(eventName, properties, value);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Improvement telemetry failed for {EventName}", eventName);
        }
    }

    /// <summary>
    /// Returns null when the service cannot be resolved for any reason, and callers treat that as
    /// no capture available.
    /// </summary>
    private NativeAudioCaptureService? GetAudioCaptureService()
    {
        try { return Program.Services.GetService<NativeAudioCaptureService>(); }
        catch { return null; }
    }

    /// <summary>
    /// Cancels any earlier loop before starting a new one and resets the no-signal state, so each
    /// recording starts fresh. The loop reads the level and packet count every 100 ms and posts
    /// them to the UI thread. All counters are changed only inside that posted callback.
    /// </summary>
    private void StartAudioLevelPolling()
    {
        _audioLevelCts?.Cancel();
        _audioLevelCts = new CancellationTokenSource();
        var ct = _audioLevelCts.Token;

        _noSignalTicks = 0;
        _noSignalHintShown = false;
        _audioDiagnosticsTickCounter = 0;
        _audioRecoveryAttempted = false;

        _ = Task.Run(async () =>
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(100, ct);
                    var svc = GetAudioCaptureService();
                    if (svc != null)
                    {
                        // The capture level is scaled by 100 and clamped to 0–100, and the silence
                        // threshold below is on this scale.
                        var level = Math.Clamp(svc.AudioLevel * 100.0, 0, 100);
                        var packets = svc.ForwardedPacketCount;
                        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                        {
                            // A callback queued just before polling stopped can still run
                            // afterwards, so it checks the token and returns early.
                            if (ct.IsCancellationRequested) return;
                            AudioLevel = level;
                            TranscriptStatsPackets = packets;

                            _audioDiagnosticsTickCounter++;
                            if (_audioDiagnosticsTickCounter >= 50) // Every 5s at 100ms tick interval
                            {
                                _audioDiagnosticsTickCounter = 0;
                                _logger.LogDebug(
                                    "Audio diagnostics. level={Level} packets={Packets} sttEvents={SttEvents} finalTranscripts={FinalTranscripts} provider={Provider}",
                                    level,
                                    packets,
                                    TranscriptStatsStt,
                                    TranscriptStatsTranscripts,
                                    TranscriptStatsProviderName);
                            }

                            if (!IsRecording) return;
                            // Any audible tick resets the silence streak. So does having fewer
                            // than 10 packets, meaning silence counts only once audio is actually
                            // arriving.
                            if (level >= 0.5 || packets < 10)
                            {
                                _noSignalTicks = 0;
                                return;
                            }

                            _noSignalTicks++;
                            // 40 consecutive silent ticks is about 4 s. For example, a level of
                            // 0.3 with 500 packets for 40 ticks shows the hint once and starts at
                            // most one recovery per polling run.
                            if (_noSignalTicks >= 40 && !_noSignalHintShown)
                            {
                                _logger.LogWarning(
                                    "No microphone signal detected while recording. level={Level} packets={Packets} selectedInputId={SelectedInputId}",
                                    level,
                                    packets,
                                    Settings.SelectedAudioInputDeviceId ?? "(default)");

                                StatusMessage = OperatingSystem.IsMacOS()
                                    ? "No microphone signal detected. Check macOS microphone permission and selected input device."
                                    : "No microphone signal detected. Check selected input device.";
                                _noSignalHintShown = true;

                                if (!_audioRecoveryAttempted)
                                {
                                    _audioRecoveryAttempted = true;
                                    _ = TryRecoverNoSignalInputAsync();
                                }
                            }
                        });
                    }
                }
                catch (OperationCanceledException) { break; }
                catch { }
            }
        }, ct);
    }

    /// <summary>
    /// Resets the level display and all no-signal state, so a later start does not inherit a
    /// silence streak or a used recovery attempt.
    /// </summary>
    private void StopAudioLevelPolling()
    {
        _audioLevelCts?.Cancel();
        _audioLevelCts = null;
        AudioLevel = 0;
        _noSignalTicks = 0;
        _noSignalHintShown = false;
        _audioDiagnosticsTickCounter = 0;
        _audioRecoveryAttempted = false;
    }

    /// <summary>
    /// Runs only while recording. On macOS it first switches the current input to the Int16 capture
    /// format if that is not already in use, and success resets the streak so detection restarts
    /// under the new format. Otherwise it moves capture to the device chosen by
    /// ChooseFallbackInputDevice. Errors are logged.
    /// </summary>
    private async Task TryRecoverNoSignalInputAsync()
    {
        try
        {
            if (!IsRecording)
            {
                return;
            }

            var audioCapture = GetAudioCaptureService();
            if (audioCapture == null)
            {
                return;
            }

            if (OperatingSystem.IsMacOS() && !audioCapture.IsUsingInt16CaptureFallback)
            {
                _logger.LogWarning(
                    "Attempting no-signal recovery by switching capture format to Int16 on current input. currentInputId={CurrentInputId}",
                    Settings.SelectedAudioInputDeviceId ?? "(default)");

                if (audioCapture.TryEnableInt16CaptureFallback())
                {
                    StatusMessage = "No signal detected. Retrying with compatibility capture mode.";
                    _noSignalTicks = 0;
                    _noSignalHintShown = false;
                    return;
                }
            }

            var inputs = NativeAudioCaptureService.GetInputDevices();
            if (inputs.Count == 0)
            {
                return;
            }

            var currentInputId = Settings.SelectedAudioInputDeviceId;
            var fallback = ChooseFallbackInputDevice(inputs, currentInputId);

            if (fallback == null)
            {
                _logger.LogWarning(
                    "No fallback audio input device found after no-signal detection. currentInputId={CurrentInputId}",
                    currentInputId ?? "(default)");
                return;
            }

            _logger.LogWarning(
                "Auto-switching audio input after no-signal detection. from={CurrentInputId} to={FallbackInputId} ({FallbackName})",
                currentInputId ?? "(default)",
                fallback.Id,
                fallback.Name);

            // The settings selection is updated on the UI thread and awaited, so it has changed
            // before capture restarts on the new device.
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            {
                StatusMessage = $"No signal detected. Switched input to {fallback.Name}.";
                var uiSelected = Settings.AudioInputDevices.FirstOrDefault(d =>
                    string.Equals(d.Id, fallback.Id, StringComparison.OrdinalIgnoreCase));
                if (uiSelected != null)
                {
                    Settings.SelectedAudioInputDevice = uiSelected;
                }
            });

            // Capture is stopped and restarted on the fallback device index, then the feed is
            // enabled only when transcript breathe is not active.
            audioCapture.Stop();
            audioCapture.Start(fallback.DeviceIndex);
            audioCapture.SetFeedEnabled(!IsTranscriptBreatheActive);

            // Resetting the streak and hint lets detection judge the new device from scratch,
            // while _audioRecoveryAttempted stays set, so no further recovery happens in this
            // polling run.
            _noSignalTicks = 0;
            _noSignalHintShown = false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to auto-recover audio input after no-signal detection.");
        }
    }
}
