/*
 * Manages the lyrics side of the live-cast screen: the prepared-lyrics queue, turning search
 * results or tagged raw text into editable drafts and songs, building display sections for the
 * open song, and sending a section or line to the stage. Two cursors are shared:
 * ActiveLyricsSectionOrder/ActiveLyricsLineIndex is the keyboard selection, and
 * StagedLyricsSectionOrder/StagedLyricsLineIndex is what is on stage, where a line index of -1
 * means a whole section. The staging methods look sections up in LyricsSections, so
 * RebuildLyricsSections has to have run for the open song. RefreshLyricsSelectionState must follow
 * any change to either cursor so the highlights match.
 */
using Avalonia.Controls;
using Avalonia.Input;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.RegularExpressions;
using Velopack;
using Velopack.Sources;
using TelriRix.Application;
using TelriRix.Application.DTOs;
using TelriRix.Application.Interfaces;
using TelriRix.Application.Services;
using TelriRix.Desktop.Models;
using TelriRix.Domain;

namespace TelriRix.Desktop.ViewModels
{
    public partial class LiveCastViewModel
    {
        /// <summary>
        /// Finds the active queue entry by QueueItemId and returns the entry just before it. It
        /// returns null when nothing is active, when the active id is no longer in the list (-1
        /// becomes -2), or when the active entry is first (0 becomes -1).
        /// </summary>
        private PreparedLyricsItemViewModel? GetPreviousPreparedLyricsItem()
        {
            if (_activePreparedLyricsItemId is null)
                return null;

            // The position is paired with each item so a missed lookup can fall through to -1
            // through the null-conditional access.
            var index = PreparedLyricsSongs
                .Select((item, index) => new { item, index })
                .FirstOrDefault(x => x.item.QueueItemId == _activePreparedLyricsItemId)?.index ?? -1;

            index -= 1;

            return index >= 0 && index < PreparedLyricsSongs.Count
                ? PreparedLyricsSongs[index]
                : null;
        }

        /// <summary>
        /// Shifts a queued item by delta places. A move that would leave the list is ignored rather
        /// than clamped: with 3 items, moving the last by +1 gives index 3, which is not less than
        /// Count, so nothing changes.
        /// </summary>
        private void MovePreparedLyrics(PreparedLyricsItemViewModel? item, int delta)
        {
            if (item is null || delta == 0)
                return;

            var oldIndex = PreparedLyricsSongs.IndexOf(item);
            if (oldIndex < 0)
                return;

            var newIndex = oldIndex + delta;
            if (newIndex < 0 || newIndex >= PreparedLyricsSongs.Count)
                return;

            // After the move, the order numbers are rewritten to match the new positions, then the
            // new cue order is queued for saving and activity is recorded.
            PreparedLyricsSongs.Move(oldIndex, newIndex);
            ReindexPreparedLyrics();
            QueuePreparedLyricsCuePersist();
            MarkActivity();
        }

        /// <summary>
        /// Swaps in a fresh item for every queue entry whose song has the updated Id, because one
        /// song can appear more than once. Queue id, order and active flag are kept, and the song
        /// is cloned so the queue does not share the caller's DTO.
        /// </summary>
        private void UpdatePreparedLyricsSnapshots(SongDto updatedSong)
        {
            for (var i = 0; i < PreparedLyricsSongs.Count; i++)
            {
                var item = PreparedLyricsSongs[i];
                if (item.Song.Id != updatedSong.Id)
                    continue;

                PreparedLyricsSongs[i] = new PreparedLyricsItemViewModel
                {
                    QueueItemId = item.QueueItemId,
                    OrderNumber = item.OrderNumber,
                    IsActive = item.IsActive,
                    Song = CloneSong(updatedSong),
                };
            }

            // Reindexing, the active-state refresh and the persist request run even when no entry
            // matched.
            ReindexPreparedLyrics();
            RefreshPreparedLyricsActiveState();
            QueuePreparedLyricsCuePersist();
        }

