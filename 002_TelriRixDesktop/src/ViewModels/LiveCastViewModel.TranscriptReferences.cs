/*
 * Turns transcript text into scripture references and decides which ones to show, while keeping
 * repeated speech from firing the same passage twice. The three TryResolve methods each produce a
 * DirectReferenceResolution: one from references detected directly, one anchored on a recently
 * heard book, and one anchored on the active book and chapter. ApplyTranscriptResolutionAsync then
 * builds a key for each chosen reference and passes it through several time-window checks before
 * resolving and focusing the verse. Shared state includes the pending book with its timestamp, a
 * queue and set of recently added keys, and a record of keys detected in partial transcripts.
 * RememberPendingTranscriptBook must run before TryResolveFromPendingBook can anchor anything, and
 * a successful anchor clears the pending book.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using TelriRix.Application.Interfaces;
using TelriRix.Application.Scripture;
using TelriRix.Domain.Entities;
using TelriRix.Desktop.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Threading;
using Microsoft.Extensions.Logging;

namespace TelriRix.Desktop.ViewModels;

public partial class LiveCastViewModel
{
    /// <summary>
    /// Acts on a resolution. A partial transcript processes only the primary reference, and so does
    /// a final one unless processAllOrderedOnFinal is set. Each candidate must pass three checks:
    /// the partial-duplicate window, the final-after-partial window and the recently-added set. A
    /// key is recorded only after its verse resolves, so a failed lookup can be retried by a later
    /// utterance.
    /// </summary>
    private async Task ApplyTranscriptResolutionAsync(
        DirectReferenceResolution resolution,
        VerseFlowSource source,
        string transcriptText,
        DateTime? detectedAtOverride,
        bool processAllOrderedOnFinal = false)
    {
        // OrderByDescending is a stable sort, so references with equal confidence keep their order
        // from OrderedRefs. An empty pool returns before any suggestion state is changed.
        var pool = resolution.OrderedRefs.OrderByDescending(r => r.Confidence).ToArray();
        if (pool.Length == 0)
            return;

        var primary = resolution.Primary;
        // The resolver's own suggestion order is preferred, and one is built from the primary and
        // the pool only when that list is empty.
        var suggestionOrder = resolution.SuggestionRefs.Count > 0
            ? resolution.SuggestionRefs
            : BuildSuggestionReferenceOrder(primary, pool);
        SetChapterAlternateSuggestion(suggestionOrder, primary);

        // Partial transcripts never fan out to several passages, which limits how much a
        // still-changing transcript can move the view.
        var orderedForProcessing = source == VerseFlowSource.TranscriptFinal && processAllOrderedOnFinal
            ? pool.AsEnumerable()
            : new[] { primary }.AsEnumerable();

        var hasExplicitVerseIntentInText = resolution.HasExplicitVerseIntent;
        foreach (var parsed in orderedForProcessing)
        {
            // The verse-intent flag belongs to the whole resolution and is applied to every
            // reference here. Without explicit intent, navigation lands on verse 1 of the chapter.
            var hasExplicitVerseIntent = hasExplicitVerseIntentInText;
            var targetVerse = hasExplicitVerseIntent ? parsed.Verse : 1;
            // The selected version is part of the key, so the same passage can be shown again
            // after the translation changes.
            var key = BuildTranscriptReferenceProcessingKey(parsed, targetVerse, SelectedVersionId, hasExplicitVerseIntent);

            if (source == VerseFlowSource.TranscriptPartial && IsDuplicateRecentPartialReference(key))
                continue;

            if (source == VerseFlowSource.TranscriptFinal && WasRecentlyHandledFromPartial(key))
                continue;

            // Pruning first keeps expired entries from blocking a reference that is otherwise
            // allowed.
            PruneRecentRefs();
            if (_recentlyAddedRefSet.Contains(key))
                continue;

            var verse = await ResolveVerseWithFallbackAsync(parsed.Book.Id, parsed.Chapter, targetVerse);
            // A reference that cannot be resolved is skipped without being recorded, so it is not
            // suppressed later.
            if (verse == null)
                continue;

            // The queue and the set are updated together: the set answers the lookup, and the
            // queue's time order lets PruneRecentRefs remove old keys from the set.
            _recentlyAddedRefs.Enqueue((key, DateTime.UtcNow));
            _recentlyAddedRefSet.Add(key);

            // Only partial detections are recorded, so that a final transcript repeating the same
            // passage can be recognised and skipped. Callers can supply the original detection
            // time through detectedAtOverride.
            if (source == VerseFlowSource.TranscriptPartial)
                RecordPartialDetectedReference(key, detectedAtOverride ?? DateTime.UtcNow);

            await FocusBibleAndHandleDetectedVerseAsync(verse, hasExplicitVerseIntent, true, true);

            // Updates the detection context to this book and chapter only after the verse has been
            // handled, so that later bare references are read relative to it.
            if (!string.IsNullOrWhiteSpace(parsed.Book.Id))
                _scriptureDetection.SetContext(parsed.Book.Id, parsed.Chapter);
        }
    }

    /// <summary>
    /// Keys are normalised with trim and lower-case. For example, book " Gen ", chapter 1, target
    /// verse 3, version "ABC" and explicit intent give "gen:1:3:abc:explicit". A null version
    /// leaves an empty segment, as in "gen:1:1::chapter".
    /// </summary>
    internal static string BuildTranscriptReferenceProcessingKey(
        ParsedReference reference,
        int targetVerse,
        string? versionId,
        bool hasExplicitVerseIntent)
    {
        var normalizedVersionId = (versionId ?? string.Empty).Trim().ToLowerInvariant();
        var normalizedBookId = (reference.Book.Id ?? string.Empty).Trim().ToLowerInvariant();
        var intentScope = hasExplicitVerseIntent ? "explicit" : "chapter";
        return $"{normalizedBookId}:{reference.Chapter}:{targetVerse}:{normalizedVersionId}:{intentScope}";
    }

    /// <summary>
    /// Returns true only when there are at least two references, at least one is in a different
    /// book from the primary, and every reference in the primary's book has exactly the primary's
    /// chapter and verse. For example, [Gen 1:1, Exo 2:3] with primary Gen 1:1 gives true, while
    /// [Gen 1:1, Gen 1:2] gives false at the second entry.
    /// </summary>
    internal static bool ShouldProcessAllOrderedTranscriptReferences(DirectReferenceResolution resolution)
    {
        var ordered = resolution.OrderedRefs;
        if (ordered.Count <= 1)
            return false;

        var primary = resolution.Primary;
        var hasDifferentPassage = false;

        foreach (var reference in ordered)
        {
            if (!string.Equals(reference.Book.Id, primary.Book.Id, StringComparison.OrdinalIgnoreCase))
            {
                hasDifferentPassage = true;
                continue;
            }

            if (reference.Chapter != primary.Chapter || reference.Verse != primary.Verse)
                return false;
        }

        return hasDifferentPassage;
    }

    /// <summary>
    /// Has two paths. When the detector finds references, they are ranked by confidence, the
    /// primary is chosen and may be overridden by a verse command, and the verse intent is
    /// computed. When it finds nothing, a standalone verse command such as a spoken verse number
    /// can still resolve against the preferred context, if that path is allowed.
    /// </summary>
    private DirectReferenceResolution? TryResolveDirectReference(
        string text,
        bool includeStandaloneVerseOverride = true,
        bool collapseRangeToFirstVerse = false)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;

        var allDetected = _scriptureDetection.GetReferencesForInput(text.Trim(), collapseRangeToFirstVerse);
        if (allDetected.Count > 0)
        {
            var detectedPool = allDetected.OrderByDescending(r => r.Confidence).ToArray();
            // When every detection is only a verse query and the utterance is not a navigation
            // command, nothing is returned, so a passing mention of a verse does not move the
            // view.
            if (detectedPool.All(r => r.Intent == ScriptureReferenceIntent.VerseQuery) &&
                !TelriRix.Application.Scripture.TranscriptCommandParser.IsNavigationalVerseCommandUtterance(text))
            {
                return null;
            }

            var resolvedPrimary = ResolvePrimaryReferenceForInput(text, detectedPool);
            resolvedPrimary = ResolveExplicitVerseCommandPrimary(text, resolvedPrimary);
            var suggestionOrder = BuildSuggestionReferenceOrder(resolvedPrimary, detectedPool);
            // The legacy book-chapter-verse text check only matters for ChapterQuery primaries.
            // The standalone override is passed as false because this path came from direct
            // detection.
            var hasExplicitVerseIntent = DetermineExplicitVerseIntentForResolution(
                resolvedPrimary,
                hasLegacyExplicitReference: resolvedPrimary.Intent == ScriptureReferenceIntent.ChapterQuery &&
                                            HasExplicitBookChapterVerseReference(text),
                hasStandaloneVerseOverride: false);
            var targetVerse = hasExplicitVerseIntent ? resolvedPrimary.Verse : 1;

            return new DirectReferenceResolution(
                resolvedPrimary,
                detectedPool,
                suggestionOrder,
                hasExplicitVerseIntent,
                targetVerse);
        }

        // The standalone fallback runs only when detection found nothing. Anchored callers turn it
        // off so they do not fall back to context a second time.
        if (!includeStandaloneVerseOverride || !ShouldApplyStandaloneVerseCommandOverride(text))
            return null;

        var context = GetPreferredVerseCommandContext();
        if (context is null)
            return null;

        var book = TelriRix.Application.Scripture.BibleBookIndex.FindBookById(context.Value.BookId);
        if (book == null)
            return null;

        // The primary starts at verse 1 in the context chapter. If
        // ResolveExplicitVerseCommandPrimary finds no verse, this fallback is returned unchanged
        // and the target stays 1. Its confidence is carried into any clamped reference.
        var pseudoPrimary = new ParsedReference(
            book,
            context.Value.Chapter,
            1,
            0.86,
            $"{book.Name} {context.Value.Chapter}:1",
            ScriptureReferenceIntent.VerseQuery,
            detectionMatchType: "desktop-standalone-verse-context");

        var parsed = ResolveExplicitVerseCommandPrimary(text, pseudoPrimary);
        var refs = new[] { parsed };
        // The same single-element array serves as both the pool and the suggestion order, and
        // verse intent is forced to true.
        return new DirectReferenceResolution(
            parsed,
            refs,
            refs,
            HasExplicitVerseIntent: true,
            TargetVerse: parsed.Verse);
    }

    /// <summary>
    /// Rewrites an utterance such as a chapter and verse on their own into "BookName C:V" using the
    /// pending book, then resolves that text with ranges collapsed to their first verse. On success
    /// the pending book is cleared, so it anchors only once. On failure it stays until its time
    /// limit passes. The intent comes from the anchoring step, so a chapter-only anchor targets
    /// verse 1.
    /// </summary>
    private DirectReferenceResolution? TryResolveFromPendingBook(string text)
    {
        if (!TryGetValidPendingTranscriptBook(out var bookId))
            return null;

        var book = TelriRix.Application.Scripture.BibleBookIndex.FindBookById(bookId);
        if (book == null)
            return null;

        if (!TryBuildPendingBookAnchoredReference(text, book, out var anchoredReference, out var hasExplicitVerseIntent))
            return null;

        var resolution = TryResolveDirectReference(anchoredReference, includeStandaloneVerseOverride: false, collapseRangeToFirstVerse: true);
        if (resolution is null)
        {
            _logger.LogInformation(
                "[Scripture][Unified] Pending-book anchor did not resolve. Book={BookId} Anchored={Anchored}",
                book.Id,
                anchoredReference);
            return null;
        }

        _logger.LogInformation(
            "[Scripture][Unified] Pending-book anchor resolved. Book={BookId} Anchored={Anchored}",
            book.Id,
            anchoredReference);

        ClearPendingTranscriptBook();
        return resolution with
        {
            HasExplicitVerseIntent = hasExplicitVerseIntent,
            TargetVerse = hasExplicitVerseIntent ? resolution.Primary.Verse : 1
        };
    }

    /// <summary>
    /// Works like the pending-book path but anchors on the preferred context, and accepts only
    /// anchors that carry an explicit verse. A chapter-only utterance is therefore not captured
    /// here, and the pending book is not cleared.
    /// </summary>
    private DirectReferenceResolution? TryResolveFromActiveScriptureBookChapterVerse(string text)
    {
        var context = GetPreferredVerseCommandContext();
        if (context is null)
            return null;

        var book = TelriRix.Application.Scripture.BibleBookIndex.FindBookById(context.Value.BookId);
        if (book == null)
            return null;

        if (!TryBuildPendingBookAnchoredReference(text, book, out var anchoredReference, out var hasExplicitVerseIntent) ||
            !hasExplicitVerseIntent)
        {
            return null;
        }

        var resolution = TryResolveDirectReference(anchoredReference, includeStandaloneVerseOverride: false, collapseRangeToFirstVerse: true);
        if (resolution is null)
        {
            _logger.LogInformation(
                "[Scripture][Unified] Active-book chapter/verse anchor did not resolve. Book={BookId} Anchored={Anchored}",
                book.Id,
                anchoredReference);
            return null;
        }

        _logger.LogInformation(
            "[Scripture][Unified] Active-book chapter/verse anchor resolved. Book={BookId} Anchored={Anchored}",
            book.Id,
            anchoredReference);

        return resolution with
        {
            HasExplicitVerseIntent = true,
            TargetVerse = resolution.Primary.Verse
        };
    }

    /// <summary>
    /// Reads the result in one of two ways once the command gate passes and
    /// ExplicitVerseCommandRegex matches. If a numeric verse can be extracted and the chapter's
    /// verse count is known, the verse is clamped into range: a request for 40 in a 31-verse
    /// chapter gives 31, and 0 gives 1. Otherwise the matched text is detected again against the
    /// anchor book and chapter.
    /// </summary>
    private ParsedReference ResolveExplicitVerseCommandPrimary(string transcriptText, ParsedReference fallback)
    {
        if (string.IsNullOrWhiteSpace(transcriptText))
            return fallback;

        if (!ShouldApplyStandaloneVerseCommandOverride(transcriptText))
            return fallback;

        var match = ExplicitVerseCommandRegex.Match(transcriptText);
        if (!match.Success)
            return fallback;

        var context = GetPreferredVerseCommandContext();
        // The anchor is the preferred context when one exists, otherwise the fallback's own book
        // and chapter.
        var anchorBookId = context?.BookId ?? fallback.Book.Id;
        var anchorChapter = context?.Chapter ?? fallback.Chapter;
        var anchorBook = TelriRix.Application.Scripture.BibleBookIndex.FindBookById(anchorBookId);
        var bookName = anchorBook?.Name ?? fallback.Book.Name;

        var requestedVerse = TelriRix.Application.Scripture.TranscriptCommandParser.TryExtractRequestedVerseFromCommand(transcriptText);
        if (requestedVerse.HasValue && anchorBook is not null)
        {
            var maxVerse = TelriRix.Application.Scripture.BibleBookIndex.MaxVerses(anchorBook, anchorChapter);
            if (maxVerse.HasValue)
            {
                var resolvedVerse = Math.Clamp(requestedVerse.Value, 1, maxVerse.Value);
                return new ParsedReference(
                    anchorBook,
                    anchorChapter,
                    resolvedVerse,
                    fallback.Confidence,
                    $"{anchorBook.Name} {anchorChapter}:{resolvedVerse}",
                    ScriptureReferenceIntent.VerseQuery,
                    detectionMatchType: "desktop-standalone-verse-command");
            }
        }

        // For book "Name", chapter 8 and a match of "verse 12", this builds "Name 8, verse 12"
        // with context "Name 8:1". Only a detection in the same book and chapter is accepted.
        var anchored = $"{bookName} {anchorChapter}, {match.Value}";
        var detected = _scriptureDetection
            .DetectReferences(anchored, $"{bookName} {anchorChapter}:1")
            .FirstOrDefault(r =>
                string.Equals(r.Book.Id, anchorBookId, StringComparison.OrdinalIgnoreCase) &&
                r.Chapter == anchorChapter);

        return detected ?? fallback;
    }

    /// <summary>
    /// Allows a verse-only command only when voice controls are enabled, the text is a navigational
    /// verse command, and it names neither a book nor a chapter. Such an utterance has to borrow
    /// its book and chapter from context.
    /// </summary>
    private bool ShouldApplyStandaloneVerseCommandOverride(string text)
    {
        if (!AreTranscriptVoiceControlsEnabled())
            return false;

        if (string.IsNullOrWhiteSpace(text))
            return false;

        if (!TelriRix.Application.Scripture.TranscriptCommandParser.IsNavigationalVerseCommandUtterance(text))
            return false;

        // Rejects utterances such as "turn to chapter five verse two", because they carry their
        // own chapter.
        if (Regex.IsMatch(text, @"\bbook\s+of\b|\bchapter\s+\w+", RegexOptions.IgnoreCase))
            return false;

        return !HasExplicitBookChapterVerseReference(text);
    }

    private bool AreTranscriptVoiceControlsEnabled()
    {
        return Settings.EnableTranscriptVoiceControls;
    }

    /// <summary>
    /// Chooses context in priority order: a pending book that already has a chapter, then the
    /// current book and chapter, then a staged verse. Checking the pending book can expire and
    /// clear it as a side effect.
    /// </summary>
    private (string BookId, int Chapter)? GetPreferredVerseCommandContext()
    {
        if (TryGetValidPendingTranscriptBookContext(out var pendingBook, out var pendingChapter) && pendingChapter.HasValue)
            return (pendingBook, pendingChapter.Value);

        if (!string.IsNullOrWhiteSpace(CurrentBookId) && CurrentChapter > 0)
            return (CurrentBookId, CurrentChapter);

        var staged = GetOnStageVerseContext();
        if (staged is not null)
            return (staged.Value.BookId, staged.Value.Chapter);

        return null;
    }

    /// <summary>
    /// Applies only when the staged item is a verse, and reparses its reference text to recover the
    /// book, chapter and verse.
    /// </summary>
    private (string BookId, int Chapter, int Verse)? GetOnStageVerseContext()
    {
        if (!string.Equals(StagedType, "verse", StringComparison.OrdinalIgnoreCase))
            return null;

        if (string.IsNullOrWhiteSpace(StagedReference))
            return null;

        var parsed = _scriptureDetection.ParseDirectInput(StagedReference);
        if (parsed == null)
            return null;

        return (parsed.Book.Id, parsed.Chapter, parsed.Verse);
    }

    /// <summary>
    /// Returns "BookName C:1" for the preferred context. If the book id is not in the index, it
    /// falls back to the raw staged reference, but only when a verse is staged.
    /// </summary>
    private string? GetTranscriptDetectionContextReference()
    {
        var context = GetPreferredVerseCommandContext();
        if (context is null)
            return null;

        var bookName = TelriRix.Application.Scripture.BibleBookIndex.FindBookById(context.Value.BookId)?.Name;
        if (string.IsNullOrWhiteSpace(bookName))
            return string.Equals(StagedType, "verse", StringComparison.OrdinalIgnoreCase) ? StagedReference : null;

        return $"{bookName} {context.Value.Chapter}:1";
    }

    /// <summary>
    /// Replaces any earlier pending book and starts its time limit. Single-chapter books get
    /// chapter 1 at once, so they can serve as verse-command context right away. Other books get
    /// null and are skipped by GetPreferredVerseCommandContext until a chapter is spoken.
    /// </summary>
    private void RememberPendingTranscriptBook(string? bookId)
    {
        if (string.IsNullOrWhiteSpace(bookId))
            return;

        int? pendingChapter = TelriRix.Application.Scripture.BibleBookIndex.FindBookById(bookId)?.ChapterCount == 1 ? 1 : null;
        _pendingTranscriptBook = (bookId, pendingChapter, DateTime.UtcNow);
        _logger.LogInformation(
            "[Scripture][Unified] Pending book set: {BookId} Chapter={Chapter}",
            bookId,
            pendingChapter);
    }

    /// <summary>
    /// Does nothing and logs nothing when no book is pending.
    /// </summary>
    private void ClearPendingTranscriptBook()
    {
        if (_pendingTranscriptBook is null)
            return;

        _logger.LogInformation(
            "[Scripture][Unified] Pending book consumed: {BookId} Chapter={Chapter}",
            _pendingTranscriptBook.Value.BookId,
            _pendingTranscriptBook.Value.Chapter);
        _pendingTranscriptBook = null;
    }

    /// <summary>
    /// Applies only to single-chapter books. It matches a navigation verb, optionally preceded by
    /// "let's" or "let us" and "please", followed within 40 characters of words, spaces and
    /// punctuation by an optional "the" or "book of" and the book's name or an alias. An example is
    /// "let's turn to the book of &lt;name&gt;".
    /// </summary>
    internal static bool IsStandaloneBookChapterNavigationIntent(
        string text,
        TelriRix.Application.Scripture.BibleBookInfo book)
    {
        if (string.IsNullOrWhiteSpace(text))
            return false;

        if (book.ChapterCount != 1)
            return false;

        var namePattern = BuildBookNamePattern(book);
        var pattern =
            @"\b(?:let(?:'s|\s+us)\s+)?(?:please\s+)?(?:go|turn|open|read|look|jump|move|take|return)\b[\w\s'.,-]{0,40}\b(?:the\s+)?(?:book\s+of\s+)?(?:" + namePattern + @")\b";
        return Regex.IsMatch(text, pattern, RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Names are escaped so punctuation in them matches literally. They are ordered longest first
    /// so the alternation tries a full name before a shorter alias that could be its prefix.
    /// </summary>
    private static string BuildBookNamePattern(TelriRix.Application.Scripture.BibleBookInfo book)
    {
        var candidates = new[] { book.Name }
            .Concat(book.Aliases)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(name => name.Length)
            .Select(Regex.Escape);

        return string.Join("|", candidates);
    }

    private bool TryGetValidPendingTranscriptBook(out string bookId)
    {
        return TryGetValidPendingTranscriptBookContext(out bookId, out _);
    }

    /// <summary>
    /// Mutates state: a pending book older than PendingBookTtlSeconds is logged and cleared here. A
    /// blank stored book id also gives false, even while it is still within the time limit.
    /// </summary>
    private bool TryGetValidPendingTranscriptBookContext(out string bookId, out int? chapter)
    {
        if (_pendingTranscriptBook is not { } pending)
        {
            bookId = string.Empty;
            chapter = null;
            return false;
        }

        if ((DateTime.UtcNow - pending.ObservedAtUtc).TotalSeconds > PendingBookTtlSeconds)
        {
            _logger.LogInformation(
                "[Scripture][Unified] Pending book expired: {BookId} Chapter={Chapter} AgeSeconds={AgeSeconds}",
                pending.BookId,
                pending.Chapter,
                (DateTime.UtcNow - pending.ObservedAtUtc).TotalSeconds);
            _pendingTranscriptBook = null;
            bookId = string.Empty;
            chapter = null;
            return false;
        }

        bookId = pending.BookId;
        chapter = pending.Chapter;
        return !string.IsNullOrWhiteSpace(bookId);
    }

    /// <summary>
    /// Tries the patterns in a fixed order, and the first valid one wins: a verse command for a
    /// single-chapter book, chapter-and-verse, bare chapter-and-verse, colon form, then chapter
    /// only. Each candidate is checked against the book's index, and an invalid one falls through
    /// to the next pattern. The out values are reset first so they are defined on failure.
    /// </summary>
    internal static bool TryBuildPendingBookAnchoredReference(
        string text,
        TelriRix.Application.Scripture.BibleBookInfo pendingBook,
        out string anchoredReference,
        out bool hasExplicitVerseIntent)
    {
        anchoredReference = string.Empty;
        hasExplicitVerseIntent = false;

        if (string.IsNullOrWhiteSpace(text))
            return false;

        var spoken = text.Trim();
        if (spoken.Length == 0)
            return false;

        // Single-chapter books accept a verse on its own. For example, a command for verse 4
        // becomes "Name 1:4" if that verse exists.
        if (pendingBook.ChapterCount == 1 &&
            TelriRix.Application.Scripture.TranscriptCommandParser.IsNavigationalVerseCommandUtterance(spoken))
        {
            var requestedVerse = TelriRix.Application.Scripture.TranscriptCommandParser.TryExtractRequestedVerseFromCommand(spoken);
            if (requestedVerse.HasValue && TelriRix.Application.Scripture.BibleBookIndex.IsValidReference(pendingBook, 1, requestedVerse.Value))
            {
                anchoredReference = $"{pendingBook.Name} 1:{requestedVerse.Value}";
                hasExplicitVerseIntent = true;
                return true;
            }
        }

        var chapterVerse = PendingBookChapterVerseRegex.Match(spoken);
        if (chapterVerse.Success)
        {
            var chapterNumber = ParsePendingReferenceNumber(chapterVerse.Groups[1].Value);
            var verseNumber = ParsePendingReferenceNumber(chapterVerse.Groups[2].Value);
            if (chapterNumber.HasValue && verseNumber.HasValue &&
                TelriRix.Application.Scripture.BibleBookIndex.IsValidReference(pendingBook, chapterNumber.Value, verseNumber.Value))
            {
                anchoredReference = $"{pendingBook.Name} {chapterNumber.Value}:{verseNumber.Value}";
                hasExplicitVerseIntent = true;
                return true;
            }
        }

        var bareChapterVerse = PendingBookBareChapterVerseRegex.Match(spoken);
        if (bareChapterVerse.Success)
        {
            var chapterNumber = ParsePendingBareChapterNumber(bareChapterVerse.Groups[1].Value);
            var verseNumber = ParsePendingReferenceNumber(bareChapterVerse.Groups[2].Value);
            if (chapterNumber.HasValue && verseNumber.HasValue &&
                TelriRix.Application.Scripture.BibleBookIndex.IsValidReference(pendingBook, chapterNumber.Value, verseNumber.Value))
            {
                anchoredReference = $"{pendingBook.Name} {chapterNumber.Value}:{verseNumber.Value}";
                hasExplicitVerseIntent = true;
                return true;
            }
        }

        // The colon form uses int.TryParse only, so spoken number words are not accepted here.
        // Text like "3:16" becomes "Name 3:16" when it is valid.
        var colonVerse = PendingBookColonVerseRegex.Match(spoken);
        if (colonVerse.Success &&
            int.TryParse(colonVerse.Groups[1].Value, out var colonChapter) &&
            int.TryParse(colonVerse.Groups[2].Value, out var colonVerseNumber) &&
            TelriRix.Application.Scripture.BibleBookIndex.IsValidReference(pendingBook, colonChapter, colonVerseNumber))
        {
            anchoredReference = $"{pendingBook.Name} {colonChapter}:{colonVerseNumber}";
            hasExplicitVerseIntent = true;
            return true;
        }

        var chapterOnly = PendingBookChapterOnlyRegex.Match(spoken);
        if (chapterOnly.Success)
        {
            var chapterNumber = ParsePendingReferenceNumber(chapterOnly.Groups[1].Value);
            // A chapter-only match checks only the range 1 to ChapterCount. No verse is involved,
            // so the intent stays false and the caller targets verse 1.
            if (chapterNumber.HasValue && chapterNumber.Value >= 1 && chapterNumber.Value <= pendingBook.ChapterCount)
            {
                anchoredReference = $"{pendingBook.Name} chapter {chapterNumber.Value}";
                hasExplicitVerseIntent = false;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Parses the whole token first. If that yields null and there are several words, only the last
    /// word is parsed. For example, "the 5" falls through to "5", which gives 5.
    /// </summary>
    private static int? ParsePendingBareChapterNumber(string token)
    {
        var direct = ParsePendingReferenceNumber(token);
        if (direct.HasValue)
            return direct;

        var parts = token.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length <= 1)
            return null;

        return ParsePendingReferenceNumber(parts[^1]);
    }

    /// <summary>
    /// Looks for the word "verse" or "verses", a "v" followed by a number, or a number pair such as
    /// "3:16" or "3/16".
    /// </summary>
    private static bool HasExplicitVerseSignal(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return false;

        return Regex.IsMatch(
            text,
            @"\bverses?\b|\bv\s*\d{1,3}\b|\d{1,3}\s*[:/]\s*\d{1,3}\b",
            RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Digits must be 1 or more. Anything else, "0" included, is passed to the spoken-number
    /// parser, whose result is returned unchanged.
    /// </summary>
    private static int? ParsePendingReferenceNumber(string token)
    {
        if (string.IsNullOrWhiteSpace(token))
            return null;

        var trimmed = token.Trim();
        if (int.TryParse(trimmed, out var direct) && direct >= 1)
            return direct;

        return TelriRix.Application.Scripture.TranscriptCommandParser.ParseSmallSpokenNumber(trimmed);
    }

    /// <summary>
    /// Compares only against the most recent partial, not the history, using
    /// PartialDuplicateWindowSeconds.
    /// </summary>
    private bool IsDuplicateRecentPartialReference(string key)
    {
        if (string.IsNullOrWhiteSpace(_lastPartialDetectedRefKey))
            return false;

        if (!string.Equals(_lastPartialDetectedRefKey, key, StringComparison.OrdinalIgnoreCase))
            return false;

        return ShouldSuppressDuplicatePartial(
            _lastPartialDetectedRefKey,
            _lastPartialDetectedRefAtUtc,
            key,
            DateTime.UtcNow,
            PartialDuplicateWindowSeconds);
    }

    /// <summary>
    /// Prunes first, then suppresses the final if any partial still in the window has the same key.
    /// It then also checks the most recent partial directly against the same window.
    /// </summary>
    private bool WasRecentlyHandledFromPartial(string key)
    {
        var nowUtc = DateTime.UtcNow;
        PruneRecentPartialDetectedRefs(nowUtc);

        if (ShouldSuppressFinalAfterRecentPartials(
            _recentPartialDetectedRefTimes.Select(kvp => (kvp.Key, kvp.Value)),
            key,
            nowUtc,
            PartialToFinalDedupWindowSeconds))
        {
            return true;
        }

        if (string.IsNullOrWhiteSpace(_lastPartialDetectedRefKey))
            return false;

        return ShouldSuppressFinalAfterPartial(
            _lastPartialDetectedRefKey,
            _lastPartialDetectedRefAtUtc,
            key,
            nowUtc,
            PartialToFinalDedupWindowSeconds);
    }

    /// <summary>
    /// Updates both the last-partial fields and the time-ordered queue and dictionary. The
    /// dictionary keeps the latest time for each key. Pruning uses the current time, not
    /// detectedAtUtc.
    /// </summary>
    private void RecordPartialDetectedReference(string key, DateTime detectedAtUtc)
    {
        if (string.IsNullOrWhiteSpace(key))
            return;

        _lastPartialDetectedRefKey = key;
        _lastPartialDetectedRefAtUtc = detectedAtUtc;
        _recentPartialDetectedRefs.Enqueue((key, detectedAtUtc));
        _recentPartialDetectedRefTimes[key] = detectedAtUtc;
        PruneRecentPartialDetectedRefs(DateTime.UtcNow);
    }

    /// <summary>
    /// A ChapterQuery primary relies on the legacy text check, and any other primary uses its own
    /// flag. The standalone override can turn on intent in either case. For example, ChapterQuery
    /// with legacy false and override true gives true.
    /// </summary>
    public static bool DetermineExplicitVerseIntentForResolution(
        ParsedReference primary,
        bool hasLegacyExplicitReference,
        bool hasStandaloneVerseOverride)
    {
        var verseCapableExplicit = primary.Intent == ScriptureReferenceIntent.ChapterQuery
            ? hasLegacyExplicitReference
            : primary.HasExplicitVerseIntent;

        return verseCapableExplicit || hasStandaloneVerseOverride;
    }

    /// <summary>
    /// Applies the same window rule as ShouldSuppressFinalAfterPartial, and is named for the
    /// partial-to-partial case.
    /// </summary>
    public static bool ShouldSuppressDuplicatePartial(
        string? lastPartialKey,
        DateTime lastPartialAtUtc,
        string key,
        DateTime detectedAtUtc,
        int windowSeconds)
    {
        return ShouldSuppressReferenceWithinWindow(
            lastPartialKey,
            lastPartialAtUtc,
            key,
            detectedAtUtc,
            windowSeconds);
    }

    public static bool ShouldSuppressFinalAfterPartial(
        string? lastPartialKey,
        DateTime lastPartialAtUtc,
        string key,
        DateTime finalAtUtc,
        int windowSeconds)
    {
        return ShouldSuppressReferenceWithinWindow(
            lastPartialKey,
            lastPartialAtUtc,
            key,
            finalAtUtc,
            windowSeconds);
    }

    /// <summary>
    /// Returns true as soon as any recent partial matches within the window. An empty key or a
    /// window of zero or less always gives false.
    /// </summary>
    public static bool ShouldSuppressFinalAfterRecentPartials(
        IEnumerable<(string Key, DateTime DetectedAtUtc)> recentPartialRefs,
        string key,
        DateTime finalAtUtc,
        int windowSeconds)
    {
        if (string.IsNullOrWhiteSpace(key) || windowSeconds <= 0)
            return false;

        foreach (var (recentKey, recentAtUtc) in recentPartialRefs)
        {
            if (ShouldSuppressFinalAfterPartial(recentKey, recentAtUtc, key, finalAtUtc, windowSeconds))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Suppresses only when the keys are equal ignoring case, the window is positive, and the
    /// observed time is from 0 to windowSeconds after the last one. With a window of 3 and a
    /// partial at 10.0s, a final at 12.5s is suppressed and one at 13.5s is not. A time earlier
    /// than the partial gives a negative delta and is not suppressed.
    /// </summary>
    private static bool ShouldSuppressReferenceWithinWindow(
        string? lastPartialKey,
        DateTime lastPartialAtUtc,
        string key,
        DateTime observedAtUtc,
        int windowSeconds)
    {
        if (string.IsNullOrWhiteSpace(lastPartialKey))
            return false;

        if (!string.Equals(lastPartialKey, key, StringComparison.OrdinalIgnoreCase))
            return false;

        if (windowSeconds <= 0)
            return false;

        var delta = observedAtUtc - lastPartialAtUtc;
        return delta.TotalSeconds >= 0 && delta.TotalSeconds <= windowSeconds;
    }

    /// <summary>
    /// Removes stale entries from the front of the queue. A dictionary entry is removed only if it
    /// still holds that stale time, because a newer detection of the same key has overwritten it
    /// and must survive. For example, with a 5-second window, key K at 1s and again at 4s, and now
    /// at 7s, the 1s entry is dequeued but K stays mapped to 4s.
    /// </summary>
    private void PruneRecentPartialDetectedRefs(DateTime nowUtc)
    {
        var cutoff = nowUtc.AddSeconds(-PartialToFinalDedupWindowSeconds);
        while (_recentPartialDetectedRefs.Count > 0 && _recentPartialDetectedRefs.Peek().DetectedAtUtc < cutoff)
        {
            var stale = _recentPartialDetectedRefs.Dequeue();
            if (_recentPartialDetectedRefTimes.TryGetValue(stale.Key, out var current) && current == stale.DetectedAtUtc)
                _recentPartialDetectedRefTimes.Remove(stale.Key);
        }
    }

    /// <summary>
    /// ApplyTranscriptResolutionAsync enqueues a key only when it is absent from the set, so a key
    /// appears at most once in the queue. Removing it from the set when it is dequeued therefore
    /// keeps the two in step.
    /// </summary>
    private void PruneRecentRefs()
    {
        var cutoff = DateTime.UtcNow.AddSeconds(-RecentRefWindowSeconds);
        while (_recentlyAddedRefs.Count > 0 && _recentlyAddedRefs.Peek().AddedUtc < cutoff)
        {
            var stale = _recentlyAddedRefs.Dequeue();
            _recentlyAddedRefSet.Remove(stale.Key);
        }
    }
}
