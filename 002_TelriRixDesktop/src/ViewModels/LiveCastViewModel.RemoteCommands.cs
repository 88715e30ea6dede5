/*
 * Serves a remote control for the live-cast view model. BuildRemoteControlState packs the Bible,
 * search, detected-verse, staging, transcript, quote and lyrics state into one DTO.
 * ExecuteRemoteCommandAsync sends a command's type string to a handler, and the handlers reuse the
 * view model's own loading, staging and settings methods, so remote actions go through the same
 * paths as local ones. Bad or unresolvable input usually ends in an InvalidOperationException with
 * a short user-facing message. The lyrics navigation and staging commands are the exception: they
 * simply return when there is nothing to act on.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TelriRix.Application.DTOs;
using TelriRix.Application.Interfaces;
using TelriRix.Domain.Entities;

namespace TelriRix.Desktop.ViewModels;

public partial class LiveCastViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Every collection is materialized with ToList, so the DTO holds new lists that later changes
    /// to the observable collections won't alter. Items such as the chapter verse models are still
    /// the same references. A missing SelectedVersionId becomes an empty string, and theme ids use
    /// the hyphenated "D" Guid format. BibleThemes and LyricsThemes come from the same preset list
    /// and differ only in IsActive. RecentQuoteDrafts takes the first five drafts, which are the
    /// newest added here because AddRemoteQuoteDraft inserts at index 0.
    /// </summary>
    public RemoteControlStateDto BuildRemoteControlState()
    {
        // IsActive compares nullable ids, so when no verse theme or lyrics theme is set, no preset
        // in that list is marked active.
        return new RemoteControlStateDto
        {
            UpdatedAtUtc = DateTime.UtcNow,
            SelectedVersionId = SelectedVersionId ?? string.Empty,
            SelectedVersionLabel = BibleVersionLabel,
            AutoPresentEnabled = AutoSendToStage,
            Versions = AvailableVersions
                .Select(v => new RemoteBibleVersionDto
                {
                    Id = v.Id,
                    Name = v.Name,
                    Abbreviation = v.Abbreviation,
                    IsLocal = v.IsLocal
                })
                .ToList(),
            ActiveBibleThemeId = Settings.ActiveVerseThemeId?.ToString("D"),
            ActiveBibleThemeName = Settings.SelectedVerseThemePreset?.Name,
            BibleThemes = Settings.ThemePresets.Select(p => new RemoteStageThemeDto
            {
                Id = p.Id.ToString("D"),
                Name = p.Name,
                IsBuiltIn = p.IsBuiltIn,
                IsFavorite = p.IsFavorite,
                IsActive = Settings.ActiveVerseThemeId == p.Id
            }).ToList(),
            Books = TelriRix.Application.Scripture.BibleBookIndex.AllBooks
                .Select(b => new RemoteBibleBookDto
                {
                    Id = b.Id,
                    Name = b.Name,
                    Aliases = b.Aliases,
                    ChapterCount = b.ChapterCount,
                    VerseCounts = b.VerseCounts
                })
                .ToList(),
            CurrentBookId = CurrentBookId,
            CurrentBookName = CurrentBookName,
            CurrentChapter = CurrentChapter,
            SelectedVerse = SelectedVerse?.Verse,
            ChapterVerses = ChapterVerses.Select(v => v.Model).ToList(),
            SearchResults = SearchResults
                .Select(r => new RemoteSearchResultDto
                {
                    Verse = r.Verse,
                    Score = r.Score
                })
                .ToList(),
            DetectedVerses = PendingItems.OfType<PendingVerseItem>().Select(p => p.Verse).ToList(),
            StagedType = StagedType,
            StagedReference = StagedReference,
            StagedText = StagedText,
            StagedVersion = StagedVersion,
            VisibleTabs = GetRemoteControlVisibleTabs(),
            TranscriptCapture = BuildRemoteTranscriptCapture(),
            RecentQuoteDrafts = QuoteDrafts
                .Take(5)
                .Select(q => new RemoteQuoteDraftDto
                {
                    Id = q.Quote.Id.ToString("D"),
                    Title = q.Quote.Title,
                    Text = q.Quote.Text,
                    Timestamp = q.Quote.Timestamp
                })
                .ToList(),
            ActiveLyricsTitle = ActiveLyricsSong?.Title,
            ActiveLyricsArtist = ActiveLyricsSong?.Artist,
            LyricsMode = LyricsMode,
            ActiveLyricsSectionOrder = ActiveLyricsSectionOrder,
            ActiveLyricsLineIndex = ActiveLyricsLineIndex,
            StagedLyricsSectionOrder = StagedLyricsSectionOrder,
            StagedLyricsLineIndex = StagedLyricsLineIndex,
            ActiveLyricsThemeId = ActiveSongLyricsThemePreset?.Id.ToString("D"),
            ActiveLyricsThemeName = ActiveSongLyricsThemePreset?.Name,
            LyricsThemes = Settings.ThemePresets.Select(p => new RemoteStageThemeDto
            {
                Id = p.Id.ToString("D"),
                Name = p.Name,
                IsBuiltIn = p.IsBuiltIn,
                IsFavorite = p.IsFavorite,
                IsActive = ActiveSongLyricsThemePreset?.Id == p.Id
            }).ToList(),
            LyricsLibrary = LyricsLibrarySongs.Select(s => new RemoteLyricsSongDto
            {
                Id = s.Id.ToString("D"),
                Title = s.Title,
                Artist = s.Artist,
                SectionCount = s.Sections?.Count ?? 0,
                UpdatedAtUtc = s.UpdatedAt
            }).ToList(),
            LyricsSections = LyricsSections.Select(s => new RemoteLyricsSectionDto
            {
                Order = s.Order,
                Label = s.Label,
                SectionText = s.SectionText,
                IsActive = s.IsActive,
                IsOnStage = s.IsOnStage,
                Lines = s.Lines.Select(l => new RemoteLyricsLineDto
                {
                    SectionOrder = l.SectionOrder,
                    LineIndex = l.LineIndex,
                    Text = l.Text,
                    IsActive = l.IsActive,
                    IsOnStage = l.IsOnStage
                }).ToList()
            }).ToList()
        };
    }

    /// <summary>
    /// The type is trimmed and lower-cased before matching, so " Bible.OpenBook " selects the
    /// "bible.openbook" case. A null type becomes empty and falls to the default branch, which
    /// throws and quotes the raw Type.
    /// </summary>
    public async Task ExecuteRemoteCommandAsync(RemoteCommandDto command)
    {
        var type = (command.Type ?? string.Empty).Trim().ToLowerInvariant();

        switch (type)
        {
            case "bible.openbook":
                // Opening a book always starts at chapter 1, and uses the current book when no
                // BookId is sent.
                await LoadChapterAsync(command.BookId ?? CurrentBookId, 1);
                break;

            case "bible.openchapter":
                // Chapter falls back to the current chapter, but Verse is passed through as given
                // and may be null.
                await LoadChapterAsync(command.BookId ?? CurrentBookId, command.Chapter ?? CurrentChapter, command.Verse);
                break;

            case "bible.submitreference":
                await RemoteSubmitReferenceAsync(command);
                break;

            case "bible.version":
                await RemoteSetBibleVersionAsync(command);
                break;

            case "bible.theme":
                await RemoteSetBibleThemeAsync(command);
                break;

            case "bible.selectverse":
                await RemoteSelectVerseAsync(command, present: false);
                break;

            // Presenting a verse and presenting a search result share one handler; both select the
            // verse and then stage it.
            case "bible.presentverse":
            case "search.presentresult":
                await RemoteSelectVerseAsync(command, present: true);
                break;

            case "search.context":
                // SearchAsync takes no argument, so the query must be placed in SearchQuery before
                // the call.
                SearchQuery = command.Query ?? string.Empty;
                await SearchAsync();
                break;

            case "search.clear":
                SearchResults.Clear();
                SearchQuery = string.Empty;
                break;

            case "autopresent.set":
                // ToggleAutoSendToStage flips the flag, so it is called only when the requested
                // value differs. With AutoSendToStage true, Enabled false toggles once, Enabled
                // true does nothing, and a missing Enabled does nothing.
                if (command.Enabled.HasValue && AutoSendToStage != command.Enabled.Value)
                {
                    ToggleAutoSendToStage();
                }
                break;

            // Despite the "detected" prefix, next, previous and jump move the selected verse
            // within the loaded chapter, not the pending queue.
            case "detected.next":
                MoveSelectedChapterVerse(1);
                break;

            case "detected.previous":
                MoveSelectedChapterVerse(-1);
                break;

            case "detected.jump":
                if (command.Verse.HasValue)
                {
                    SelectChapterVerse(command.Verse.Value);
                }
                break;

            // Clears only the detected verse entries and the active pending verse.
            case "detected.clear":
                ClearDetectedScriptureQueue();
                break;

            case "lyrics.mode":
                // A missing mode defaults to "line".
                SetLyricsMode(command.Mode ?? "line");
                break;

            case "lyrics.load":
                LoadRemoteLyricsSong(command);
                break;

            case "lyrics.next":
                // Next uses Direction when given, otherwise 1, while previous always moves by -1
                // and ignores Direction.
                RemoteMoveLyrics(command.Direction ?? 1);
                break;

            case "lyrics.previous":
                RemoteMoveLyrics(-1);
                break;

            case "lyrics.stage":
                RemoteStageLyrics(command.SectionOrder, command.LineIndex);
                break;

            case "lyrics.theme":
                await RemoteSetLyricsThemeAsync(command);
                break;

            case "stage.clear":
                ClearStage();
                break;

            case "quote.createmanual":
                RemoteCreateManualQuote(command);
                break;

            case "quote.createfromtranscript":
                RemoteCreateQuoteFromTranscript(command);
                break;

            case "quote.refinefromtranscript":
                await RemoteRefineQuoteFromTranscriptAsync(command);
                break;

            case "quote.presentdraft":
                RemotePresentQuoteDraft(command);
                break;

            case "quote.presentmanual":
            case "quote.presentfromtranscript":
                RemotePresentQuote(command);
                break;

            default:
                throw new InvalidOperationException($"Unsupported remote command: {command.Type}");
        }
    }

    /// <summary>
    /// Blank texts become null. The label prefers the partial text, then the last final one, and is
    /// empty when neither exists. For example, partial "  " with final "Amen" gives PartialText
    /// null, LastFinalText "Amen" and label "Last finalized".
    /// </summary>
    private RemoteTranscriptCaptureDto BuildRemoteTranscriptCapture()
    {
        var partialText = CurrentPartialText?.Trim();
        var lastFinalText = GetLastFinalTranscriptText();

        return new RemoteTranscriptCaptureDto
        {
            PartialText = string.IsNullOrWhiteSpace(partialText) ? null : partialText,
            LastFinalText = string.IsNullOrWhiteSpace(lastFinalText) ? null : lastFinalText,
            SourceLabel = !string.IsNullOrWhiteSpace(partialText)
                ? "Partial"
                : !string.IsNullOrWhiteSpace(lastFinalText)
                    ? "Last finalized"
                    : string.Empty
        };
    }

    /// <summary>
    /// Picks the newest final, non-blank segment by Timestamp and trims it, returning null when
    /// there is none. OrderByDescending is stable, so when timestamps tie the segment that comes
    /// first in the collection wins.
    /// </summary>
    private string? GetLastFinalTranscriptText()
    {
        return TranscriptSegments
            .Where(segment => segment.IsFinal && !string.IsNullOrWhiteSpace(segment.Text))
            .OrderByDescending(segment => segment.Timestamp)
            .Select(segment => segment.Text.Trim())
            .FirstOrDefault();
    }

    /// <summary>
    /// After trimming and lower-casing, "partial" and "final" each restrict the choice to that one
    /// text. Any other value, including null, "auto" or an unknown word, prefers partial and falls
    /// back to final. For example, source "FINAL" with partial "hi" and final "" returns null
    /// rather than "hi".
    /// </summary>
    internal static string? SelectRemoteQuoteTranscriptSource(
        string? source,
        string? partialText,
        string? finalText)
    {
        var normalizedSource = (source ?? "auto").Trim().ToLowerInvariant();
        var partial = partialText?.Trim();
        var final = finalText?.Trim();

        return normalizedSource switch
        {
            "partial" => string.IsNullOrWhiteSpace(partial) ? null : partial,
            "final" => string.IsNullOrWhiteSpace(final) ? null : final,
            _ => !string.IsNullOrWhiteSpace(partial) ? partial : string.IsNullOrWhiteSpace(final) ? null : final
        };
    }

    /// <summary>
    /// Rejects blank text with its own message before AddRemoteQuoteDraft, which performs the same
    /// check again.
    /// </summary>
    private void RemoteCreateManualQuote(RemoteCommandDto command)
    {
        var text = (command.Text ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(text))
        {
            throw new InvalidOperationException("Enter quote text before saving.");
        }

        AddRemoteQuoteDraft(command.Title, text);
        StatusMessage = "Remote quote draft created";
    }

    private void RemoteCreateQuoteFromTranscript(RemoteCommandDto command)
    {
        // Text typed into the command wins over the transcript; see ResolveRemoteQuoteText.
        var text = ResolveRemoteQuoteText(command);
        AddRemoteQuoteDraft(command.Title, text);
        StatusMessage = "Remote quote draft created";
    }

    private async Task RemoteRefineQuoteFromTranscriptAsync(RemoteCommandDto command)
    {
        // The text is resolved before the busy and availability checks, so a missing text is
        // reported first.
        var text = ResolveRemoteQuoteText(command);
        if (IsQuoteRefinementInProgress)
        {
            throw new InvalidOperationException("Quote refinement is already running.");
        }

        if (!CanUseQuoteRefinement)
        {
            throw new InvalidOperationException("Quote refinement is unavailable.");
        }

        // The flag is set only after every precondition passes. The finally block then clears it
        // on every exit, including the null-result throw, while the earlier throws leave it
        // untouched.
        IsQuoteRefinementInProgress = true;
        StatusMessage = "Refining remote quote...";

        try
        {
            // The refinement call is limited to 45 seconds. Any OperationCanceledException it
            // raises is reported to the caller as a timeout.
            using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(45));
            var refined = await _quoteRefinement.RefineAsync(text, timeoutCts.Token);
            if (refined == null)
            {
                throw new InvalidOperationException("Quote refinement unavailable.");
            }

            // A non-blank title from the command overrides the title the refinement produced; the
            // text always comes from the refinement.
            var title = string.IsNullOrWhiteSpace(command.Title) ? refined.Value.Title : command.Title;
            AddRemoteQuoteDraft(title, refined.Value.Text);
            StatusMessage = "Remote quote refined";
        }
        catch (OperationCanceledException)
        {
            throw new InvalidOperationException("Quote refinement timed out.");
        }
        finally
        {
            IsQuoteRefinementInProgress = false;
        }
    }

    private string ResolveRemoteQuoteText(RemoteCommandDto command)
    {
        // Manual text takes priority, and the transcript source is consulted only when the command
        // carries no text.
        var manualText = (command.Text ?? string.Empty).Trim();
        if (!string.IsNullOrWhiteSpace(manualText))
        {
            return manualText;
        }

        var transcriptText = SelectRemoteQuoteTranscriptSource(
            command.Source,
            CurrentPartialText,
            GetLastFinalTranscriptText());

        // The method either returns non-blank trimmed text or throws, so callers never receive an
        // empty quote.
        if (string.IsNullOrWhiteSpace(transcriptText))
        {
            throw new InvalidOperationException("No transcript text is available to quote.");
        }

        return transcriptText;
    }

    private void AddRemoteQuoteDraft(string? title, string? text)
    {
        var normalizedText = (text ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalizedText))
        {
            throw new InvalidOperationException("Enter quote text before saving.");
        }

        // New drafts go to the front of the list, which is why the state snapshot's Take(5) yields
        // the most recent ones.
        QuoteDrafts.Insert(0, new QuoteDraftItemViewModel(new Quote
        {
            Title = ResolveQuoteTitle(title),
            Text = normalizedText
        }));
        // The three tab flags are set together so that only the Quotes tab is active after a draft
        // is added.
        IsBibleTabActive = false;
        IsQuotesTabActive = true;
        IsLyricsTabActive = false;
        MarkActivity();
    }

    private void RemotePresentQuoteDraft(RemoteCommandDto command)
    {
        // An unparseable id and an unknown id give the same "not found" message.
        if (!Guid.TryParse(command.QuoteId, out var quoteId))
        {
            throw new InvalidOperationException("Quote draft was not found.");
        }

        var draft = QuoteDrafts.FirstOrDefault(q => q.Quote.Id == quoteId);
        if (draft == null)
        {
            throw new InvalidOperationException("Quote draft was not found.");
        }

        // The with-expression stages a collapsed copy of the quote and leaves the stored draft
        // unchanged.
        SendQuoteToStage(draft.Quote with { IsCollapsed = true });
        StatusMessage = "Remote quote sent to stage";
    }

    private void RemotePresentQuote(RemoteCommandDto command)
    {
        // Only "quote.presentfromtranscript" draws on the transcript fallback. Every other type
        // uses the command's own trimmed text.
        var text = string.Equals(command.Type, "quote.presentfromtranscript", StringComparison.OrdinalIgnoreCase)
            ? ResolveRemoteQuoteText(command)
            : (command.Text ?? string.Empty).Trim();

        if (string.IsNullOrWhiteSpace(text))
        {
            throw new InvalidOperationException("Enter quote text before sending.");
        }

        // The quote is staged directly and is not added to QuoteDrafts.
        var quote = new Quote
        {
            Title = ResolveQuoteTitle(command.Title),
            Text = text,
            IsCollapsed = true
        };

        SendQuoteToStage(quote);
        StatusMessage = "Remote quote sent to stage";
    }

    private async Task RemoteSetLyricsThemeAsync(RemoteCommandDto command)
    {
        // An unparseable id and an unknown preset are both reported as "not found".
        if (!Guid.TryParse(command.ThemeId, out var themeId))
        {
            throw new InvalidOperationException("Lyrics theme was not found.");
        }

        var preset = Settings.ThemePresets.FirstOrDefault(p => p.Id == themeId);
        if (preset == null)
        {
            throw new InvalidOperationException("Lyrics theme was not found.");
        }

        // With a song loaded, the theme is stored on that song only, reloaded without refreshing
        // the stage, and the method returns without touching the global lyrics theme. Without a
        // song, the global settings assignment below applies.
        if (ActiveLyricsSong != null)
        {
            ActiveLyricsSong.LyricsThemeId = preset.Id;
            await ReloadActiveLyricsSongThemeAsync(refreshStage: false);
            return;
        }

        Settings.AssignThemeToLyrics(preset);
        await ReloadRuntimeThemesFromCurrentSettingsStateAsync();
    }

    private async Task RemoteSetBibleVersionAsync(RemoteCommandDto command)
    {
        // Only blank ids are rejected here; whether the id matches an available version is left to
        // SelectVersionAsync.
        var versionId = command.VersionId?.Trim();
        if (string.IsNullOrWhiteSpace(versionId))
        {
            throw new InvalidOperationException("Bible version was not found.");
        }

        await SelectVersionAsync(versionId);
    }

    private async Task RemoteSetBibleThemeAsync(RemoteCommandDto command)
    {
        if (!Guid.TryParse(command.ThemeId, out var themeId))
        {
            throw new InvalidOperationException("Bible theme was not found.");
        }

        var preset = Settings.ThemePresets.FirstOrDefault(p => p.Id == themeId);
        if (preset == null)
        {
            throw new InvalidOperationException("Bible theme was not found.");
        }

        // Unlike the lyrics theme, the Bible theme always goes to the global settings before the
        // runtime themes are reloaded.
        Settings.AssignThemeToVerse(preset);
        await ReloadRuntimeThemesFromCurrentSettingsStateAsync();
    }

    private void LoadRemoteLyricsSong(RemoteCommandDto command)
    {
        if (!Guid.TryParse(command.SongId, out var songId))
        {
            throw new InvalidOperationException("Song was not found.");
        }

        // The song is looked up only among the LyricsLibrarySongs listed in the state snapshot.
        var song = LyricsLibrarySongs.FirstOrDefault(s => s.Id == songId);
        if (song == null)
        {
            throw new InvalidOperationException("Song was not found.");
        }

        LoadLyricsSong(song);
    }

    private void ClearDetectedScriptureQueue()
    {
        // ToList takes a snapshot first, because removing items from PendingItems while
        // enumerating it directly would throw. Only PendingVerseItem entries are removed; other
        // pending item types stay.
        foreach (var pending in PendingItems.OfType<PendingVerseItem>().ToList())
        {
            PendingItems.Remove(pending);
            // Both key sets are pruned for each removed item so they don't keep keys for items no
            // longer in the queue.
            _pendingVerseKeys.Remove(MakePendingVerseKey(pending.Verse));
            _pinnedPendingItemKeys.Remove(GetPendingKey(pending));
        }

        ActivePendingVerse = null;
        ActivePendingVerseReference = null;
        // DateTime.MinValue resets the active pending timestamp along with the verse and its
        // reference.
        _activePendingVerseTimestamp = DateTime.MinValue;
    }

    private async Task RemoteSubmitReferenceAsync(RemoteCommandDto command)
    {
        var query = (command.Query ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(query))
        {
            throw new InvalidOperationException("Enter a scripture reference.");
        }

        // A null resolution means the query could not be read as a reference at all.
        var directResolution = TryResolveDirectReference(query);
        if (directResolution == null)
        {
            throw new InvalidOperationException("No scripture reference was found.");
        }

        // Alternate suggestions are recorded before the chapter loads, and clearSuggestions: false
        // on the loads below keeps them from being wiped.
        SetChapterAlternateSuggestion(directResolution.SuggestionRefs, directResolution.Primary);

        // A reference without an explicit verse, such as a book and chapter alone, opens the
        // chapter at verse 1, switches to the Bible tab and stages nothing.
        if (!directResolution.HasExplicitVerseIntent)
        {
            await LoadChapterCoreAsync(directResolution.Primary.Book.Id, directResolution.Primary.Chapter, 1, clearSuggestions: false);
            IsBibleTabActive = true;
            IsQuotesTabActive = false;
            IsLyricsTabActive = false;
            return;
        }

        // The fallback resolution may land in a different chapter than the one parsed, which is
        // why resolved.Chapter is loaded rather than the parsed chapter.
        var resolved = await ResolveVerseWithFallbackAsync(
            directResolution.Primary.Book.Id,
            directResolution.Primary.Chapter,
            directResolution.TargetVerse);

        if (resolved == null)
        {
            throw new InvalidOperationException("Verse was not found.");
        }

        await LoadChapterCoreAsync(
            directResolution.Primary.Book.Id,
            resolved.Chapter,
            resolved.Verse,
            clearSuggestions: false);

        // SelectedVerse becomes null if the loaded chapter has no verse with that number.
        SelectedVerse = ChapterVerses.FirstOrDefault(v => v.Verse == resolved.Verse);
        IsBibleTabActive = true;
        IsQuotesTabActive = false;
        IsLyricsTabActive = false;
        // A reference with an explicit verse is always staged, whatever AutoSendToStage is set to.
        SendToStage(resolved);
    }

    private async Task RemoteSelectVerseAsync(RemoteCommandDto command, bool present)
    {
        // Book and chapter fall back to the current ones, as for bible.openchapter; the verse must
        // be given.
        var bookId = command.BookId ?? CurrentBookId;
        var chapter = command.Chapter ?? CurrentChapter;
        // A blank book id, a chapter of zero or less, or a missing or non-positive verse all fail
        // with one message.
        if (string.IsNullOrWhiteSpace(bookId) || chapter <= 0 || command.Verse is not int verseNumber || verseNumber <= 0)
        {
            throw new InvalidOperationException("Choose a verse.");
        }

        // As in reference submission, the resolved chapter may differ from the requested one, so
        // its chapter and verse are what get loaded.
        var resolved = await ResolveVerseWithFallbackAsync(bookId, chapter, verseNumber);
        if (resolved == null)
        {
            throw new InvalidOperationException("Verse was not found.");
        }

        // Loading the chapter selects the verse; it is staged only for the present commands.
        await LoadChapterAsync(bookId, resolved.Chapter, resolved.Verse);
        IsBibleTabActive = true;
        IsQuotesTabActive = false;
        IsLyricsTabActive = false;
        if (present)
        {
            SendToStage(resolved);
        }
    }

    /// <summary>
    /// Does nothing without an active song or while lyrics are being edited. Otherwise it moves the
    /// selection by direction and stages the new position, which may be a whole section or a single
    /// line depending on the mode.
    /// </summary>
    private void RemoteMoveLyrics(int direction)
    {
        if (!HasActiveLyricsSong || IsLyricsEditing)
        {
            return;
        }

        if (IsLyricsSectionMode)
        {
            MoveLyricsSectionSelection(direction);
            if (ActiveLyricsSectionOrder.HasValue)
            {
                // Staging happens only if the move left an active section; in line mode both the
                // section and the line index must be set.
                StageLyricsSectionInternal(ActiveLyricsSectionOrder.Value);
            }
            return;
        }

        MoveLyricsLineSelection(direction);
        if (ActiveLyricsSectionOrder.HasValue && ActiveLyricsLineIndex.HasValue)
        {
            StageLyricsLineInternal(ActiveLyricsSectionOrder.Value, ActiveLyricsLineIndex.Value);
        }
    }

    private void RemoteStageLyrics(int? sectionOrder, int? lineIndex)
    {
        if (!sectionOrder.HasValue)
        {
            return;
        }

        if (IsLyricsSectionMode || !lineIndex.HasValue || lineIndex.Value < 0)
        {
            StageLyricsSectionInternal(sectionOrder.Value);
            return;
        }

        StageLyricsLineInternal(sectionOrder.Value, lineIndex.Value);
    }
}