        /// <summary>
        /// Builds an editable draft from a search result, taking the theme, normalized display mode
        /// and wrap flag from the current settings rather than from the result.
        /// </summary>
        private LyricsPreviewDraft CreateLyricsPreviewDraft(LyricsSearchResultDto result)
        {
            var draft = new LyricsPreviewDraft
            {
                Title = string.IsNullOrWhiteSpace(result.Title) ? "Untitled" : result.Title.Trim(),
                Artist = string.IsNullOrWhiteSpace(result.Artist) ? null : result.Artist.Trim(),
                LyricsThemeId = Settings.ActiveLyricsThemeId,
                LyricsDisplayMode = NormalizeLyricsDisplayMode(LyricsMode),
                WrapLongLyricsLines = WrapLongLyricsLines,
            };

            // A null section list is treated as empty. The position index supplies the fallback
            // label and order.
            foreach (var (section, index) in (result.Sections ?? []).Select((section, index) => (section, index)))
            {
                // Labels are numbered from 1 ("Section 3" for index 2). An Order of 0 counts as
                // unset and is replaced by the position, so orders 0, 0, 0 become 0, 1, 2.
                var sectionDraft = new LyricsPreviewSectionDraft
                {
                    Label = string.IsNullOrWhiteSpace(section.Label) ? $"Section {index + 1}" : section.Label.Trim(),
                    Order = section.Order == 0 ? index : section.Order,
                };

                foreach (var line in section.Lines ?? [])
                {
                    // Null lines become empty text so the editor keeps every line position.
                    sectionDraft.Lines.Add(new LyricsPreviewLineDraft
                    {
                        Text = line ?? string.Empty,
                    });
                }

                draft.Sections.Add(sectionDraft);
            }

            return draft;
        }

        /// <summary>
        /// Turns a draft into a new SongDto with a fresh Guid, so mapping the same draft twice
        /// yields two distinct songs.
        /// </summary>
        private static SongDto MapLyricsPreviewDraftToSong(LyricsPreviewDraft draft)
        {
            // Lines are trimmed only at the end, and blank lines are dropped. A section left with
            // no lines is removed. Fallback labels use the position before that removal, and the
            // remaining sections are sorted by Order without renumbering, so gaps can stay.
            return new SongDto
            {
                Id = Guid.NewGuid(),
                Title = string.IsNullOrWhiteSpace(draft.Title) ? "Untitled" : draft.Title.Trim(),
                Artist = string.IsNullOrWhiteSpace(draft.Artist) ? null : draft.Artist.Trim(),
                LyricsThemeId = draft.LyricsThemeId,
                LyricsDisplayMode = NormalizeLyricsDisplayMode(draft.LyricsDisplayMode),
                WrapLongLyricsLines = draft.WrapLongLyricsLines,
                Sections = draft.Sections
                    .Select((section, index) => new SongSectionDto
                    {
                        Label = string.IsNullOrWhiteSpace(section.Label) ? $"Section {index + 1}" : section.Label.Trim(),
                        Lines = section.Lines
                            .Select(line => line.Text?.TrimEnd() ?? string.Empty)
                            .Where(line => !string.IsNullOrWhiteSpace(line))
                            .ToList(),
                        Order = section.Order,
                    })
                    .Where(section => section.Lines.Count > 0)
                    .OrderBy(section => section.Order)
                    .ToList(),
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow,
            };
        }

