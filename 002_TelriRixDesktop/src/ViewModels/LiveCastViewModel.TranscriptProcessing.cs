/*
 * Takes speech-to-text segments raised from any thread, moves the handling onto the Avalonia UI
 * thread, and maintains TranscriptSegments so it holds at most one unfinished partial row, whose
 * position is tracked in _activePartialIndex. A final segment either replaces that partial row or
 * is appended as a new row, and it is also copied into _allSessionSegments up to a cap. A final
 * then starts scripture detection in the background and, optionally, a semantic search for each of
 * its trailing sentences. A partial segment updates the same row and schedules debounced detection
 * and auto-search; each of these has its own CancellationTokenSource, so a newer partial cancels
 * older pending work. Scripture detection runs a legacy or a unified path depending on a flag, and
 * each path tries voice commands first and then reference resolvers until one produces a verse to
 * show.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Input.Platform;
using Avalonia.Threading;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia;
using Avalonia.Platform.Storage;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using QRCoder;
using TelriRix.Application.Interfaces;
using TelriRix.Application.Scripture;
using TelriRix.Desktop.Services;
using TelriRix.Domain.Entities;
using TelriRix.Infrastructure.Data;
using Material.Icons;

namespace TelriRix.Desktop.ViewModels;

public partial class LiveCastViewModel : ObservableObject, IDisposable
{
    private void OnTranscriptReceived(object? sender, TranscriptSegment segment)
    {
        // All collection and counter changes happen inside this posted callback, so
        // TranscriptSegments and _activePartialIndex are only touched on the UI thread, even
        // though the event can fire on any thread.
        Dispatcher.UIThread.Post(() =>
        {
            // TranscriptStatsStt counts every segment received, including blank and suppressed
            // ones, while TranscriptStatsTranscripts counts only finals.
            TranscriptStatsStt++;
            if (segment.IsFinal)
            {
                TranscriptStatsTranscripts++;
            }

            // Final transcript — commit it and reset the active partial slot
            if (segment.IsFinal && !string.IsNullOrWhiteSpace(segment.Text))
            {
                // A suppressed final returns before the partial slot is reset, so an existing
                // partial row stays active and a later final can still replace it.
                if (ShouldSuppressFinalTranscript(segment))
                {
                    return;
                }

                // Pending partial detection and auto-search are cancelled first, so a debounced
                // partial pass cannot run after the final has already committed the same speech.
                _partialDetectionCts?.Cancel();
                CancelPartialAutoSearch();
                CurrentPartialText = null;
                var finalText = segment.Text.Trim();

                // The bounds and IsFinal checks confirm the index still points at an unfinished
                // row; if the list was changed underneath it, the final is appended as a new row
                // instead.
                if (_activePartialIndex >= 0 && _activePartialIndex < TranscriptSegments.Count &&
                    !TranscriptSegments[_activePartialIndex].IsFinal)
                {
                    // Replace the partial segment in-place with the final version
                    var prev = TranscriptSegments[_activePartialIndex];
                    // A new segment object replaces the row but keeps the old Id and match fields,
                    // so matches attached during the partial phase stay on the row and the final
                    // search below targets the same Id.
                    finalText = ResolveFinalTranscriptText(prev.Text, finalText);
                    TranscriptSegments[_activePartialIndex] = new TranscriptSegment
                    {
                        Id = prev.Id,
                        Text = finalText,
                        IsFinal = true,
                        Timestamp = segment.Timestamp,
                        Confidence = segment.Confidence,
                        MatchedVerse = prev.MatchedVerse,
                        MatchScore = prev.MatchScore,
                        MatchHistory = prev.MatchHistory,
                        IsMatchExpanded = prev.IsMatchExpanded,
                    };

                    if (IsTranscriptAutoSearchEnabled)
                    {
                        // The task is discarded rather than awaited, so the UI callback finishes
                        // without waiting for the search.
                        _ = SearchAndAttachTopMatchForFinalAsync(prev.Id, finalText);
                    }

                    // _allSessionSegments stops growing at MaxAllSessionSegments; finals beyond
                    // that are still shown but not kept there. This branch stores a separate copy
                    // rather than the object placed in TranscriptSegments.
                    if (_allSessionSegments.Count < MaxAllSessionSegments)
                    {
                        _allSessionSegments.Add(new TranscriptSegment
                        {
                            Id = prev.Id,
                            Text = finalText,
                            IsFinal = true,
                            Timestamp = segment.Timestamp,
                            Confidence = segment.Confidence,
                            MatchedVerse = prev.MatchedVerse,
                            MatchScore = prev.MatchScore,
                            MatchHistory = prev.MatchHistory,
                            IsMatchExpanded = prev.IsMatchExpanded,
                        });
                    }
                }
                else
                {
                    // No active partial exists here, for example when a final arrives with no
                    // partial before it, so the final becomes a fresh row and the same instance
                    // goes into both lists.
                    var finalSegment = new TranscriptSegment
                    {
                        Text = finalText,
                        IsFinal = true,
                        Timestamp = segment.Timestamp,
                        Confidence = segment.Confidence,
                    };
                    TranscriptSegments.Add(finalSegment);
                    if (IsTranscriptAutoSearchEnabled)
                    {
                        _ = SearchAndAttachTopMatchForFinalAsync(finalSegment.Id, finalText);
                    }

                    if (_allSessionSegments.Count < MaxAllSessionSegments)
                    {
                        _allSessionSegments.Add(finalSegment);
                    }
                }

                // Resetting the slot to -1 makes the next partial create a new row instead of
                // overwriting this final.
                _activePartialIndex = -1;
                // The word count covers finals only, so it is recomputed after each commit but not
                // after partial updates.
                RecalculateTranscriptWordCount();

                // Run scripture detection in the background — never block the UI thread
                _ = Task.Run(() => ProcessTranscriptForScriptureAsync(finalText, VerseFlowSource.TranscriptFinal));
                // Returning here keeps the final from also falling into the partial branch below.
                return;
            }

            // Partial transcript — update the active partial slot in-place
            if (!segment.IsFinal && !string.IsNullOrWhiteSpace(segment.Text))
            {
                // Partials use stricter confidence thresholds than finals, so short or noisy
                // fragments are dropped before they can move the active row or trigger detection.
                if (ShouldSuppressPartialTranscript(segment))
                {
                    return;
                }

                var partialText = segment.Text.Trim();
                CurrentPartialText = partialText;

                Guid? segmentId = null;
                if (_activePartialIndex >= 0 && _activePartialIndex < TranscriptSegments.Count &&
                    !TranscriptSegments[_activePartialIndex].IsFinal)
                {
                    var prev = TranscriptSegments[_activePartialIndex];
                    // The row keeps its Id and match data while taking the latest text, timestamp
                    // and confidence, so the UI updates one row in place as the speaker talks.
                    TranscriptSegments[_activePartialIndex] = new TranscriptSegment
                    {
                        Id = prev.Id,
                        Text = partialText,
                        IsFinal = false,
                        Timestamp = segment.Timestamp,
                        Confidence = segment.Confidence,
                        MatchedVerse = prev.MatchedVerse,
                        MatchScore = prev.MatchScore,
                        MatchHistory = prev.MatchHistory,
                        IsMatchExpanded = prev.IsMatchExpanded,
                    };
                    segmentId = prev.Id;
                }
                else
                {
                    var partialSegment = new TranscriptSegment
                    {
                        Text = partialText,
                        IsFinal = false,
                        Timestamp = segment.Timestamp,
                        Confidence = segment.Confidence,
                    };
                    TranscriptSegments.Add(partialSegment);
                    // The newly appended row becomes the active slot, found by its index until a
                    // final replaces it.
                    _activePartialIndex = TranscriptSegments.Count - 1;
                    segmentId = partialSegment.Id;
                }

                // Run scripture detection with debounce — triggers on multi-word phrases
                SchedulePartialScriptureDetection(partialText, segment.Timestamp);
                if (IsTranscriptAutoSearchEnabled)
                {
                    // segmentId is assigned in both branches above, so .Value always has a value
                    // here.
                    SchedulePartialAutoSearch(segmentId.Value, partialText);
                }
            }
        });
    }

    /// <summary>
    /// Debounces partial detection: each call cancels and disposes the previous source, so only a
    /// partial that goes PartialDetectionDebounceMs without a newer one reaches scripture
    /// detection.
    /// </summary>
    private void SchedulePartialScriptureDetection(string partialText, DateTime timestamp)
    {
        _partialDetectionCts?.Cancel();
        _partialDetectionCts?.Dispose();
        var cts = new CancellationTokenSource();
        _partialDetectionCts = cts;

        // Passing the token to Task.Run as well means a cancel before the task starts keeps the
        // delegate from running at all.
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(PartialDetectionDebounceMs, cts.Token);
                if (cts.IsCancellationRequested)
                {
                    return;
                }
                // The partial's own timestamp is passed as the detection time, so recorded partial
                // detections reflect when the words were heard, not when the debounce expired.
                await ProcessTranscriptForScriptureAsync(partialText, VerseFlowSource.TranscriptPartial, timestamp);
            }
            catch (OperationCanceledException)
            {
                // Expected — debounce window was reset by a new partial
            }
            catch (Exception ex)
            {
                // The task is discarded by the caller, so failures are logged here instead of
                // being rethrown.
                _logger.LogError(ex, "Partial transcript scripture detection failed");
            }
        }, cts.Token);
    }

    /// <summary>
    /// Same debounce pattern as partial detection, but with its own source and
    /// _partialAutoSearchDebounceMs. Each call also takes a revision number that increases by one
    /// per call, and that number is passed to the search as partialRevision.
    /// </summary>
    private void SchedulePartialAutoSearch(Guid segmentId, string partialText)
    {
        CancelPartialAutoSearch();
        var cts = new CancellationTokenSource();
        _partialAutoSearchCts = cts;
        var revision = Interlocked.Increment(ref _partialAutoSearchRevision);

        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(_partialAutoSearchDebounceMs, cts.Token);
                if (cts.IsCancellationRequested)
                {
                    return;
                }

                // The token is passed into the search as well, so cancellation can stop work
                // already in progress, not only the delay.
                await SearchAndAttachTopMatchAsync(
                    segmentId,
                    partialText,
                    isFinalPass: false,
                    reason: "transcript-auto-partial",
                    partialRevision: revision,
                    ct: cts.Token);
            }
            catch (OperationCanceledException)
            {
                // Expected when a new partial supersedes this one.
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Partial transcript semantic auto-search failed");
            }
        }, cts.Token);
    }

    /// <summary>
    /// Does nothing when no search is pending. Otherwise it counts the cancellation in
    /// _partialAutoSearchCancelCount, then cancels and disposes the source. Setting the field to
    /// null prevents a second Cancel or Dispose on the next call.
    /// </summary>
    private void CancelPartialAutoSearch()
    {
        if (_partialAutoSearchCts is null)
        {
            return;
        }

        Interlocked.Increment(ref _partialAutoSearchCancelCount);
        _partialAutoSearchCts.Cancel();
        _partialAutoSearchCts.Dispose();
        _partialAutoSearchCts = null;
    }

    /// <summary>
    /// Final-segment semantic search skips text that a voice command or a scripture reference
    /// already handles. It then searches only the last _finalSentenceSearchWindow sentences, and
    /// attaches every result to the same segment Id.
    /// </summary>
    private async Task SearchAndAttachTopMatchForFinalAsync(Guid segmentId, string finalText)
    {
        if (ShouldSkipSemanticSearchForBibleVersionCommand(finalText))
        {
            _logger.LogInformation(
                "Transcript semantic auto-search skipped for Bible version command. segmentId={SegmentId}",
                segmentId);
            return;
        }

        if (ShouldSkipSemanticSearchForScriptureReference(finalText))
        {
            _logger.LogInformation(
                "Transcript semantic auto-search skipped for scripture reference. segmentId={SegmentId}",
                segmentId);
            return;
        }

        var sentences = SplitIntoSentences(finalText);
        // Math.Max keeps the window at least 1. Example: "Grace abounds. Love is kind! Be still?"
        // with a window of 2 searches "Love is kind!" and then "Be still?".
        var boundedWindow = Math.Max(1, _finalSentenceSearchWindow);
        // If splitting yields no sentences, the whole final text is searched as one candidate.
        var candidateTexts = sentences.Count > 0
            ? sentences.TakeLast(boundedWindow).ToArray()
            : new[] { finalText };

        bool anyAttempted = false;
        // Candidates are awaited one after another, so searches for a single final run in sentence
        // order, not in parallel.
        foreach (var candidate in candidateTexts)
        {
            var attempted = await SearchAndAttachTopMatchAsync(
                segmentId,
                candidate,
                isFinalPass: true,
                reason: "transcript-auto-final");
            // The search returns whether it actually attempted a lookup; only when none of the
            // candidates was attempted is the skip logged.
            anyAttempted |= attempted;
        }

        if (!anyAttempted)
        {
            _logger.LogInformation("Transcript semantic auto-search skipped for final segment. segmentId={SegmentId} sentenceCount={SentenceCount}", segmentId, sentences.Count);
        }
    }

    /// <summary>
    /// Skips only when voice controls are enabled, mirroring TryApplyBibleVersionVoiceCommandAsync,
    /// which acts on the same parse under the same condition.
    /// </summary>
    private bool ShouldSkipSemanticSearchForBibleVersionCommand(string text)
    {
        return AreTranscriptVoiceControlsEnabled() &&
            TranscriptCommandParser.TryFindBibleVersionCommand(text, AvailableVersions.ToArray(), out _);
    }

    /// <summary>
    /// Returns true for an explicit verse command when voice controls are on, or when the detector
    /// finds at least one reference in the text; blank text never skips.
    /// </summary>
    private bool ShouldSkipSemanticSearchForScriptureReference(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        if (AreTranscriptVoiceControlsEnabled() &&
            TranscriptCommandParser.IsExplicitVerseCommandUtterance(text))
        {
            return true;
        }

        return _scriptureDetection.GetReferencesForInput(text, true).Count > 0;
    }

    /// <summary>
    /// Splits on single spaces only, so words separated by tabs or newlines count as one. Example:
    /// finals "in the beginning" and "God created" give a count of 5.
    /// </summary>
    private void RecalculateTranscriptWordCount()
    {
        TranscriptWordCount = TranscriptSegments
            .Where(s => s.IsFinal)
            .Sum(s => s.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length);
    }

    /// <summary>
    /// Null confidence is treated as 1.0, so such segments are dropped only when they are empty or
    /// contain only symbols. Example: "um" at 0.8 is dropped because the filler limit is 0.9, and
    /// "Amen" at 0.6 is dropped because a single token needs at least 0.65.
    /// </summary>
    private static bool ShouldSuppressPartialTranscript(TranscriptSegment segment)
    {
        var normalized = segment.Text.Trim();
        if (normalized.Length == 0)
        {
            return true;
        }

        // Azure STT can occasionally emit punctuation/symbol-only partials
        // while speech is still in progress. Suppress these so providers can
        // push real words through instead of showing "()".
        var symbolOnly = Regex.IsMatch(normalized, @"^[\p{P}\p{S}\s]+$");
        if (symbolOnly)
        {
            return true;
        }

        var tokens = normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (tokens.Length == 0)
        {
            return true;
        }

        // The whole normalized text must equal one filler word, so "um yes" is not treated as
        // filler and falls through to the single-token check.
        var normalizedToken = string.Join(" ", tokens).ToLowerInvariant();
        var isTinyFiller = normalizedToken is "ok" or "um" or "uh" or "mm" or "okay" or "yeah" or "hmm" or "yep" or "mhm";
        var confidence = segment.Confidence ?? 1.0;

        if (isTinyFiller && tokens.Length <= 2 && confidence < 0.9)
        {
            return true;
        }

        // Reject low-confidence single-token noise ("A", "I", "the", etc.)
        if (tokens.Length <= 1 && confidence < 0.65)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Finals are kept more readily than partials: fillers are dropped only below 0.85 and single
    /// tokens only below 0.25. Example: "Amen" at 0.5 survives as a final but would be dropped as a
    /// partial.
    /// </summary>
    private static bool ShouldSuppressFinalTranscript(TranscriptSegment segment)
    {
        var normalized = segment.Text.Trim();
        if (normalized.Length == 0)
        {
            return true;
        }

        var symbolOnly = Regex.IsMatch(normalized, @"^[\p{P}\p{S}\s]+$");
        if (symbolOnly)
        {
            return true;
        }

        var tokens = normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var tokenCount = tokens.Length;
        if (tokenCount == 0)
        {
            return true;
        }

        var normalizedToken = string.Join(" ", tokens).ToLowerInvariant();
        var isTinyFiller = normalizedToken is "ok" or "um" or "uh" or "mm" or "okay" or "yeah" or "hmm" or "yep" or "mhm";
        var confidence = segment.Confidence ?? 1.0;

        if (isTinyFiller && tokenCount <= 2 && confidence < 0.85)
        {
            return true;
        }

        if (tokenCount <= 1 && confidence < 0.25)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Splits after '.', '!' or '?' when whitespace follows, keeping the punctuation with its
    /// sentence. Example: "Love is patient. Love is kind." gives two sentences, while "John 3.16"
    /// stays whole because no space follows the dot.
    /// </summary>
    private static IReadOnlyList<string> SplitIntoSentences(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return Array.Empty<string>();
        }

        return Regex.Split(text, @"(?<=[.!?])\s+")
            .Select(s => s.Trim())
            .Where(s => s.Length > 0)
            .ToList();
    }

    /// <summary>
    /// Chooses the text to commit. When either side is empty it returns whichever one is not;
    /// otherwise it prefers the incoming final unless the truncation guard applies.
    /// </summary>
    private string ResolveFinalTranscriptText(string? activePartialText, string incomingFinalText)
    {
        var partial = activePartialText?.Trim() ?? string.Empty;
        var incoming = incomingFinalText?.Trim() ?? string.Empty;

        if (partial.Length == 0 || incoming.Length == 0)
        {
            return incoming.Length > 0 ? incoming : partial;
        }

        var partialTokens = partial.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var incomingTokens = incoming.Split(' ', StringSplitOptions.RemoveEmptyEntries);

        // Guard against occasional final-segment regressions where STT finalization
        // collapses to just the last token ("roles") while active partial still has
        // the full phrase ("god gives humans different roles").
        var looksLikeTruncatedFinal =
            partialTokens.Length >= 6 &&
            incomingTokens.Length <= 3 &&
            incoming.Length <= (partial.Length / 2);
        // This checks that the partial begins or ends with the final text, so a final equal to
        // the partial's last word alone also passes.
        var partialStartsOrEndsWithFinal = partial.StartsWith(incoming, StringComparison.OrdinalIgnoreCase) ||
            partial.EndsWith(incoming, StringComparison.OrdinalIgnoreCase);

        if (looksLikeTruncatedFinal && partialStartsOrEndsWithFinal)
        {
            _logger.LogInformation(
                "Transcript finalization guard preserved richer partial text. partialWords={PartialWords} finalWords={FinalWords}",
                partialTokens.Length,
                incomingTokens.Length);
            return partial;
        }

        return incoming;
    }

    /// <summary>
    /// The flag picks the resolver path; both paths take the same arguments and catch their own
    /// exceptions.
    /// </summary>
    private Task ProcessTranscriptForScriptureAsync(string? text, VerseFlowSource source, DateTime? detectedAtOverride = null)
    {
        if (!_useUnifiedTranscriptScriptureResolver)
        {
            return ProcessTranscriptForScriptureLegacyAsync(text, source, detectedAtOverride);
        }

        return ProcessTranscriptForScriptureUnifiedAsync(text, source, detectedAtOverride);
    }

    /// <summary>
    /// Legacy path: handles a Bible version command (finals only), then a relative verse move
    /// (finals only). Otherwise it gets references from direct resolution or the detector, filters
    /// and ranks them, and shows each new verse once.
    /// </summary>
    [SuppressMessage("Maintainability", "CA1502:Avoid excessive complexity", Justification = "Detection flow intentionally handles multiple voice-command and fallback branches in one place.")]
    [SuppressMessage("Maintainability", "CA1506:Avoid excessive class coupling", Justification = "Transcript runtime orchestration intentionally coordinates multiple services in one flow.")]
    private async Task ProcessTranscriptForScriptureLegacyAsync(string? text, VerseFlowSource source, DateTime? detectedAtOverride = null)
    {
        try
        {
            if (source == VerseFlowSource.TranscriptFinal)
            {
                var appliedBibleVersionCommand = await TryApplyBibleVersionVoiceCommandAsync(text);
                if (appliedBibleVersionCommand)
                {
                    return;
                }
            }

            var relativeVerseDirection = AreTranscriptVoiceControlsEnabled()
                ? TranscriptCommandParser.TryParseRelativeVerseDirection(text)
                : null;

            if (relativeVerseDirection is not null && source == VerseFlowSource.TranscriptFinal)
            {
                MoveSelectedChapterVerse(relativeVerseDirection.Value);
                return;
            }

            // The transcript's detection context is preferred over the staged reference, so the
            // detector resolves partial references relative to what was last spoken.
            var stageRef = GetTranscriptDetectionContextReference() ?? StagedReference;
            var directResolution = await Task.Run(() => TryResolveDirectReference(text));
            // A direct resolution supplies its own ordered refs, primary and suggestions; only
            // without one does the general detector run.
            var orderedRefs = directResolution?.OrderedRefs
                ?? await Task.Run(() => _scriptureDetection.DetectReferences(text!, stageRef));

            orderedRefs = FilterVoiceControlReferences(orderedRefs, text);
            if (orderedRefs.Count == 0)
            {
                return;
            }

            var descending = orderedRefs.OrderByDescending(r => r.Confidence).ToArray();

            var primary = directResolution?.Primary
                ?? ResolvePrimaryReferenceForInput(text!, descending);
            primary = ResolveExplicitVerseCommandPrimary(text, primary);
            var suggestionOrder = directResolution?.SuggestionRefs
                ?? BuildSuggestionReferenceOrder(primary, descending);

            SetChapterAlternateSuggestion(suggestionOrder, primary);

            // Partial transcripts should only surface the preferred chapter-level jump.
            // Projecting every low-confidence candidate here creates the "God / 2 / 1 / 8 / 3"
            // skip storm while a speaker is still formulating the clean phrase.
            var refsToProcess = directResolution is not null || source == VerseFlowSource.TranscriptPartial
                ? new[] { primary }
                : descending.AsEnumerable();

            var hasExplicitVerseIntentInText = directResolution?.HasExplicitVerseIntent ?? HasExplicitBookChapterVerseReference(text);
            hasExplicitVerseIntentInText = hasExplicitVerseIntentInText
                || TranscriptCommandParser.IsNavigationalVerseCommandUtterance(text);

            foreach (var parsed in refsToProcess)
            {
                // Chapter-only references (verse=0) still need a concrete first verse to display.
                var hasExplicitVerseIntent = hasExplicitVerseIntentInText;
                // Example: "John 3" without verse intent targets John 3:1, while "John 3:16" with
                // explicit intent targets verse 16.
                var targetVerse = hasExplicitVerseIntent ? parsed.Verse : 1;

                // Check for recent duplicate in main collection
                var key = BuildTranscriptReferenceProcessingKey(parsed, targetVerse, SelectedVersionId, hasExplicitVerseIntent);
                if (source == VerseFlowSource.TranscriptPartial && IsDuplicateRecentPartialReference(key))
                {
                    continue;
                }

                // A final that repeats a reference already shown from its partial is skipped, so
                // the verse is not handled twice for one utterance.
                if (source == VerseFlowSource.TranscriptFinal && WasRecentlyHandledFromPartial(key))
                {
                    continue;
                }

                // Old entries are pruned first, so the recent-reference set only blocks repeats
                // within its time window.
                PruneRecentRefs();
                if (_recentlyAddedRefSet.Contains(key))
                {
                    continue;
                }

                // An unresolvable verse is skipped before it is recorded, so a later mention can
                // still try it again.
                var verseEntity = await ResolveVerseWithFallbackAsync(parsed.Book.Id, parsed.Chapter, targetVerse);
                if (verseEntity is null)
                {
                    continue;
                }

                // The queue holds insertion times for PruneRecentRefs, and the set gives fast
                // lookups; both must be updated together.
                _recentlyAddedRefs.Enqueue((key, DateTime.UtcNow));
                _recentlyAddedRefSet.Add(key);
                if (source == VerseFlowSource.TranscriptPartial)
                {
                    RecordPartialDetectedReference(key, detectedAtOverride ?? DateTime.UtcNow);
                }

                await FocusBibleAndHandleDetectedVerseAsync(
                    verseEntity,
                    hasExplicitVerseIntent,
                    queueInPending: true,
                    preserveChapterSuggestions: true);

                if (!string.IsNullOrWhiteSpace(parsed.Book.Id))
                {
                    // Updating the detector's context after each handled reference lets later
                    // utterances resolve relative to this book and chapter.
                    _scriptureDetection.SetContext(parsed.Book.Id, parsed.Chapter);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "Scripture detection failed. Source={Source} TextLength={TextLength}",
                source,
                text?.Length ?? 0);
        }
    }

    /// <summary>
    /// Unified path: tries a version command, a relative move, direct resolution, the pending book,
    /// the active scripture book, the general detector, and finally a bare book name. The first
    /// step that produces a result handles the text and returns.
    /// </summary>
    private async Task ProcessTranscriptForScriptureUnifiedAsync(string? text, VerseFlowSource source, DateTime? detectedAtOverride = null)
    {
        try
        {
            // The short-circuit && means the version command is tried only on finals with voice
            // controls enabled.
            var handledBibleVersionCommand = source == VerseFlowSource.TranscriptFinal
                && AreTranscriptVoiceControlsEnabled()
                && await TryApplyBibleVersionVoiceCommandAsync(text);
            if (handledBibleVersionCommand)
            {
                return;
            }

            var relativeVerseDirection = AreTranscriptVoiceControlsEnabled()
                ? TranscriptCommandParser.TryParseRelativeVerseDirection(text)
                : null;
            if (relativeVerseDirection is not null && source == VerseFlowSource.TranscriptFinal)
            {
                MoveSelectedChapterVerse(relativeVerseDirection.Value);
                return;
            }

            var stageRef = GetTranscriptDetectionContextReference() ?? StagedReference;

            var directResolution = await Task.Run(() => TryResolveDirectReference(text));
            if (directResolution is not null)
            {
                // Remembers the book on finals, or on chapter-only partials, so a following
                // utterance with only a chapter or verse can attach to it.
                if (source == VerseFlowSource.TranscriptFinal || directResolution.Primary.IsChapterOnly)
                {
                    RememberPendingTranscriptBook(directResolution.Primary.Book.Id);
                }
                await ApplyTranscriptResolutionAsync(
                    directResolution,
                    source,
                    text,
                    detectedAtOverride,
                    processAllOrderedOnFinal: ShouldProcessAllOrderedTranscriptReferences(directResolution));
                return;
            }

            // Pending book resolution
            var pendingResolution = await Task.Run(() => TryResolveFromPendingBook(text));
            if (pendingResolution is not null)
            {
                _logger.LogInformation(
                    "[Scripture][Unified] Resolved via pending book. Source={Source} TextLength={TextLength}",
                    source,
                    text.Length);
                await ApplyTranscriptResolutionAsync(pendingResolution, source, text, detectedAtOverride);
                return;
            }

            // Active scripture-book focus resolution
            var activeBookResolution = await Task.Run(() => TryResolveFromActiveScriptureBookChapterVerse(text));
            if (activeBookResolution is not null)
            {
                _logger.LogInformation(
                    "[Scripture][Unified] Resolved via active scripture book. Source={Source} TextLength={TextLength}",
                    source,
                    text.Length);
                await ApplyTranscriptResolutionAsync(activeBookResolution, source, text, detectedAtOverride);
                return;
            }

            // Fallback to legacy detector for natural/implicit references.
            var detected = await Task.Run(() => _scriptureDetection.DetectReferences(text!, stageRef));
            detected = FilterVoiceControlReferences(detected, text);

            if (detected.Count > 0)
            {
                var descending = detected.OrderByDescending(r => r.Confidence).ToArray();
                var primary = ResolvePrimaryReferenceForInput(text!, descending);
                primary = ResolveExplicitVerseCommandPrimary(text, primary);
                var suggestionOrder = BuildSuggestionReferenceOrder(primary, descending);
                // The verse is taken as explicit for a full book-chapter-verse reference, a
                // navigational command, or a verse signal not coming from a verse command;
                // otherwise chapter-level verse 1 is used.
                var explicitVerse = HasExplicitBookChapterVerseReference(text)
                    || TranscriptCommandParser.IsNavigationalVerseCommandUtterance(text)
                    || (primary.Intent != ScriptureReferenceIntent.VerseCommand && HasExplicitVerseSignal(text!));
                var resolution = new DirectReferenceResolution(
                    primary,
                    descending,
                    suggestionOrder,
                    explicitVerse,
                    explicitVerse ? primary.Verse : 1);
                await ApplyTranscriptResolutionAsync(resolution, source, text, detectedAtOverride);
                return;
            }

            // Bare scripture-book names such as "Philippians" remember transcript focus for
            // the next chapter/verse utterance without opening the user on chapter 1.
            if (source == VerseFlowSource.TranscriptFinal)
            {
                // Only finals store a standalone book, so a passing partial word cannot change the
                // pending book.
                var standaloneBook = _scriptureDetection.TryDetectStandaloneBook(text);
                if (standaloneBook is not null)
                {
                    RememberPendingTranscriptBook(standaloneBook.Id);
                    _logger.LogInformation(
                        "[Scripture][Unified] Stored pending book from final transcript: {BookId}",
                        standaloneBook.Id);

                    // Single-chapter books ("Philippians", "Jude", "I John") are already
                    // complete scripture references. Finalizing them should open the book
                    // instead of forcing the speaker to say "chapter" too.
                    if (standaloneBook.ChapterCount == 1 &&
                        IsStandaloneBookChapterNavigationIntent(text, standaloneBook))
                    {
                        var implicitChapterResolution = TryResolveDirectReference(
                            standaloneBook.Name + " chapter 1");

                        if (implicitChapterResolution is not null)
                        {
                            var onePartResolution = implicitChapterResolution with
                            {
                                HasExplicitVerseIntent = false,
                                TargetVerse = 1,
                            };

                            await ApplyTranscriptResolutionAsync(
                                onePartResolution,
                                source,
                                text,
                                detectedAtOverride);
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "Scripture detection failed. Source={Source} TextLength={TextLength}",
                source,
                text?.Length ?? 0);
        }
    }

    /// <summary>
    /// Returns true whenever a version command is recognized, even when switching is blocked
    /// offline, so the caller stops processing that text as a scripture reference.
    /// </summary>
    private async Task<bool> TryApplyBibleVersionVoiceCommandAsync(string? text)
    {
        if (!AreTranscriptVoiceControlsEnabled())
        {
            return false;
        }

        if (!TranscriptCommandParser.TryFindBibleVersionCommand(
            text,
            AvailableVersions.ToArray(),
            out var version))
        {
            return false;
        }

        // Local versions can be selected at any time; cloud versions require
        // IsCloudActionsEnabled, and the banner is updated only in local-only auth mode.
        if (version is not null && !version.IsLocal && !IsCloudActionsEnabled)
        {
            StatusMessage = "Cloud Bible versions are unavailable while offline. Select a local version.";
            if (IsAuthStatusBannerVisible && _authGuardService?.IsLocalOnlyMode == true)
            {
                AuthStatusBannerText = OfflineLocalBibleBannerMessage;
            }

            return true;
        }

        await SelectVersionAsync(version.Id);
        // The success message appears only if the selection actually ended on the requested
        // version.
        if (string.Equals(SelectedVersionId, version.Id, StringComparison.OrdinalIgnoreCase))
        {
            StatusMessage = $"Bible version changed to {version.Abbreviation}";
        }

        _logger.LogInformation(
            "Transcript voice command changed Bible version. VersionId={VersionId} Abbreviation={Abbreviation}",
            version.Id,
            version.Abbreviation);

        return true;
    }

    /// <summary>
    /// Drops verse-command references that ShouldProcessTranscriptReference rejects; an empty list
    /// is returned unchanged.
    /// </summary>
    private IReadOnlyList<ParsedReference> FilterVoiceControlReferences(IReadOnlyList<ParsedReference> refs, string? transcriptText = null)
    {
        if (refs.Count == 0)
        {
            return refs;
        }

        return refs
            .Where(r => ShouldProcessTranscriptReference(r, AreTranscriptVoiceControlsEnabled(), transcriptText))
            .ToArray();
    }

    /// <summary>
    /// Passes null text, so with voice controls enabled every verse command is accepted.
    /// </summary>
    public static bool ShouldProcessTranscriptReference(ParsedReference reference, bool transcriptVoiceControlsEnabled)
    {
        return ShouldProcessTranscriptReference(reference, transcriptVoiceControlsEnabled, null);
    }

    /// <summary>
    /// Non-command references always pass. Verse commands are rejected when voice controls are off;
    /// when controls are on they pass if there is no text, or if the text is a navigational verse
    /// command.
    /// </summary>
    public static bool ShouldProcessTranscriptReference(ParsedReference reference, bool transcriptVoiceControlsEnabled, string? transcriptText)
    {
        if (reference.Intent != ScriptureReferenceIntent.VerseCommand)
        {
            return true;
        }

        if (!transcriptVoiceControlsEnabled)
        {
            return false;
        }

        return string.IsNullOrWhiteSpace(transcriptText) ||
            TranscriptCommandParser.IsNavigationalVerseCommandUtterance(transcriptText);
    }
}
