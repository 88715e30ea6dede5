/*
 * Drives the live-cast screen's navigation: moving through staged verses, chapter verses and lyric
 * sections, feeding detected scripture into the pending list, and building alternate-reference and
 * sister-book suggestions. Detected or searched verses go through ResolveVerseWithFallbackAsync,
 * then FocusBibleAndHandleDetectedVerseAsync loads the chapter, and may queue the verse as pending
 * or send it to the stage when AutoSendToStage is on. Most collection changes are posted to the
 * Avalonia UI thread, while guard sets such as _pendingVerseKeys are updated right away by the
 * caller. Pending and staged lists are kept short by TrimList, which never removes pinned items,
 * and verses are matched by book, chapter, verse and version.
 */
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using System.Linq;
using TelriRix.Application.Interfaces;
using TelriRix.Application.Scripture;
using TelriRix.Domain.Entities;
using TelriRix.Desktop.Services;

namespace TelriRix.Desktop.ViewModels;

public partial class LiveCastViewModel
{
    /// <summary>
    /// Picks the lowest-Order section that has lines and a label containing labelMatch, ignoring
    /// case. Empty or unlabelled sections are never chosen. If none matches, nothing changes.
    /// </summary>
    private void JumpLyricsToSectionLabel(string labelMatch)
    {
        var match = LyricsSections
            .OrderBy(s => s.Order)
            .FirstOrDefault(s => s.Lines.Count > 0
                                 && !string.IsNullOrWhiteSpace(s.Label)
                                 && s.Label.Contains(labelMatch, StringComparison.OrdinalIgnoreCase));
        if (match is null)
        {
            return;
        }

        match.IsCollapsed = false;
        ActiveLyricsSectionOrder = match.Order;
        ActiveLyricsLineIndex = 0;
        RefreshLyricsSelectionState();
    }

    /// <summary>
    /// Wraps around at either end, so with 3 staged verses a step of +1 from index 2 gives 3, which
    /// wraps to 0, and -1 from 0 wraps to 2. Out-of-range moves are reset once to the opposite end,
    /// not taken modulo the count.
    /// </summary>
    [RelayCommand]
    private void NavigateStageVerse(int direction)
    {
        if (StagedVerses.Count == 0)
        {
            return;
        }

        _currentStageIndex += direction;
        if (_currentStageIndex < 0)
        {
            _currentStageIndex = StagedVerses.Count - 1;
        }

        if (_currentStageIndex >= StagedVerses.Count)
        {
            _currentStageIndex = 0;
        }

        SendToStage(StagedVerses[_currentStageIndex]);
    }

    [RelayCommand]
    private void JumpToVerse(int verseNumber)
    {
        SelectChapterVerse(verseNumber);
    }

    /// <summary>
    /// Steps exactly one verse in the sign's direction, whatever the size of direction. Unlike
    /// NavigateStageVerse, it stops at the first and last verse instead of wrapping.
    /// </summary>
    [RelayCommand]
    private void MoveSelectedChapterVerse(int direction)
    {
        if (direction == 0 || ChapterVerses.Count == 0)
        {
            return;
        }

        var orderedVerses = ChapterVerses
            .Select(v => v.Verse)
            .Distinct()
            .OrderBy(v => v)
            .ToList();
        if (orderedVerses.Count == 0)
        {
            return;
        }

        // With no selection, or a selection missing from the list, index 0 is used, so +1 then
        // selects the chapter's second verse.
        var currentVerse = SelectedVerse?.Verse ?? orderedVerses[0];
        var currentIndex = orderedVerses.IndexOf(currentVerse);
        if (currentIndex < 0)
        {
            currentIndex = 0;
        }

        var nextIndex = currentIndex + (direction > 0 ? 1 : -1);
        if (nextIndex < 0 || nextIndex >= orderedVerses.Count)
        {
            return;
        }

        SelectChapterVerse(orderedVerses[nextIndex]);
    }