        /// <summary>
        /// Splits raw lyrics into sections using header lines such as "[Chorus]". It returns null
        /// unless at least one header was recognised and some section ended up with lines, so plain
        /// unannotated text is rejected.
        /// </summary>
        private static LyricsSearchResultDto? TryParseAnnotatedLyrics(string rawLyrics, string title, string artist)
        {
            // CRLF and lone CR are both normalized to LF before splitting, so text pasted from any
            // platform yields the same lines.
            var lines = rawLyrics
                .Replace("\r\n", "\n")
                .Replace('\r', '\n')
                .Split('\n')
                .Select(line => line.TrimEnd())
                .ToList();

            var sections = new List<SongSectionDto>();
            SongSectionDto? current = null;
            var hasExplicitSectionLabel = false;

            foreach (var rawLine in lines)
            {
                // Lines are fully trimmed, which also strips indentation. Blank lines are skipped,
                // so a stanza gap without a header does not start a new section.
                var line = rawLine.Trim();
                if (string.IsNullOrWhiteSpace(line))
                    continue;

                if (TryParseLyricsSectionLabel(line, out var label))
                {
                    hasExplicitSectionLabel = true;
                    current = new SongSectionDto
                    {
                        Label = label,
                        Order = sections.Count
                    };
                    sections.Add(current);
                    continue;
                }

                // Text that appears before the first header goes into an implicit "Verse 1".
                if (current is null)
                {
                    current = new SongSectionDto
                    {
                        Label = "Verse 1",
                        Order = sections.Count
                    };
                }

                // The implicit section is added only when its first line arrives. Sections opened
                // by a header are already in the list.
                if (!sections.Contains(current))
                    sections.Add(current);

                current.Lines.Add(rawLine.Trim());
            }

            // Drops header-only sections and renumbers Order contiguously. For example, "[Chorus]"
            // followed directly by "[Verse 2]" and one line leaves only Verse 2, with Order 0.
            // Order is assigned inside Select, so it takes effect when ToList runs.
            sections = sections
                .Where(section => section.Lines.Count > 0)
                .Select((section, index) =>
                {
                    section.Order = index;
                    return section;
                })
                .ToList();

            if (!hasExplicitSectionLabel || sections.Count == 0)
                return null;

            return new LyricsSearchResultDto
            {
                Title = string.IsNullOrWhiteSpace(title) ? "Untitled" : title.Trim(),
                Artist = string.IsNullOrWhiteSpace(artist) ? null : artist.Trim(),
                Sections = sections
            };
        }

        /// <summary>
        /// Recognises a line as a section header and returns a title-cased label. The 2–40
        /// character length check runs before brackets and colons are stripped.
        /// </summary>
        private static bool TryParseLyricsSectionLabel(string line, out string label)
        {
            label = string.Empty;

            var normalized = line.Trim();
            if (normalized.Length < 2 || normalized.Length > 40)
                return false;

            // Brackets, parentheses and colons are removed from both ends, and inner runs of
            // whitespace collapse to a single space. "[ verse   2 ]:" therefore becomes "verse 2".
            normalized = normalized.Trim('[', ']', '(', ')', ':').Trim();
            normalized = Regex.Replace(normalized, @"\s+", " ");

            // A number must be separated by whitespace, so "verse 2" and "v 3" match but "verse2"
            // and "chorus x2" do not.
            var pattern =
                @"^(verse|v|chorus|refrain|bridge|pre[- ]?chorus|post[- ]?chorus|intro|outro|hook|tag|vamp|interlude|instrumental|ending)(\s+\d+)?$";
            if (!Regex.IsMatch(normalized, pattern, RegexOptions.IgnoreCase))
                return false;

            // Title casing uses the current culture. The Replace calls make the hyphenated names
            // read "Pre-Chorus" and "Post-Chorus" whichever way the words were cased.
            label = CultureInfo.CurrentCulture.TextInfo
                .ToTitleCase(normalized.ToLowerInvariant())
                .Replace("Pre-chorus", "Pre-Chorus", StringComparison.OrdinalIgnoreCase)
                .Replace("Post-chorus", "Post-Chorus", StringComparison.OrdinalIgnoreCase);

            // The "v" shorthand is expanded: "V 3" becomes "Verse 3".
            if (Regex.IsMatch(label, @"^V\s+\d+$", RegexOptions.IgnoreCase))
                label = "Verse " + label.Split(' ', StringSplitOptions.RemoveEmptyEntries).Last();

            return true;
        }

