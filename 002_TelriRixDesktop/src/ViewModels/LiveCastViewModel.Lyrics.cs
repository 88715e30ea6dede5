/*
 * Runs the lyrics side of the live-cast view model: it loads songs into an active slot, keeps a
 * prepared setlist of song copies, edits, saves and deletes songs through the song library
 * service, and saves the setlist to user settings. A library song, a setlist item or a preview
 * draft becomes ActiveLyricsSong, and _activePreparedLyricsItemId records which setlist entry, if
 * any, it came from. That id drives the IsActive flags and next/previous navigation. Each setlist
 * change builds a snapshot and hands it to a background loop. The loop saves only the newest
 * snapshot and takes a semaphore so settings writes never overlap.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using PortAudioSharp;
using QRCoder;
using TelriRix.Application.DTOs;
using TelriRix.Application.Interfaces;
using TelriRix.Desktop.Services;
using TelriRix.Domain.Entities;

namespace TelriRix.Desktop.ViewModels;

public partial class LiveCastViewModel : ObservableObject, IDisposable
{
    [RelayCommand]
    private async Task UseLyricsPreviewAsync(object? saveToLibraryValue)
    {
        if (LyricsPreviewDraft is null) return;

        var saveToLibrary = saveToLibraryValue switch
        {
            bool flag => flag,
            string text when bool.TryParse(text, out var parsed) => parsed,
            _ => false
        };

        var song = MapLyricsPreviewDraftToSong(LyricsPreviewDraft);

        if (saveToLibrary)
        {
            var userId = await GetRequiredUserIdAsync();
            song = await _songLibraryService.SaveAsync(userId, song);
            await LoadLyricsLibraryAsync();
        }

        // Section and line indices belong to the previous song, so they are cleared before the new
        // song is set.
        ActiveLyricsSectionOrder = null;
        ActiveLyricsLineIndex = null;
        ActiveLyricsSong = song;
        // Copies the song's stored display mode and wrap setting into the view's current lyrics
        // settings.
        ApplyLyricsDisplayPreferencesForActiveSong();
        IsLyricsEditing = false;
        ShowLyricsDeleteConfirm = false;
        LyricsQuery = string.Empty;
        LyricsPasteTitle = string.Empty;
        LyricsPasteArtist = string.Empty;
        LyricsPasteText = string.Empty;
        CloseLyricsModal();
        MarkActivity();
    }

    [RelayCommand]
    private void LoadLyricsSong(SongDto? song)
    {
        if (song is null) return;

        _activePreparedLyricsItemId = null;
        LoadLyricsSongSnapshot(song);
    }

    [RelayCommand]
    private void AddLyricsSongToPrepared(SongDto? song)
    {
        if (song is null) return;

        PreparedLyricsSongs.Add(new PreparedLyricsItemViewModel
        {
            QueueItemId = Guid.NewGuid(),
            Song = CloneSong(song)
        });

        // Renumbers every entry from 1, raises the count and navigation properties, and then
        // queues a save of the whole setlist.
        ReindexPreparedLyrics();
        StatusMessage = $"Added to setlist: {GetSongTitle(song)}";
        QueuePreparedLyricsCuePersist();
        MarkActivity();
    }

    [RelayCommand]
    private void AddActiveLyricsToPrepared()
    {
        if (ActiveLyricsSong is null) return;
        AddLyricsSongToPrepared(ActiveLyricsSong);
    }

    [RelayCommand]
    private void LoadPreparedLyrics(PreparedLyricsItemViewModel? item)
    {
        if (item is null) return;

        _activePreparedLyricsItemId = item.QueueItemId;
        LoadLyricsSongSnapshot(item.Song);
        RefreshPreparedLyricsActiveState();
    }

    [RelayCommand]
    private void LoadNextPreparedLyrics()
    {
        var next = GetNextPreparedLyricsItem();
        if (next is null) return;
        LoadPreparedLyrics(next);
    }

    [RelayCommand]
    private void LoadPreviousPreparedLyrics()
    {
        var previous = GetPreviousPreparedLyricsItem();
        if (previous is null) return;
        LoadPreparedLyrics(previous);
    }

    [RelayCommand]
    private void RemovePreparedLyrics(PreparedLyricsItemViewModel? item)
    {
        if (item is null) return;

        if (PreparedLyricsSongs.Remove(item))
        {
            if (_activePreparedLyricsItemId == item.QueueItemId)
            {
                _activePreparedLyricsItemId = null;
            }

            ReindexPreparedLyrics();
            RefreshPreparedLyricsActiveState();
            QueuePreparedLyricsCuePersist();
            MarkActivity();
        }
    }

    [RelayCommand]
    private void MovePreparedLyricsUp(PreparedLyricsItemViewModel? item)
    {
        // Moves the entry one place toward the start of the setlist.
        MovePreparedLyrics(item, -1);
    }

    [RelayCommand]
    private void MovePreparedLyricsDown(PreparedLyricsItemViewModel? item)
    {
        // Moves the entry one place toward the end of the setlist.
        MovePreparedLyrics(item, 1);
    }

    [RelayCommand]
    private void ClearPreparedLyrics()
    {
        // Returns early on an empty list so no needless settings save is queued.
        if (PreparedLyricsSongs.Count == 0) return;

        PreparedLyricsSongs.Clear();
        _activePreparedLyricsItemId = null;
        ReindexPreparedLyrics();
        QueuePreparedLyricsCuePersist();
        MarkActivity();
    }

    private void LoadLyricsSongSnapshot(SongDto? song)
    {
        ActiveLyricsSectionOrder = null;
        ActiveLyricsLineIndex = null;
        // The song is cloned so edits to the active song do not change the setlist item or library
        // entry it came from. The null-forgiving operator assumes callers never pass null, and
        // each caller checks its parameter first.
        ActiveLyricsSong = CloneSong(song!);
        ApplyLyricsDisplayPreferencesForActiveSong();
        IsLyricsEditing = false;
        ShowLyricsDeleteConfirm = false;
        LyricsPendingDeleteSong = null;
        LyricsQuery = string.Empty;
        LyricsPasteTitle = string.Empty;
        LyricsPasteArtist = string.Empty;
        LyricsPasteText = string.Empty;
        MarkActivity();
    }

    [RelayCommand]
    private void RequestDeleteLyricsSong()
    {
        // Remembers which song to delete, so confirmation acts on that song even if the active
        // song changes while the prompt is open.
        if (ActiveLyricsSong is null) return;
        LyricsPendingDeleteSong = ActiveLyricsSong;
        ShowLyricsDeleteConfirm = true;
    }

    [RelayCommand]
    private void CancelDeleteLyricsSong()
    {
        ShowLyricsDeleteConfirm = false;
        LyricsPendingDeleteSong = null;
    }

    [RelayCommand]
    private async Task ConfirmDeleteLyricsSongAsync()
    {
        // Failures are only logged. The finally block still clears the prompt and closes the
        // active song, whether or not the delete succeeded.
        if (LyricsPendingDeleteSong is null) return;

        try
        {
            var userId = await GetRequiredUserIdAsync();
            await _songLibraryService.DeleteAsync(userId, LyricsPendingDeleteSong.Id);
            await LoadLyricsLibraryAsync();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to delete lyrics song {SongId}", LyricsPendingDeleteSong.Id);
        }
        finally
        {
            LyricsPendingDeleteSong = null;
            ShowLyricsDeleteConfirm = false;
            CloseLyricsSong();
        }
    }

    [RelayCommand]
    private void CloseLyricsSong()
    {
        _activePreparedLyricsItemId = null;
        ActiveLyricsSong = null;
        IsLyricsEditing = false;
        ShowLyricsDeleteConfirm = false;
        LyricsSections.Clear();
        ActiveLyricsSectionOrder = null;
        ActiveLyricsLineIndex = null;
        StagedLyricsSectionOrder = null;
        StagedLyricsLineIndex = null;
        _ = ReloadActiveLyricsSongThemeAsync();
        ClearStagedLyricsTrailContext();

        // The stage is cleared only when it currently shows lyrics, compared without regard to
        // case. Other staged content stays on screen.
        if (string.Equals(StagedType, "lyrics", StringComparison.OrdinalIgnoreCase))
        {
            ClearStage();
        }
    }

    [RelayCommand]
    private void ToggleLyricsSectionMode()
    {
        IsLyricsSectionMode = !IsLyricsSectionMode;
    }

    [RelayCommand]
    private void SetLyricsSectionMode(bool sectionMode)
    {
        IsLyricsSectionMode = sectionMode;
    }

    [RelayCommand]
    private void SetLyricsMode(string? mode)
    {
        // Blank or null becomes "line". Any other value is trimmed and lowercased but not checked,
        // so " Section " becomes "section" and "chorus" is kept as "chorus".
        LyricsMode = string.IsNullOrWhiteSpace(mode) ? "line" : mode.Trim().ToLowerInvariant();
    }

    [RelayCommand]
    private void ToggleWrapLongLyricsLines()
    {
        WrapLongLyricsLines = !WrapLongLyricsLines;
    }

    [RelayCommand]
    private void SetLyricsPreviewMode(string? mode)
    {
        // Changes only the preview draft's setting, not the active song. Nothing happens when no
        // draft is open.
        if (LyricsPreviewDraft is null) return;
        LyricsPreviewDraft.LyricsDisplayMode = NormalizeLyricsDisplayMode(mode);
    }

    [RelayCommand]
    private void ToggleLyricsPreviewWrap()
    {
        if (LyricsPreviewDraft is null) return;
        LyricsPreviewDraft.WrapLongLyricsLines = !LyricsPreviewDraft.WrapLongLyricsLines;
    }

    private void ApplyLyricsDisplayPreferencesForActiveSong()
    {
        if (ActiveLyricsSong is null) return;
        _applyingLyricsDisplayPreferences = true;
        var mode = NormalizeLyricsDisplayMode(ActiveLyricsSong.LyricsDisplayMode);
        _syncingLyricsMode = true;
        LyricsMode = mode;
        IsLyricsSectionMode = string.Equals(mode, "section", StringComparison.OrdinalIgnoreCase);
        _syncingLyricsMode = false;
        if (ActiveLyricsSong.WrapLongLyricsLines is not null)
        {
            WrapLongLyricsLines = ActiveLyricsSong.WrapLongLyricsLines.Value;
        }
        _applyingLyricsDisplayPreferences = false;
        _ = ReloadActiveLyricsSongThemeAsync();
    }

    private StageThemePresetDto? ResolveLyricsThemePreset(Guid? themeId)
    {
        if (themeId is not null)
        {
            var match = Settings.ThemePresets.FirstOrDefault(p => p.Id == themeId.Value);
            if (match is not null) return match;
        }
        return Settings.SelectedLyricsThemePreset ?? Settings.ThemePresets.FirstOrDefault();
    }

    private static string NormalizeLyricsDisplayMode(string? mode)
    {
        var normalized = (mode ?? string.Empty).Trim().ToLowerInvariant();
        // Only "section" and "trail" are kept. For example, " SECTION " becomes "section", while
        // "verse" or null becomes "line".
        return normalized is "section" or "trail" ? normalized : "line";
    }

    [RelayCommand]
    private void ToggleLyricsSectionCollapse(LyricsSectionDisplayItem? section)
    {
        if (section is null) return;
        section.IsCollapsed = !section.IsCollapsed;
    }

    [RelayCommand]
    private void SelectLyricsSection(LyricsSectionDisplayItem? section)
    {
        if (section is null) return;

        ActiveLyricsSectionOrder = section.Order;
        // Selecting a section points at its first line, index 0.
        ActiveLyricsLineIndex = 0;
        RefreshLyricsSelectionState();
    }

    [RelayCommand]
    private void SelectLyricsLine(LyricsLineDisplayItem? line)
    {
        if (line is null) return;

        ActiveLyricsSectionOrder = line.SectionOrder;
        ActiveLyricsLineIndex = line.LineIndex;
        RefreshLyricsSelectionState();
    }

    [RelayCommand]
    private void StageLyricsSection(LyricsSectionDisplayItem? section)
    {
        if (section is null) return;
        // Staging works from the section order and line index, not from the display item objects.
        StageLyricsSectionInternal(section.Order);
    }

    [RelayCommand]
    private void StageLyricsLine(LyricsLineDisplayItem? line)
    {
        if (line is null) return;
        StageLyricsLineInternal(line.SectionOrder, line.LineIndex);
    }

    [RelayCommand]
    private async Task SaveLyricsEditsAsync()
    {
        if (ActiveLyricsSong is null) return;

        // The saved content is rebuilt from the displayed rows, leaving out items flagged
        // IsTitleSection. Each line is taken from the row's current Text.
        var sections = LyricsSections
            .Where(s => !s.IsTitleSection)
            .Select(s => new SongSectionDto
            {
                Label = s.Label,
                Order = s.Order,
                Lines = s.Lines.Select(l => l.Text).ToList()
            })
            .ToList();

        // Display mode and wrap come from the current view settings, not from the stored song.
        // CreatedAt is kept, and UpdatedAt is set to the current UTC time.
        var updated = new SongDto
        {
            Id = ActiveLyricsSong.Id,
            Title = ActiveLyricsSong.Title,
            Artist = ActiveLyricsSong.Artist,
            LyricsThemeId = ActiveLyricsSong.LyricsThemeId,
            LyricsDisplayMode = NormalizeLyricsDisplayMode(LyricsMode),
            WrapLongLyricsLines = WrapLongLyricsLines,
            CreatedAt = ActiveLyricsSong.CreatedAt,
            UpdatedAt = DateTime.UtcNow,
            Sections = sections
        };

        // There is no try/catch here. If getting the user id or saving throws, the exception
        // leaves the command before edit mode is turned off.
        var userId = await GetRequiredUserIdAsync();
        var saved = await _songLibraryService.SaveAsync(userId, updated);
        ActiveLyricsSong = saved;
        ApplyLyricsDisplayPreferencesForActiveSong();
        // Queued setlist copies of this song are refreshed so they match the saved version.
        UpdatePreparedLyricsSnapshots(ActiveLyricsSong);
        _lyricsEditSnapshot = null;
        IsLyricsEditing = false;
        LyricsQuery = string.Empty;
        LyricsPasteTitle = string.Empty;
        LyricsPasteArtist = string.Empty;
        LyricsPasteText = string.Empty;
        await LoadLyricsLibraryAsync();
        MarkActivity();
    }

    [RelayCommand]
    private void StartLyricsEdit()
    {
        if (ActiveLyricsSong is null) return;
        // Keeps a separate copy of the song, so cancelling can restore it after edits to the
        // displayed rows.
        _lyricsEditSnapshot = CloneSong(ActiveLyricsSong);
        IsLyricsEditing = true;
    }

    [RelayCommand]
    private void CancelLyricsEdit()
    {
        if (_lyricsEditSnapshot is not null)
        {
            // Restores a clone, not the snapshot itself, and then reapplies its display settings.
            // With no snapshot, this only leaves edit mode.
            ActiveLyricsSong = CloneSong(_lyricsEditSnapshot);
            ApplyLyricsDisplayPreferencesForActiveSong();
        }

        _lyricsEditSnapshot = null;
        IsLyricsEditing = false;
        ShowLyricsDeleteConfirm = false;
        RefreshLyricsSelectionState();
    }

    [RelayCommand]
    private void AddLyricsLine(LyricsSectionDisplayItem? section)
    {
        if (section is null || section.IsTitleSection) return;

        var row = new LyricsLineDisplayItem
        {
            SectionOrder = section.Order,
            LineIndex = section.Lines.Count,
            Text = string.Empty
        };
        section.Lines.Add(row);
        section.SectionText = string.Join("\n", section.Lines.Select(l => l.Text));
    }

    [RelayCommand]
    private void RemoveLyricsLine(LyricsLineDisplayItem? line)
    {
        if (line is null) return;

        // Finds the row by section order and line index rather than by reference, and ignores
        // title sections.
        var section = LyricsSections.FirstOrDefault(s => s.Order == line.SectionOrder);
        if (section is null || section.IsTitleSection) return;

        var target = section.Lines.FirstOrDefault(l => l.LineIndex == line.LineIndex);
        if (target is null) return;

        section.Lines.Remove(target);
        for (var i = 0; i < section.Lines.Count; i++)
        {
            section.Lines[i].LineIndex = i;
        }

        section.SectionText = string.Join("\n", section.Lines.Select(l => l.Text));
    }

    private SongDto MapLyricsResultToSong(LyricsSearchResultDto result)
    {
        // A blank label takes its 1-based position in the result before sorting, so the third
        // entry becomes "Section 3". A null line becomes an empty string, and a null line list
        // becomes an empty list.
        var sections = result.Sections
            .Select((s, i) => new SongSectionDto
            {
                Label = string.IsNullOrWhiteSpace(s.Label) ? $"Section {i + 1}" : s.Label.Trim(),
                Lines = s.Lines?.Select(l => l ?? string.Empty).ToList() ?? new List<string>(),
                Order = s.Order
            })
            .OrderBy(s => s.Order)
            .ToList();

        // Gets a new Id, the active lyrics theme from settings, and the view's current mode and
        // wrap settings.
        return new SongDto
        {
            Id = Guid.NewGuid(),
            Title = string.IsNullOrWhiteSpace(result.Title) ? "Untitled" : result.Title.Trim(),
            Artist = string.IsNullOrWhiteSpace(result.Artist) ? null : result.Artist.Trim(),
            LyricsThemeId = Settings.ActiveLyricsThemeId,
            LyricsDisplayMode = NormalizeLyricsDisplayMode(LyricsMode),
            WrapLongLyricsLines = WrapLongLyricsLines,
            Sections = sections,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Copies the song with new section objects and new line lists, so changes to either copy's
    /// lists do not affect the other. A null Sections becomes an empty list.
    /// </summary>
    public static SongDto CloneSong(SongDto song)
    {
        return new SongDto
        {
            Id = song.Id,
            Title = song.Title,
            Artist = song.Artist,
            LyricsThemeId = song.LyricsThemeId,
            LyricsDisplayMode = song.LyricsDisplayMode,
            WrapLongLyricsLines = song.WrapLongLyricsLines,
            CreatedAt = song.CreatedAt,
            UpdatedAt = song.UpdatedAt,
            Sections = (song.Sections ?? new List<SongSectionDto>()).Select(section => new SongSectionDto
            {
                Label = section.Label,
                Order = section.Order,
                Lines = section.Lines?.ToList() ?? new List<string>()
            }).ToList()
        };
    }

    private void ApplyLyricsCueFromSettings(IEnumerable<PreparedLyricsItemDto>? cue)
    {
        // Replaces the whole setlist and leaves no entry active. Entries without a song are
        // skipped, and an empty QueueItemId gets a new id. No save is queued here.
        PreparedLyricsSongs.Clear();
        _activePreparedLyricsItemId = null;

        foreach (var item in cue ?? Array.Empty<PreparedLyricsItemDto>())
        {
            if (item.Song is null) continue;
            PreparedLyricsSongs.Add(new PreparedLyricsItemViewModel
            {
                QueueItemId = item.QueueItemId == Guid.Empty ? Guid.NewGuid() : item.QueueItemId,
                Song = CloneSong(item.Song)
            });
        }

        ReindexPreparedLyrics();
        RefreshPreparedLyricsActiveState();
    }

    private void QueuePreparedLyricsCuePersist()
    {
        // The snapshot is built on the caller's thread, outside the lock. Under the lock it
        // overwrites any pending snapshot that has not been saved yet.
        var cueSnapshot = BuildPreparedLyricsCueSnapshot();

        lock (_lyricsCuePersistGate)
        {
            _pendingLyricsCueSnapshot = cueSnapshot;
            // A new worker starts only when none exists or the last one has finished. For example,
            // three quick adds during a save lead to that save and then one save of the third
            // snapshot.
            if (_lyricsCuePersistWorker is null || _lyricsCuePersistWorker.IsCompleted)
            {
                _lyricsCuePersistWorker = PersistPreparedLyricsCueLoopAsync();
            }
        }
    }

    private async Task PersistPreparedLyricsCueLoopAsync()
    {
        while (true)
        {
            List<PreparedLyricsItemDto>? snapshot;
            // Takes the pending snapshot and clears it under the same lock that Queue uses. The
            // loop ends when nothing is pending.
            lock (_lyricsCuePersistGate)
            {
                snapshot = _pendingLyricsCueSnapshot;
                _pendingLyricsCueSnapshot = null;
            }

            if (snapshot is null)
            {
                return;
            }

            await PersistPreparedLyricsCueAsync(snapshot);
        }
    }

    private async Task PersistPreparedLyricsCueAsync(IReadOnlyCollection<PreparedLyricsItemDto> cueSnapshot)
    {
        var gateTaken = false;
        try
        {
            // The semaphore keeps two settings read-modify-write cycles from running at once.
            // gateTaken makes sure Release runs only after the wait succeeded.
            await _lyricsCueSaveGate.WaitAsync();
            gateTaken = true;

            var userId = await GetRequiredUserIdAsync();
            // Reads the current settings, or a new default object when null is returned, and
            // replaces only LyricsCue before saving.
            var settings = await _settingsService.GetSettingsAsync(userId) ?? new UserSettingsDto();
            settings.LyricsCue = cueSnapshot.ToList();
            await _settingsService.SaveSettingsAsync(userId, settings);
        }
        catch (Exception ex)
        {
            // Errors are logged and not rethrown, so the loop goes on to the next pending
            // snapshot.
            _logger.LogWarning(ex, "Failed to persist lyrics cue");
        }
        finally
        {
            if (gateTaken)
            {
                _lyricsCueSaveGate.Release();
            }
        }
    }

    private async Task FlushPendingLyricsCuePersistAsync(TimeSpan timeout)
    {
        Task? pending;
        lock (_lyricsCuePersistGate)
        {
            pending = _lyricsCuePersistWorker;
        }

        if (pending is null || pending.IsCompleted)
        {
            return;
        }

        // Waits for the current worker for at most the given timeout. On timeout it only logs a
        // warning and leaves the worker running.
        var completed = await Task.WhenAny(pending, Task.Delay(timeout));
        if (!ReferenceEquals(completed, pending))
        {
            _logger.LogWarning("Timed out waiting for lyrics cue sync before shutdown.");
        }
    }

    private List<PreparedLyricsItemDto> BuildPreparedLyricsCueSnapshot()
    {
        // Songs are cloned, so later edits do not change the data being saved. An empty id gets a
        // new one on each call.
        return PreparedLyricsSongs
            .Select(item => new PreparedLyricsItemDto
            {
                QueueItemId = item.QueueItemId == Guid.Empty ? Guid.NewGuid() : item.QueueItemId,
                Song = CloneSong(item.Song)
            })
            .ToList();
    }

    private static string GetSongTitle(SongDto song)
    {
        // Blank titles show as "Untitled", and other titles are trimmed.
        return string.IsNullOrWhiteSpace(song.Title) ? "Untitled" : song.Title.Trim();
    }

    private static string MakeSongIdentityKey(SongDto song)
    {
        // A set Id gives the hyphenated "D" form. Otherwise the key is title and artist, each
        // trimmed and uppercased, so "  My Song " with no artist gives "MY SONG::".
        if (song.Id != Guid.Empty)
        {
            return song.Id.ToString("D");
        }

        return $"{NormalizeIdentityPart(song.Title)}::{NormalizeIdentityPart(song.Artist)}";
    }

    private static string NormalizeIdentityPart(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim().ToUpperInvariant();
    }

    private void OnPreparedLyricsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Raises the same four derived properties as ReindexPreparedLyrics, so counts and
        // navigation update on any collection change.
        OnPropertyChanged(nameof(HasPreparedLyrics));
        OnPropertyChanged(nameof(PreparedLyricsCountLabel));
        OnPropertyChanged(nameof(CanLoadNextPreparedLyrics));
        OnPropertyChanged(nameof(CanLoadPreviousPreparedLyrics));
    }

    private void ReindexPreparedLyrics()
    {
        // OrderNumber is 1-based, so the first entry shows 1.
        for (var i = 0; i < PreparedLyricsSongs.Count; i++)
        {
            PreparedLyricsSongs[i].OrderNumber = i + 1;
        }

        OnPropertyChanged(nameof(HasPreparedLyrics));
        OnPropertyChanged(nameof(PreparedLyricsCountLabel));
        OnPropertyChanged(nameof(CanLoadNextPreparedLyrics));
        OnPropertyChanged(nameof(CanLoadPreviousPreparedLyrics));
    }

    private void RefreshPreparedLyricsActiveState()
    {
        foreach (var item in PreparedLyricsSongs)
        {
            // A null active id matches no entry, so every entry becomes inactive.
            item.IsActive = _activePreparedLyricsItemId == item.QueueItemId;
        }
    }

    private PreparedLyricsItemViewModel? GetNextPreparedLyricsItem()
    {
        if (PreparedLyricsSongs.Count == 0)
        {
            return null;
        }

        if (_activePreparedLyricsItemId is null)
        {
            return PreparedLyricsSongs[0];
        }

        // An active id not found in the list gives -1, so nextIndex becomes 0 and the first entry
        // is returned.
        var activeIndex = PreparedLyricsSongs.Select((item, index) => new { item, index })
            .FirstOrDefault(x => x.item.QueueItemId == _activePreparedLyricsItemId)?.index ?? -1;

        var nextIndex = activeIndex + 1;
        if (nextIndex < 0 || nextIndex >= PreparedLyricsSongs.Count)
        {
            return null;
        }

        return PreparedLyricsSongs[nextIndex];
    }
}