    /// <summary>
    /// Clamps the request into the loaded chapter's verse range, so with verses 1 to 21 loaded, a
    /// request for 30 selects verse 21. Returns false for a request of zero or less, or when no
    /// chapter is loaded.
    /// </summary>
    private bool SelectChapterVerse(int requestedVerse)
    {
        if (requestedVerse <= 0 || ChapterVerses.Count == 0)
        {
            return false;
        }

        var orderedVerses = ChapterVerses
            .Select(v => v.Verse)
            .Distinct()
            .OrderBy(v => v)
            .ToList();
        if (orderedVerses.Count == 0)
        {
            return false;
        }

        var minVerse = orderedVerses[0];
        var maxVerse = orderedVerses[^1];
        var targetVerse = Math.Clamp(requestedVerse, minVerse, maxVerse);
        var target = ChapterVerses.FirstOrDefault(v => v.Verse == targetVerse);
        if (target is null)
        {
            return false;
        }

        // Selecting a verse always switches to the Bible tab and only sends to the stage when
        // auto-send is on.
        SelectedVerse = target;
        IsBibleTabActive = true;
        IsQuotesTabActive = false;
        IsLyricsTabActive = false;
        if (AutoSendToStage)
        {
            SendToStage(target.Model);
        }

        return true;
    }

    [RelayCommand]
    private void ToggleStagedSort()
    {
        // The list is reordered right away; the preference save is started without being awaited.
        StagedSortNewestFirst = !StagedSortNewestFirst;
        RebuildApprovedOrder();
        _ = SaveStagedSortPreferenceAsync(StagedSortNewestFirst);
    }

    [RelayCommand]
    private void ToggleAutoSendToStage()
    {
        AutoSendToStage = !AutoSendToStage;
        _ = SaveAutoSendPreferenceAsync(AutoSendToStage);
    }

    /// <summary>
    /// Clears open search results first. A reference with no verse number still opens its chapter
    /// at verse 1, but it counts as having no explicit verse, which later stops auto-staging.
    /// </summary>
    [RelayCommand]
    private async Task NavigateToReferenceAsync(BibleVerse verse)
    {
        if (verse.BookId is null || verse.Chapter <= 0)
        {
            return;
        }

        SearchResults.Clear();
        UpdateSearchFlyoutState();
        var hasExplicitVerseIntent = verse.Verse > 0;
        var requestedVerse = hasExplicitVerseIntent ? verse.Verse : 1;
        // If neither the selected version nor the unversioned lookup finds the verse, the original
        // search result is used as it is.
        var resolvedVerse = await ResolveVerseWithFallbackAsync(verse.BookId, verse.Chapter, requestedVerse) ?? verse;
        if (resolvedVerse is null)
        {
            return;
        }

        await FocusBibleAndHandleDetectedVerseAsync(resolvedVerse, hasExplicitVerseIntent: hasExplicitVerseIntent, queueInPending: false);
    }

    [RelayCommand]
    private void AddSearchResultToQueue(BibleVerse verse)
    {
        if (StagedVerses.Any(v => IsSameVerseIdentity(v, verse)))
        {
            return;
        }

        var queuedVerse = CloneVerseForStaging(verse, DateTime.UtcNow);
        // The position in StagedVerses follows the current sort direction. _approvedOrder always
        // puts the newest item first and is then rebuilt. Duplicates, matched by book, chapter,
        // verse and version, are never queued a second time.
        // Staged verses are capped at 10, and pinned verses are not counted as removable.
        TrimList(StagedVerses, MaxApprovedVerses - 1);
        // TrimList leaves room for one item, so after this insert the list is back at the cap
        // unless pinned items have kept it above it.
        StagedVerses.Insert(StagedSortNewestFirst ? 0 : StagedVerses.Count, queuedVerse);
        _approvedOrder.Insert(0, queuedVerse);
        RebuildApprovedOrder();
        MarkActivity();
    }