        /// <summary>
        /// Returns the open song's sections sorted by Order, with a synthetic "Title" section in
        /// front that holds the trimmed title (or "Untitled"). It returns an empty sequence when no
        /// song is open.
        /// </summary>
        private IEnumerable<SongSectionDto> GetLyricsSectionsWithTitle()
        {
            if (ActiveLyricsSong is null)
                return [];

            var title = string.IsNullOrWhiteSpace(ActiveLyricsSong.Title) ? "Untitled" : ActiveLyricsSong.Title.Trim();

            // The title section is marked by LyricsTitleSectionOrder, which RebuildLyricsSections
            // compares against to set IsTitleSection.
            var list = new List<SongSectionDto>
            {
                new()
                {
                    Label = "Title",
                    Lines = [title],
                    Order = LyricsTitleSectionOrder
                }
            };

            list.AddRange((ActiveLyricsSong.Sections ?? [])
                .OrderBy(s => s.Order)
                .Select(s => new SongSectionDto
                {
                    Label = s.Label,
                    Lines = s.Lines ?? [],
                    Order = s.Order,
                }));
            return list;
        }
        
        /// <summary>
        /// Replaces the display sections with new items for the open song. Each line records its
        /// section order and index, which the selection and staging code match against. SectionText
        /// joins the lines with LF.
        /// </summary>
        private void RebuildLyricsSections()
        {
            LyricsSections.Clear();

            foreach (var s in GetLyricsSectionsWithTitle().ToList())
            {
                var section = new LyricsSectionDisplayItem
                {
                    Order = s.Order,
                    IsTitleSection = s.Order == LyricsTitleSectionOrder,
                    Label = s.Label ?? string.Empty,
                };

                var lines = s.Lines ?? [];
                for (var i = 0; i < lines.Count; i++)
                {
                    section.Lines.Add(new LyricsLineDisplayItem
                    {
                        SectionOrder = s.Order,
                        LineIndex = i,
                        Text = lines[i] ?? string.Empty
                    });
                }

                section.SectionText = string.Join("\n", section.Lines.Select(l => l.Text));

                LyricsSections.Add(section);
            }
            // Highlights are recomputed because the rebuilt items have to reflect the current
            // cursors and stage.
            RefreshLyricsSelectionState();
        }

        /// <summary>
        /// Sets the active and on-stage flags on every display section and line. In section mode
        /// only sections are flagged, and in line mode only lines.
        /// </summary>
        private void RefreshLyricsSelectionState()
        {
            // Stage highlights apply only when lyrics are staged and the staged song identity
            // matches the open song, so opening another song does not mark its sections as on
            // stage.
            var hasStagedLyrics = ActiveLyricsSong is not null &&
                                  string.Equals(StagedType, "lyrics", StringComparison.OrdinalIgnoreCase) &&
                                  string.Equals(_currentStagedLyricsSongIdentity, MakeSongIdentityKey(ActiveLyricsSong), StringComparison.OrdinalIgnoreCase);

            foreach (var section in LyricsSections)
            {
                var isActiveSection = ActiveLyricsSectionOrder == section.Order;
                // A section counts as staged only when the whole section was staged (line index
                // -1). Line staging flags just the line.
                var isStagedSection = hasStagedLyrics &&
                                      StagedLyricsSectionOrder == section.Order &&
                                      StagedLyricsLineIndex == -1;

                section.IsActive = IsLyricsSectionMode && isActiveSection;
                section.IsOnStage = IsLyricsSectionMode && isStagedSection;

                foreach (var line in section.Lines)
                {
                    line.IsActive = !IsLyricsSectionMode && isActiveSection && ActiveLyricsLineIndex == line.LineIndex;
                    line.IsOnStage = hasStagedLyrics &&
                                     !IsLyricsSectionMode &&
                                     StagedLyricsSectionOrder == section.Order &&
                                     StagedLyricsLineIndex == line.LineIndex;
                }
            }
        }

        /// <summary>
        /// Stages a whole section and moves the cursor to its first line. Unknown or empty sections
        /// are ignored.
        /// </summary>
        private void StageLyricsSectionInternal(int sectionOrder, bool suppressContentTransition = false)
        {
            var section = LyricsSections.FirstOrDefault(s => s.Order == sectionOrder);
            if (section is null || section.Lines.Count == 0)
                return;

            ActiveLyricsSectionOrder = sectionOrder;
            ActiveLyricsLineIndex = 0;

            StagedLyricsSectionOrder = sectionOrder;
            // The staged line index of -1 marks section-level staging. RefreshLyricsSelectionState
            // and RefreshStagedTrailContext both depend on it.
            StagedLyricsLineIndex = -1;
            RefreshLyricsSelectionState();

            var text = string.Join("\n", section.Lines.Select(l => l.Text));
            SendLyricsToStage(section.Label, text, sectionOrder, -1, suppressContentTransition);
        }

        /// <summary>
        /// Stages a single line and moves the cursor to it. An unknown section or an out-of-range
        /// index does nothing.
        /// </summary>
        private void StageLyricsLineInternal(int sectionOrder, int lineIndex, bool suppressContentTransition = false)
        {
            var section = LyricsSections.FirstOrDefault(s => s.Order == sectionOrder);
            if (section is null || lineIndex < 0 || lineIndex >= section.Lines.Count)
                return;

            var line = section.Lines[lineIndex];

            ActiveLyricsSectionOrder = sectionOrder;
            ActiveLyricsLineIndex = lineIndex;

            StagedLyricsSectionOrder = sectionOrder;
            StagedLyricsLineIndex = lineIndex;
            RefreshLyricsSelectionState();

            SendLyricsToStage( section.Label, line.Text, sectionOrder, lineIndex, suppressContentTransition );
        }

        /// <summary>
        /// Publishes lyrics text to the stage. Whitespace-only text clears the stage, but only when
        /// lyrics are currently staged, so other staged content is left alone.
        /// </summary>
        private async void SendLyricsToStage(string reference, string text, int? sectionOrder, int? lineIndex, bool suppressContentTransition = false)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                if (string.Equals(StagedType, "lyrics", StringComparison.OrdinalIgnoreCase))
                    ClearStage();
                return;
            }