    /// <summary>
    /// Replaces a pending verse with its neighbour in place, keeping its position and its pinned
    /// state. The new verse number is clamped to 1..999, and the fetch uses the selected version.
    /// </summary>
    [RelayCommand]
    private async Task NavigatePendingVerseAsync((BibleVerse Verse, int Direction) args)
    {
        var (verse, direction) = args;
        var nextVerseNumber = Math.Clamp(verse.Verse + direction, 1, 999);

        var newVerse = await _bibleService.GetVerseAsync(verse.BookId, verse.Chapter, nextVerseNumber, SelectedVersionId);
        if (newVerse == null)
        {
            return;
        }

        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            // The item is looked up again on the UI thread, because the list may have changed
            // during the await. If it is gone, nothing is replaced.
            var item = PendingItems
                .OfType<PendingVerseItem>()
                .FirstOrDefault(p => IsSameVerseIdentity(p.Verse, verse));
            if (item is null)
            {
                return;
            }

            var index = PendingItems.IndexOf(item);
            var wasPinned = IsPendingPinned(item);

            // Both key sets must follow the swap: the old verse key and pin key are dropped, then
            // re-added for the replacement, or later duplicate checks and pin checks would use
            // stale keys.
            _pendingVerseKeys.Remove(MakePendingVerseKey(verse));
            if (wasPinned)
            {
                _pinnedPendingItemKeys.Remove(GetPendingKey(item));
            }

            var replacement = new PendingVerseItem(DateTime.UtcNow, newVerse);
            PendingItems[index] = replacement;
            _pendingVerseKeys.Add(MakePendingVerseKey(newVerse));
            if (wasPinned)
            {
                _pinnedPendingItemKeys.Add(GetPendingKey(replacement));
            }
        });
    }

    /// <summary>
    /// Fetches the verse before or after the active pending verse (clamped to 1..999) and queues it
    /// as a manual interaction that may auto-stage.
    /// </summary>
    [RelayCommand]
    private async Task AddAdjacentPendingVerseAsync(int direction)
    {
        if (ActivePendingVerse is null)
        {
            return;
        }

        var source = ActivePendingVerse;
        var nextVerseNumber = Math.Clamp(source.Verse + direction, 1, 999);
        var candidate = await _bibleService.GetVerseAsync(source.BookId, source.Chapter, nextVerseNumber, SelectedVersionId);
        if (candidate is null)
        {
            return;
        }

        AddDetectedScriptureToPending(candidate, VerseFlowSource.ManualInteraction, allowAutoStage: true);
    }

    /// <summary>
    /// Three guards must all pass: no reserved or pending key, not identical to the newest pending
    /// verse, and not already staged. The insertion and any auto-stage are then posted to the UI
    /// thread.
    /// </summary>
    private void AddDetectedScriptureToPending(BibleVerse verse, VerseFlowSource source, bool allowAutoStage = true)
    {
        var key = MakePendingVerseKey(verse);
        // Don't add if already in pending or approved
        if (_pendingVerseKeys.Contains(key))
        {
            return;
        }

        if (IsDuplicateOfTopPendingVerse(verse))
        {
            return;
        }

        if (IsAlreadyApproved(verse))
        {
            return;
        }

        // Reserve key BEFORE the dispatch so concurrent calls don't both pass the guard
        _pendingVerseKeys.Add(key);

        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            // The snapshot taken before trimming shows which verse items TrimList removed, so
            // their keys can be released and those verses can be detected again later.
            var beforeTrim = PendingItems.OfType<PendingVerseItem>().ToList();
            TrimList(PendingItems, MaxPendingItems - 1);
            foreach (var trimmed in beforeTrim.Where(p => !PendingItems.Contains(p)))
            {
                _pendingVerseKeys.Remove(MakePendingVerseKey(trimmed.Verse));
            }
            // New detections go to the top and become the active pending verse, with a fresh
            // timestamp.
            PendingItems.Insert(0, new PendingVerseItem(DateTime.UtcNow, verse));
            ActivePendingVerse = verse;
            ActivePendingVerseReference = verse.Reference;
            _activePendingVerseTimestamp = DateTime.UtcNow;
        });

        if (allowAutoStage && ShouldAutoStageVerse(verse, source))
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                SendToStage(verse);
                _stageDetectionConfidence = verse.Confidence;
            });

            // The decision time is recorded at once on the calling thread, while the stage send
            // itself runs later on the UI thread.
            _lastAutoStageDecisionAt = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// Loads the verse's chapter and selects it on the Bible tab, then may queue it as pending and
    /// may stage it. Without explicit verse intent, verse 1 is selected. Chapter suggestions are
    /// cleared unless preserveChapterSuggestions is set.
    /// </summary>
    private async Task FocusBibleAndHandleDetectedVerseAsync(BibleVerse verse, bool hasExplicitVerseIntent, bool queueInPending, bool preserveChapterSuggestions = false)
    {
        if (string.IsNullOrWhiteSpace(verse.BookId) || verse.Chapter <= 0)
        {
            return;
        }

        var selectedVerse = hasExplicitVerseIntent && verse.Verse > 0 ? verse.Verse : 1;
        await LoadChapterCoreAsync(verse.BookId, verse.Chapter, selectedVerse, clearSuggestions: !preserveChapterSuggestions);

        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            IsBibleTabActive = true;
            IsQuotesTabActive = false;
            IsLyricsTabActive = false;

            // Falls back from verse number, to matching reference text, to verse 1. If none of
            // these is loaded, the selection becomes null.
            var target = ChapterVerses.FirstOrDefault(v => v.Verse == selectedVerse)
                         ?? ChapterVerses.FirstOrDefault(v => v.Reference == verse.Reference)
                         ?? ChapterVerses.FirstOrDefault(v => v.Verse == 1);
            SelectedVerse = target;
        });

        if (queueInPending)
        {
            // Auto-staging is turned off here so that the staging decision is made only once, just
            // below, based on verse intent.
            AddDetectedScriptureToPending(verse, VerseFlowSource.ManualSearchDetected, allowAutoStage: false);
        }

        if (!ShouldAutoStageDetectedVerse(hasExplicitVerseIntent))
        {
            return;
        }

        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            SendToStage(verse);
            _stageDetectionConfidence = verse.Confidence;
            _lastAutoStageDecisionAt = DateTime.UtcNow;
        });
    }

    private bool ShouldAutoStageDetectedVerse(bool hasExplicitVerseIntent)
    {
        if (!AutoSendToStage)
        {
            return false;
        }

        // For explicit search navigation, only auto-stage when user intended a specific verse.
        // Book/chapter-only requests (for example "john 3") should stay in Bible focus/pending but not force staging.
        if (!hasExplicitVerseIntent)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Tries the selected version first, then retries with no version id. A missing book, or a
    /// chapter or verse of zero or less, returns null with no lookup.
    /// </summary>
    private async Task<BibleVerse?> ResolveVerseWithFallbackAsync(string? bookId, int chapter, int verse)
    {
        if (string.IsNullOrWhiteSpace(bookId) || chapter <= 0 || verse <= 0)
        {
            return null;
        }

        var preferred = await _bibleService.GetVerseAsync(bookId, chapter, verse, SelectedVersionId);
        if (preferred is not null)
        {
            return preferred;
        }

        return await _bibleService.GetVerseAsync(bookId, chapter, verse, null);
    }

    /// <summary>
    /// The pattern fails when _chapterAlternateTarget is null, so there is nothing to navigate to.
    /// A verse of zero is sent as verse 1, and the suggestion list is kept so the user can switch
    /// back.
    /// </summary>
    [RelayCommand]
    private async Task SelectAlternateReferenceAsync()
    {
        if (_chapterAlternateTarget is not var (bookId, chapter, verse))
        {
            return;
        }

        var resolvedVerse = await ResolveVerseWithFallbackAsync(bookId, chapter, verse > 0 ? verse : 1);
        if (resolvedVerse is null)
        {
            return;
        }

        await FocusBibleAndHandleDetectedVerseAsync(resolvedVerse, hasExplicitVerseIntent: true, queueInPending: false, preserveChapterSuggestions: true);
    }

    [RelayCommand]
    private async Task SelectSisterBookSuggestionAsync(SisterBookSuggestionItem suggestion)
    {
        if (suggestion is null)
        {
            return;
        }

        var resolvedVerse = await ResolveVerseWithFallbackAsync(
            suggestion.BookId,
            suggestion.Chapter,
            suggestion.Verse > 0 ? suggestion.Verse : 1);
        if (resolvedVerse is null)
        {
            return;
        }

        await FocusBibleAndHandleDetectedVerseAsync(
            resolvedVerse,
            hasExplicitVerseIntent: true,
            queueInPending: false,
            preserveChapterSuggestions: true);
    }

    /// <summary>
    /// Posted and locked on _chapterSuggestionGate like SetChapterAlternateSuggestion, so a clear
    /// and a fill never interleave their updates to these three members.
    /// </summary>
    private void ClearChapterSuggestions()
    {
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            lock (_chapterSuggestionGate)
            {
                ChapterAlternateSuggestion = null;
                _chapterAlternateTarget = null;
                SisterBookSuggestions.Clear();
            }
        });
    }

    /// <summary>
    /// Only the visible label is cleared here; the stored book, chapter and verse stay until
    /// dismissed or replaced. A stored verse of zero loads the chapter with no verse.
    /// </summary>
    [RelayCommand]
    private async Task NavigateToStageSuggestionAsync()
    {
        if (string.IsNullOrWhiteSpace(_stageSuggestionBookId) || _stageSuggestionChapter < 1)
        {
            return;
        }

        var verse = _stageSuggestionVerse > 0 ? _stageSuggestionVerse : (int?)null;
        StageBibleSuggestion = null;
        IsBibleTabActive = true;
        await LoadChapterAsync(_stageSuggestionBookId, _stageSuggestionChapter, verse);
    }

    [RelayCommand]
    private void DismissStageSuggestion()
    {
        StageBibleSuggestion = null;
        _stageSuggestionBookId = null;
        _stageSuggestionChapter = 0;
        _stageSuggestionVerse = 0;
    }

    /// <summary>
    /// Shows a hint only when the staged verse lies outside the book and chapter now open,
    /// comparing book ids without case. When they match, the hint and its stored target are
    /// cleared.
    /// </summary>
    private void UpdateStageBibleSuggestion(BibleVerse verse)
    {
        if (string.IsNullOrWhiteSpace(verse.BookId) || verse.Chapter < 1)
        {
            return;
        }

        if (!string.Equals(verse.BookId, CurrentBookId, StringComparison.OrdinalIgnoreCase) ||
            verse.Chapter != CurrentChapter)
        {
            _stageSuggestionBookId = verse.BookId;
            _stageSuggestionChapter = verse.Chapter;
            _stageSuggestionVerse = verse.Verse;

            var bookName = BibleBookIndex.FindBookById(verse.BookId)?.Name ?? verse.BookId;
            StageBibleSuggestion = $"{bookName} {verse.Chapter} is on stage";
            return;
        }

        StageBibleSuggestion = null;
        _stageSuggestionBookId = null;
        _stageSuggestionChapter = 0;
        _stageSuggestionVerse = 0;
    }

    /// <summary>
    /// The alternate is the first reference after orderedRefs[0] that is in the primary's book but
    /// differs from it in chapter or verse. Its chapter and verse, along with the primary's, are
    /// then tried in each sister book, and only combinations that BibleBookIndex accepts as valid
    /// are kept.
    /// </summary>
    private void SetChapterAlternateSuggestion(
        IReadOnlyList<Application.Scripture.ParsedReference> orderedRefs,
        Application.Scripture.ParsedReference primary)
    {
        var alternate = orderedRefs
            .Skip(1)
            .FirstOrDefault(r => string.Equals(r.Book.Id, primary.Book.Id, StringComparison.OrdinalIgnoreCase)
                                 && (r.Chapter != primary.Chapter
                                     || r.Verse != primary.Verse));

        var alternateLabel = alternate is null
            ? null
            : $"{alternate.Book.Name} {alternate.Chapter}:{alternate.Verse}";
        var alternateTarget = alternate is null
            ? (ValueTuple<string, int, int>?)null
            : (alternate.Book.Id, alternate.Chapter, alternate.Verse);

        var resolvedSuggestions = new List<SisterBookSuggestionItem>();
        var suggestionBooks = BibleBookIndex.GetSisterBooks(primary.Book);
        var candidateReferences = new HashSet<(int Chapter, int Verse)>
        {
            (primary.Chapter, primary.Verse)
        };

        if (alternate is not null)
        {
            candidateReferences.Add((alternate.Chapter, alternate.Verse));
        }

        // Seeding with the alternate's own key means a sister book equal to the alternate's book
        // will not repeat it as a sister suggestion.
        var emitted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (alternate is not null)
        {
            emitted.Add(MakeReferenceSuggestionKey(alternate.Book.Id, alternate.Chapter, alternate.Verse));
        }

        foreach (var sisterBook in suggestionBooks.Where(s => s is not null))
        {
            foreach (var candidate in candidateReferences)
            {
                var chapter = candidate.Chapter;
                var verse = candidate.Verse;
                if (!BibleBookIndex.IsValidReference(sisterBook, chapter, verse))
                {
                    continue;
                }

                var key = MakeReferenceSuggestionKey(sisterBook.Id, chapter, verse);
                if (!emitted.Add(key))
                {
                    continue;
                }

                resolvedSuggestions.Add(new SisterBookSuggestionItem(
                    $"{sisterBook.Name} {chapter}:{verse}",
                    sisterBook.Id,
                    chapter,
                    verse));
            }
        }

        // Keeps the first suggestion for each book, chapter and verse key, ignoring case, and
        // keeps their order.
        var normalizedSuggestions = resolvedSuggestions
            .GroupBy(s => MakeReferenceSuggestionKey(s.BookId, s.Chapter, s.Verse), StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .ToList();

        // The lists are built on the calling thread and only published on the UI thread, under the
        // same lock used by ClearChapterSuggestions.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            lock (_chapterSuggestionGate)
            {
                ChapterAlternateSuggestion = alternateLabel;
                _chapterAlternateTarget = alternateTarget;
                SisterBookSuggestions.Clear();
                foreach (var suggestion in normalizedSuggestions)
                {
                    SisterBookSuggestions.Add(suggestion);
                }
            }
        });
    }

    /// <summary>
    /// orderedRefs must not be empty, since its first entry is the default. For chapter-only input
    /// such as "john 3", the result is the entry in that same book with chapter 3 and verse 1, if
    /// one exists.
    /// </summary>
    private Application.Scripture.ParsedReference ResolvePrimaryReferenceForInput(
        string input,
        IReadOnlyList<Application.Scripture.ParsedReference> orderedRefs)
    {
        var fallback = orderedRefs[0];
        if (HasExplicitBookChapterVerseReference(input))
        {
            return fallback;
        }

        var chapterOnlyTarget = TryExtractChapterOnlyTarget(input);
        if (chapterOnlyTarget is null)
        {
            return fallback;
        }

        var candidateInBook = orderedRefs.FirstOrDefault(r =>
            r.Chapter == chapterOnlyTarget.Value &&
            r.Verse == 1 &&
            string.Equals(r.Book.Id, fallback.Book.Id, StringComparison.OrdinalIgnoreCase));

        return candidateInBook ?? fallback;
    }

    /// <summary>
    /// Returns null when the text holds a chapter:verse or chapter/verse pair or a verse word,
    /// because a verse was then given. Otherwise the last 1–3 digit number wins, so "1 john 4"
    /// gives tokens [1, 4] and returns 4.
    /// </summary>
    private static int? TryExtractChapterOnlyTarget(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        if (System.Text.RegularExpressions.Regex.IsMatch(
                text,
                @"\d+\s*[:/]\s*\d+|\bverses?\b|\bverse\b|\bv\.\b",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase))
        {
            return null;
        }

        var numericTokens = System.Text.RegularExpressions.Regex
            .Matches(text, @"\b\d{1,3}\b")
            .Select(m => int.TryParse(m.Value, out var parsed) ? parsed : 0)
            .Where(n => n > 0)
            .ToArray();
        if (numericTokens.Length > 0)
        {
            return numericTokens[^1];
        }
        var words = System.Text.RegularExpressions.Regex.Matches(text.ToLowerInvariant(), "[a-z-]+")
            .Select(m => m.Value)
            .ToArray();
        if (words.Length == 0)
        {
            return null;
        }

        // Two trailing digit words are read as tens and units, so "psalm two three" gives 2 × 10 +
        // 3 = 23. Only one to nine count; zero is not a digit word here.
        if (words.Length >= 2)
        {
            var leftTwo = ParseSingleDigitWord(words[^2]);
            var rightOne = ParseSingleDigitWord(words[^1]);
            if (leftTwo is not null && rightOne is not null)
            {
                return leftTwo.Value * 10 + rightOne.Value;
            }
        }

        // Then the last two words are tried together as a spoken number, and last of all the final
        // word on its own.
        var lastTwoWordPhrase = words.Length >= 2
            ? $"{words[^2]} {words[^1]}"
            : null;
        var spokenTwoWord = lastTwoWordPhrase is not null
            ? TranscriptCommandParser.ParseSmallSpokenNumber(lastTwoWordPhrase)
            : null;
        if (spokenTwoWord is not null)
        {
            return spokenTwoWord.Value;
        }

        return TranscriptCommandParser.ParseSmallSpokenNumber(words[^1]);
    }

    private static int? ParseSingleDigitWord(string token) => token switch
    {
        "one" => 1,
        "two" => 2,
        "three" => 3,
        "four" => 4,
        "five" => 5,
        "six" => 6,
        "seven" => 7,
        "eight" => 8,
        "nine" => 9,
        _ => null
    };

    /// <summary>
    /// Puts the primary first, then adds orderedRefs in their order, skipping any
    /// book:chapter:verse key already added without regard to case. For example, primary John 3:16
    /// with refs [John 3:16, John 3:1] gives [John 3:16, John 3:1].
    /// </summary>
    private static IReadOnlyList<Application.Scripture.ParsedReference> BuildSuggestionReferenceOrder(
        Application.Scripture.ParsedReference primary,
        IReadOnlyList<Application.Scripture.ParsedReference> orderedRefs)
    {
        var rows = new List<Application.Scripture.ParsedReference>();
        var dedupe = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        if (dedupe.Add(MakeReferenceSuggestionKey(primary.Book.Id, primary.Chapter, primary.Verse)))
        {
            rows.Add(primary);
        }

        foreach (var reference in orderedRefs)
        {
            if (dedupe.Add(MakeReferenceSuggestionKey(reference.Book.Id, reference.Chapter, reference.Verse)))
            {
                rows.Add(reference);
            }
        }

        return rows;
    }

    private static string MakeReferenceSuggestionKey(string bookId, int chapter, int verse)
    {
        return $"{bookId}:{chapter}:{verse}";
    }

    /// <summary>
    /// Book and version are trimmed and lower-cased, and null becomes an empty string, so "JHN "
    /// and "jhn" give the same key.
    /// </summary>
    private static (string BookId, int Chapter, int Verse, string VersionId) MakePendingVerseKey(BibleVerse v)
    {
        return (
            (v.BookId ?? "").Trim().ToLowerInvariant(),
            v.Chapter,
            v.Verse,
            (v.VersionId ?? "").Trim().ToLowerInvariant());
    }

    /// <summary>
    /// Rebuilds from the items now listed, which also drops keys reserved by
    /// AddDetectedScriptureToPending whose insert has not yet run.
    /// </summary>
    private void RebuildPendingVerseKeys()
    {
        _pendingVerseKeys.Clear();
        foreach (var item in PendingItems.OfType<PendingVerseItem>())
        {
            _pendingVerseKeys.Add(MakePendingVerseKey(item.Verse));
        }
    }

    /// <summary>
    /// Removes the last unpinned item, again and again, until the count is at most maxSize. Pinned
    /// pending items, verses and quotes are skipped, so a list made up only of pinned items can
    /// stay above maxSize.
    /// </summary>
    private void TrimList<T>(ObservableCollection<T> list, int maxSize) where T : class 
    {
        while (list.Count > maxSize)
        {
            bool removed = false;
            // Start from the end and look for an unpinned item to remove
            for (int i = list.Count - 1; i >= 0; i--)
            {
                var item = list[i];
                if (item is PendingItem pending && IsPendingPinned(pending))
                {
                    continue;
                }
                
                if (item is BibleVerse verse && IsApprovedPinned(verse))
                {
                    continue;
                }
                
                if (item is Quote quote && IsApprovedPinned(quote))
                {
                    continue;
                }

                list.RemoveAt(i);
                removed = true;
                break;
            }

            if (!removed)
            {
                // If we couldn't remove anything because everything left is pinned, break to prevent infinite loop
                break;
            }
        }
    }

    /// <summary>
    /// Compares only against the first PendingVerseItem in the list; pending items of other kinds
    /// are skipped.
    /// </summary>
    private bool IsDuplicateOfTopPendingVerse(BibleVerse candidate)
    {
        var topVerse = PendingItems
            .OfType<PendingVerseItem>()
            .FirstOrDefault();
        if (topVerse is null)
        {
            return false;
        }

        return IsSameVerseIdentity(topVerse.Verse, candidate);
    }

    private bool IsAlreadyApproved(BibleVerse verse)
    {
        return StagedVerses.Any(v => IsSameVerseIdentity(v, verse));
    }

    /// <summary>
    /// Book and version compare without case, and a null version equals an empty one. Unlike
    /// MakePendingVerseKey, no whitespace is trimmed.
    /// </summary>
    private static bool IsSameVerseIdentity(BibleVerse a, BibleVerse b)
    {
        return string.Equals(a.BookId, b.BookId, StringComparison.OrdinalIgnoreCase)
               && a.Chapter == b.Chapter
               && a.Verse == b.Verse
               && string.Equals(a.VersionId ?? "", b.VersionId ?? "", StringComparison.OrdinalIgnoreCase);
    }
}