            // The song identity is stored before the text, whose change runs
            // RefreshLyricsSelectionState, so it can tell the staged lines belong to the song now
            // open.
            _currentStagedLyricsSongIdentity = ActiveLyricsSong is null ? null : MakeSongIdentityKey(ActiveLyricsSong);
            StagedReference = reference;
            StagedText = text;
            StagedType = "lyrics";
            StagedVersion = null;
            StagedLyricsSectionOrder = sectionOrder;
            StagedLyricsLineIndex = lineIndex;
            RefreshStagedTrailContext(sectionOrder, lineIndex, text);
            // The theme reload is awaited before the lyrics canvas state is read and published.
            // suppressContentTransition replaces only ContentTransition, setting it to "none" in a
            // copy of that state.
            await ReloadActiveLyricsSongThemeAsync(false);
            var canvasState = GetStyleForStageType("lyrics");
            if (suppressContentTransition)
                canvasState = canvasState with { ContentTransition = "none" };
            CurrentStageCanvasState = BuildCurrentCanvasState(canvasState);
            PublishCurrentStagedItemWithTheme(canvasState);
        }

        /// <summary>
        /// Fills the previous, current and next lines for trail rendering, staying within the
        /// staged section. Any missing or stale section or index resets the render mode to
        /// "default" and clears all three lines.
        /// </summary>
        private void RefreshStagedTrailContext(int? sectionOrder, int? lineIndex, string? fallbackCurrentLine)
        {
            // Trail context is meaningful only for line-level staging while Trail mode is active.
            if (!string.Equals(LyricsMode, "trail", StringComparison.OrdinalIgnoreCase) ||
                sectionOrder is null || lineIndex is null || lineIndex.Value < 0)
            {
                StagedLyricsRenderMode = "default";
                StagedTrailPreviousLine = null;
                StagedTrailCurrentLine = null;
                StagedTrailNextLine = null;
                return;
            }

            var section = LyricsSections.FirstOrDefault(s => s.Order == sectionOrder.Value);
            if (section is null || section.Lines.Count == 0 || lineIndex.Value >= section.Lines.Count)
            {
                StagedLyricsRenderMode = "default";
                StagedTrailPreviousLine = null;
                StagedTrailCurrentLine = null;
                StagedTrailNextLine = null;
                return;
            }

            // With lines [a, b, c]: index 0 gives null, a, b; index 2 gives b, c, null. A blank
            // current line falls back to the text that was sent.
            var idx = lineIndex.Value;
            StagedLyricsRenderMode = "trail";
            StagedTrailPreviousLine = idx > 0 ? section.Lines[idx - 1].Text : null;
            StagedTrailCurrentLine = string.IsNullOrWhiteSpace(section.Lines[idx].Text)
                ? fallbackCurrentLine
                : section.Lines[idx].Text;
            StagedTrailNextLine = idx + 1 < section.Lines.Count ? section.Lines[idx + 1].Text : null;
        }

        /// <summary>
        /// Keyboard handling for the lyrics pane. It is ignored while editing or when there are no
        /// sections. Up and Down move the cursor by section or by line depending on the mode, and
        /// Enter stages the cursor and does nothing if there is none.
        /// </summary>
        public void HandleLyricsKey(Key key)
        {
            if (!HasActiveLyricsSong || IsLyricsEditing || LyricsSections.Count == 0)
                return;

            switch (key)
            {
                case Key.Up:
                    if (IsLyricsSectionMode)
                        MoveLyricsSectionSelection(-1);
                    else
                        MoveLyricsLineSelection(-1);
                    break;

                case Key.Down:
                    if (IsLyricsSectionMode)
                        MoveLyricsSectionSelection(1);
                    else
                        MoveLyricsLineSelection(1);
                    break;

                case Key.Enter:
                    if (IsLyricsSectionMode && ActiveLyricsSectionOrder.HasValue)
                    {
                        StageLyricsSectionInternal(ActiveLyricsSectionOrder.Value);
                    }
                    else if (ActiveLyricsSectionOrder.HasValue && ActiveLyricsLineIndex.HasValue)
                    {
                        StageLyricsLineInternal(ActiveLyricsSectionOrder.Value, ActiveLyricsLineIndex.Value);
                    }
                    break;

                // Digits jump to "verse N", and letters jump to a named section; T targets the
                // synthetic "Title" section.
                case Key.D1:
                    JumpLyricsToSectionLabel("verse 1");
                    break;
                case Key.D2:
                    JumpLyricsToSectionLabel("verse 2");
                    break;
                case Key.D3:
                    JumpLyricsToSectionLabel("verse 3");
                    break;
                case Key.D4:
                    JumpLyricsToSectionLabel("verse 4");
                    break;
                case Key.D5:
                    JumpLyricsToSectionLabel("verse 5");
                    break;
                case Key.D6:
                    JumpLyricsToSectionLabel("verse 6");
                    break;
                case Key.D7:
                    JumpLyricsToSectionLabel("verse 7");
                    break;
                case Key.D8:
                    JumpLyricsToSectionLabel("verse 8");
                    break;
                case Key.D9:
                    JumpLyricsToSectionLabel("verse 9");
                    break;

                case Key.C:
                    JumpLyricsToSectionLabel("chorus");
                    break;
                case Key.B:
                    JumpLyricsToSectionLabel("bridge");
                    break;
                case Key.I:
                    JumpLyricsToSectionLabel("intro");
                    break;
                case Key.H:
                    JumpLyricsToSectionLabel("hook");
                    break;
                case Key.T:
                    JumpLyricsToSectionLabel("title");
                    break;
                case Key.O:
                    JumpLyricsToSectionLabel("outro");
                    break;
            }
        }

        /// <summary>
        /// Jumps to "verse N" for a digit from 1 to 9. Unlike HandleLyricsKey, it does not check
        /// whether any sections exist.
        /// </summary>
        public void HandleLyricsDigit(int digit)
        {
            if (!HasActiveLyricsSong || IsLyricsEditing || digit is < 1 or > 9)
                return;

            JumpLyricsToSectionLabel($"verse {digit}");
        }

        /// <summary>
        /// Moves the section cursor among sections that have lines and are not collapsed, without
        /// wrapping. With no cursor it selects the first such section, and each move resets the
        /// line to 0.
        /// </summary>
        private void MoveLyricsSectionSelection(int direction)
        {
            var ordered = LyricsSections
                .Where(s => s.Lines.Count > 0 && s.IsCollapsed == false)
                .OrderBy(s => s.Order)
                .ToList();

            if (ordered.Count == 0)
                return;

            if (ActiveLyricsSectionOrder is null)
            {
                ActiveLyricsSectionOrder = ordered[0].Order;
                ActiveLyricsLineIndex = 0;
                RefreshLyricsSelectionState();
                return;
            }

            // If the current section is not navigable, FindIndex gives -1. Down then lands on the
            // first navigable section, and Up (-2) does nothing.
            var currentIndex = ordered.FindIndex(s => s.Order == ActiveLyricsSectionOrder.Value);
            var nextIndex = currentIndex + direction;

            if (nextIndex < 0 || nextIndex >= ordered.Count)
                return;

            ActiveLyricsSectionOrder = ordered[nextIndex].Order;
            ActiveLyricsLineIndex = 0;
            RefreshLyricsSelectionState();
        }

        private void MoveLyricsLineSelection(int direction)
        {
            var orderedSections = LyricsSections.OrderBy(s => s.Order).ToList();
            if (orderedSections.Count == 0)
                return;

            if (ActiveLyricsSectionOrder is null || ActiveLyricsLineIndex is null)
            {
                var firstSection = orderedSections.FirstOrDefault(s => s.Lines.Count > 0 && s.IsCollapsed == false);
                if (firstSection is null)
                    return;

                ActiveLyricsSectionOrder = firstSection.Order;
                ActiveLyricsLineIndex = 0;
                RefreshLyricsSelectionState();
                return;
            }

            var currentSection = orderedSections.FirstOrDefault(s => s.Order == ActiveLyricsSectionOrder.Value);
            if (currentSection is null)
                return;

            var nextLineIndex = ActiveLyricsLineIndex.Value + direction;

            // The step stays inside the current section when the new index is in range. With 4
            // lines, Down from index 2 gives 3, but Down from 3 gives 4 and falls through to the
            // section search below.
            if (nextLineIndex >= 0 && nextLineIndex < currentSection.Lines.Count)
            {
                ActiveLyricsLineIndex = nextLineIndex;
                RefreshLyricsSelectionState();
                return;
            }

            var currentSectionPosition = orderedSections.IndexOf(currentSection);

            if (direction > 0)
            {
                for (var i = currentSectionPosition + 1; i < orderedSections.Count; i++)
                {
                    var nextSection = orderedSections[i];
                    if (nextSection.Lines.Count == 0 || nextSection.IsCollapsed)
                        continue;

                    ActiveLyricsSectionOrder = nextSection.Order;
                    ActiveLyricsLineIndex = 0;
                    RefreshLyricsSelectionState();
                    return;
                }
            }
            else
            {
                for (var i = currentSectionPosition - 1; i >= 0; i--)
                {
                    var prevSection = orderedSections[i];
                    if (prevSection.Lines.Count == 0 || prevSection.IsCollapsed)
                        continue;

                    ActiveLyricsSectionOrder = prevSection.Order;
                    // Moving up enters the previous section at its last line: with 4 lines, that
                    // is index 3.
                    ActiveLyricsLineIndex = prevSection.Lines.Count - 1;
                    RefreshLyricsSelectionState();
                    return;
                }
            }
        }
    }
}
