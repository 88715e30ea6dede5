/*
 * Lists, selects and reloads Bible versions, tracks pins on pending and approved items, switches
 * tabs, edits quote drafts, and searches or formats song lyrics for this live-cast view model.
 * LoadAvailableVersionsAsync merges local SQLite versions with cloud versions, then posts to the
 * UI thread to repopulate AvailableVersions, repair the selected version and reload the chapter
 * only when the selection changed. Pins for pending and approved items are string keys held in
 * sets, not flags on the items, while quote drafts carry their own IsPinned flag. The lyrics
 * search, preview and paste commands share IsLyricsSearching as an overlap guard that is always
 * reset in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using TelriRix.Application.DTOs;
using TelriRix.Application.Interfaces;
using TelriRix.Domain.Entities;
using TelriRix.Infrastructure.Data;
using TelriRix.Infrastructure.Services;
using TelriRix.Desktop;
using TelriRix.Desktop.Services;
using TelriRix.Desktop.Views;

namespace TelriRix.Desktop.ViewModels;

public partial class LiveCastViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Builds the version list in two phases: data is gathered on the calling context, and the
    /// collection and selection are changed only inside the posted UI callback. Failures while
    /// gathering are logged and leave the current list untouched.
    /// </summary>
    private async Task LoadAvailableVersionsAsync()
    {
        try
        {
            _logger.LogDebug("Loading available Bible versions...");
            _logger.LogDebug("CloudApiClient available: {CloudApiClientAvailable}", _cloudApiClient != null);
            _logger.LogDebug("AuthGuardService available: {AuthGuardServiceAvailable}", _authGuardService != null);
            if (_authGuardService != null)
            {
                _logger.LogDebug("Cloud allowed: {CloudAllowed}", _authGuardService.IsCloudAllowed);
            }
            
            // Get local versions from SQLite
            var localVersions = await _sqliteBibleService.GetLocalVersionsAsync();
            _logger.LogDebug("Loaded {LocalVersionCount} local Bible versions", localVersions.Count);
            // Local entries with a blank abbreviation show their Id instead, so a version with Id
            // "WEB" and no abbreviation is labelled "WEB".
            var localDtos = localVersions.Select(v => new BibleVersionDto
            {
                Id = v.Id,
                Name = v.Name,
                Abbreviation = string.IsNullOrWhiteSpace(v.Abbreviation) ? v.Id : v.Abbreviation,
                Language = v.Language,
                IsLocal = true
            }).ToList();

            // Get cloud versions if a cloud client is available and cloud access is allowed
            var canFetchCloud = _cloudApiClient != null && (_authGuardService == null || _authGuardService.IsCloudAllowed);
            _logger.LogDebug("Can fetch cloud versions: {CanFetch}", canFetchCloud);
            IReadOnlyList<BibleVersionDto> cloudDtos = Array.Empty<BibleVersionDto>();
            // With no auth guard injected, cloud versions are fetched whenever a cloud client
            // exists; with a guard, IsCloudAllowed must also be true.
            if (canFetchCloud)
            {
                _logger.LogDebug("Attempting to fetch cloud Bible versions...");
                var cloud = await _cloudApiClient!.GetCloudBibleVersionsAsync();
                // A null cloud response is treated as an empty list so the counts and the merge
                // loop below work unchanged.
                cloudDtos = cloud ?? new List<BibleVersionDto>();
                _logger.LogDebug("Fetched {CloudVersionCount} cloud Bible versions", cloudDtos.Count);
            }
            
            // Merge, preferring local versions (deduplicate by ID)
            var versions = new List<BibleVersionDto>(localDtos.Count + cloudDtos.Count);
            // The set compares Ids case-insensitively and local entries are added first, so a
            // local "kjv" hides a cloud "KJV" and only the local one is kept.
            var versionIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var local in localDtos)
            {
                if (versionIds.Add(local.Id))
                {
                    versions.Add(local);
                }
            }

            foreach (var cloudVersion in cloudDtos)
            {
                // Cloud entries with a blank Id are dropped; local entries are not checked this
                // way.
                if (!string.IsNullOrWhiteSpace(cloudVersion.Id) && versionIds.Add(cloudVersion.Id))
                {
                    // Cloud entries are copied into new DTOs so the abbreviation fallback and
                    // IsLocal = false are applied; License is carried only for cloud entries.
                    versions.Add(new BibleVersionDto
                    {
                        Id = cloudVersion.Id,
                        Name = cloudVersion.Name,
                        Abbreviation = string.IsNullOrWhiteSpace(cloudVersion.Abbreviation) ? cloudVersion.Id : cloudVersion.Abbreviation,
                        Language = cloudVersion.Language,
                        License = cloudVersion.License,
                        IsLocal = false
                    });
                }
            }
            
            // Update UI on dispatcher thread
            Dispatcher.UIThread.Post(async () =>
            {
                // Counted before Clear so the check below can tell that cloud versions were shown
                // before this reload.
                int previousCloudCount = AvailableVersions.Count(v => !v.IsLocal);
                AvailableVersions.Clear();
                foreach (var version in versions)
                {
                    AvailableVersions.Add(version);
                }

                // These notifications let bindings that derive from the list, such as the selected
                // version and the cloud latency hint, re-evaluate after the repopulate.
                OnPropertyChanged(nameof(AvailableVersions));
                OnPropertyChanged(nameof(SelectedAvailableVersion));
                OnPropertyChanged(nameof(IsSelectedBibleVersionCloud));
                OnPropertyChanged(nameof(SelectedBibleVersionLatencyHint));
                _logger.LogDebug("Bible versions loaded. local={LocalCount} cloud={CloudCount} total={TotalCount}",
                    localDtos.Count,
                    cloudDtos.Count,
                    AvailableVersions.Count);

                // The offline message appears only when cloud actions are disabled, the old list
                // had cloud entries and this fetch returned none, for example 3 cloud versions
                // before and 0 now.
                if (!IsCloudActionsEnabled && previousCloudCount > 0 && cloudDtos.Count == 0)
                {
                    StatusMessage = "Offline mode active: showing local Bible versions only.";
                    if (IsAuthStatusBannerVisible && _authGuardService?.IsLocalOnlyMode == true)
                    {
                        AuthStatusBannerText = OfflineLocalBibleBannerMessage;
                    }
                }
                
                // With an empty list the selection is left as it is and no chapter load happens.
                if (AvailableVersions.Count == 0)
                {
                    _logger.LogWarning("No available Bible versions after populate!");
                    return;
                }
                
                // Auto-load chapter after versions are populated
                bool versionWasUpdated = false;
                
                // When nothing is selected yet, a version whose Abbreviation or Id is "KJV" is
                // preferred, and the first entry is used otherwise.
                if (string.IsNullOrWhiteSpace(SelectedVersionId))
                {
                    // No version selected yet, select KJV
                    var kjv = AvailableVersions.FirstOrDefault(v =>
                        string.Equals(v.Abbreviation, "KJV", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(v.Id, "KJV", StringComparison.OrdinalIgnoreCase))
                        ?? AvailableVersions.First();
                    SelectedVersionId = kjv.Id;
                    OnPropertyChanged(nameof(SelectedAvailableVersion));
                    BibleVersionLabel = kjv.Abbreviation;
                    versionWasUpdated = true;
                    _logger.LogDebug("Selected default Bible version: {VersionId} ({Abbreviation})", kjv.Id, kjv.Abbreviation);
                }
                else
                {
                    // Version already selected, ensure label is updated
                    var currentVersion = AvailableVersions.FirstOrDefault(v =>
                        string.Equals(v.Id, SelectedVersionId, StringComparison.OrdinalIgnoreCase));
                    // When the saved selection is still present, only the label is refreshed and
                    // versionWasUpdated stays false, so no chapter reload follows.
                    if (currentVersion != null)
                    {
                        BibleVersionLabel = currentVersion.Abbreviation;
                    }
                    else
                    {
                        _logger.LogWarning("Current version not found in AvailableVersions: {Id}", SelectedVersionId);
                        // A vanished selection falls back to the first local version, or to the
                        // first entry if none is local.
                        var fallback = AvailableVersions.FirstOrDefault(v => v.IsLocal)
                            ?? AvailableVersions.First();
                        SelectedVersionId = fallback.Id;
                        BibleVersionLabel = string.IsNullOrWhiteSpace(fallback.Abbreviation)
                            ? fallback.Id
                            : fallback.Abbreviation;
                        StatusMessage = "Selected Bible version is unavailable offline. Switched to a local version.";
                        if (IsAuthStatusBannerVisible && _authGuardService?.IsLocalOnlyMode == true)
                        {
                            AuthStatusBannerText = OfflineLocalBibleBannerMessage;
                        }
                        OnPropertyChanged(nameof(SelectedAvailableVersion));
                        versionWasUpdated = true;
                    }
                }
                
                // Load chapter once after version selection is complete
                if (versionWasUpdated)
                {
                    // The chapter is reloaded once and only when this callback changed
                    // SelectedVersionId, using the current book and chapter.
                    await LoadChapterAsync(CurrentBookId, CurrentChapter);
                }
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load available Bible versions");
        }
    }

    [RelayCommand]
    private async Task SelectVersionAsync(string versionId)
    {
        // Reselecting the current version, compared case-insensitively, does nothing and does not
        // reload the chapter.
        if (string.Equals(SelectedVersionId, versionId, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        var selectedVersion = AvailableVersions.FirstOrDefault(v =>
            string.Equals(v.Id, versionId, StringComparison.OrdinalIgnoreCase));

        // A cloud version is refused while cloud actions are disabled, and the version list is
        // reloaded without awaiting so cloud entries can drop out. An Id not found in the list
        // passes this check.
        if (selectedVersion is { IsLocal: false } && !IsCloudActionsEnabled)
        {
            StatusMessage = "Cloud Bible versions are unavailable while offline. Select a local version.";
            if (IsAuthStatusBannerVisible && _authGuardService?.IsLocalOnlyMode == true)
            {
                AuthStatusBannerText = OfflineLocalBibleBannerMessage;
            }
            _ = LoadAvailableVersionsAsync();
            return;
        }

        // The selected verse number is captured before switching so the chapter reload can try to
        // select the same verse in the new version.
        var preferredVerse = SelectedVerse?.Verse;
        SelectedVersionId = versionId;

        // Always update label from latest AvailableVersions data
        var version = AvailableVersions.FirstOrDefault(v =>
            string.Equals(v.Id, versionId, StringComparison.OrdinalIgnoreCase));
        if (version != null)
        {
            // A blank abbreviation falls back to the Id, matching how the list entries were built.
            var newAbbreviation = string.IsNullOrWhiteSpace(version.Abbreviation) ? version.Id : version.Abbreviation;
            BibleVersionLabel = newAbbreviation;
            var versionType = version.IsLocal ? "local" : "cloud";
            _logger.LogDebug("Selected {VersionType} Bible version: {VersionId} (Abbreviation: {Abbreviation})",
                versionType, version.Id, newAbbreviation);
        }
        else
        {
            _logger.LogWarning("SelectVersionAsync: Version ID '{VersionId}' not found in {Count} available versions", versionId, AvailableVersions.Count);
        }

        await LoadChapterAsync(CurrentBookId, CurrentChapter, preferredVerse);
    }

    /// <summary>
    /// Picks the verse to select after a chapter load: requestedVerse 5 returns verse 5 when
    /// present, while a missing, zero or absent number returns the lowest-numbered verse. An empty
    /// chapter returns null.
    /// </summary>
    private BibleVerseItemVm? ResolvePreferredChapterSelection(int? requestedVerse)
    {
        if (ChapterVerses.Count == 0)
        {
            return null;
        }

        if (requestedVerse.HasValue && requestedVerse.Value > 0)
        {
            var matchingVerse = ChapterVerses.FirstOrDefault(v => v.Verse == requestedVerse.Value);
            if (matchingVerse != null)
            {
                return matchingVerse;
            }
        }

        return ChapterVerses.OrderBy(v => v.Verse).FirstOrDefault();
    }

    /// <summary>
    /// Pending keys depend only on the item type and its AddedAt ticks, not on its content. Any
    /// other subtype falls back to its hash code.
    /// </summary>
    private static string GetPendingKey(PendingItem item) => item switch
    {
        PendingVerseItem pv => $"verse-p:{pv.AddedAt.Ticks}",
        PendingQuoteItem pq => $"quote-p:{pq.AddedAt.Ticks}",
        _ => item.GetHashCode().ToString()
    };

    /// <summary>
    /// A verse key joins Reference and VersionId, so the same reference pinned in two versions
    /// gives two separate pins.
    /// </summary>
    private static string GetApprovedKey(BibleVerse verse) => $"{verse.Reference}:{verse.VersionId}";

    private static string GetApprovedKey(Quote quote) => $"quote:{quote.Id}";

    public bool IsPendingPinned(PendingItem item) => _pinnedPendingItemKeys.Contains(GetPendingKey(item));

    public bool IsApprovedPinned(BibleVerse verse) => _pinnedApprovedItemKeys.Contains(GetApprovedKey(verse));

    public bool IsApprovedPinned(Quote quote) => _pinnedApprovedItemKeys.Contains(GetApprovedKey(quote));

    [RelayCommand]
    private void TogglePendingPin(PendingItem item)
    {
        // Remove returns false when the key was absent, so a single call either unpins or, on
        // false, pins.
        var key = GetPendingKey(item);
        if (!_pinnedPendingItemKeys.Remove(key))
        {
            _pinnedPendingItemKeys.Add(key);
        }

        // Raising PendingItems makes bound views ask IsPendingPinned again, since the pin lives in
        // the key set and not on the item.
        OnPropertyChanged(nameof(PendingItems));
    }

    [RelayCommand]
    private void ToggleApprovedPin(BibleVerse verse)
    {
        var key = GetApprovedKey(verse);
        if (!_pinnedApprovedItemKeys.Remove(key))
        {
            _pinnedApprovedItemKeys.Add(key);
        }

        // Approved pins affect ordering, so the order is rebuilt before both staged lists are
        // announced.
        RebuildApprovedOrder();
        OnPropertyChanged(nameof(StagedVerses));
        OnPropertyChanged(nameof(StagedQuotes));
    }

    [RelayCommand]
    private void ToggleApprovedQuotePin(Quote quote)
    {
        var key = GetApprovedKey(quote);
        if (!_pinnedApprovedItemKeys.Remove(key))
        {
            _pinnedApprovedItemKeys.Add(key);
        }

        OnPropertyChanged(nameof(StagedQuotes));
        RebuildApprovedOrder();
    }

    [RelayCommand]
    private void ClearPending()
    {
        // Pinned items are captured before clearing and then re-added in their original order.
        var pinned = PendingItems.Where(IsPendingPinned).ToList();
        PendingItems.Clear();
        _pendingVerseKeys.Clear();

        foreach (var item in pinned)
        {
            PendingItems.Add(item);
            if (item is PendingVerseItem verseItem)
            {
                // The pending verse key set is rebuilt from the survivors so it holds keys only
                // for verse items still in the list.
                _pendingVerseKeys.Add(MakePendingVerseKey(verseItem.Verse));
            }
        }
    }

    [RelayCommand]
    private void SwitchToBibleTab()
    {
        // The three tab flags are kept mutually exclusive. Only the quotes and lyrics tabs refresh
        // the search flyout state.
        IsBibleTabActive = true;
        IsQuotesTabActive = false;
        IsLyricsTabActive = false;
    }

    [RelayCommand]
    private void SwitchToQuotesTab()
    {
        IsBibleTabActive = false;
        IsQuotesTabActive = true;
        IsLyricsTabActive = false;
        UpdateSearchFlyoutState();
    }

    [RelayCommand]
    private void SwitchToLyricsTab()
    {
        IsBibleTabActive = false;
        IsQuotesTabActive = false;
        IsLyricsTabActive = true;
        UpdateSearchFlyoutState();
    }

    [RelayCommand]
    private void ShowAddQuoteDraftForm()
    {
        // Opening the add form always starts from empty inputs and unpinned, then refreshes
        // whether the title can be saved as the default.
        IsAddingQuoteDraft = true;
        QuoteDraftTitleInput = string.Empty;
        QuoteDraftTextInput = string.Empty;
        IsAddQuoteDraftPinned = false;
        RefreshCanSaveAddQuoteTitleAsDefault();
    }

    [RelayCommand]
    private void SaveQuoteDraftInput()
    {
        // The title goes through ResolveQuoteTitle, while the text is trimmed, and blank text
        // aborts without closing the form.
        var title = ResolveQuoteTitle(QuoteDraftTitleInput);
        var text = (QuoteDraftTextInput ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        // New drafts go to the top of the list and keep the pin state chosen in the form. The form
        // is then closed and reset through CancelQuoteDraftEdit.
        QuoteDrafts.Insert(0, new QuoteDraftItemViewModel(new Quote { Title = title, Text = text }) { IsPinned = IsAddQuoteDraftPinned });
        CancelQuoteDraftEdit();
        MarkActivity();
    }

    [RelayCommand]
    private void CancelQuoteDraftEdit()
    {
        IsAddingQuoteDraft = false;
        QuoteDraftTitleInput = string.Empty;
        QuoteDraftTextInput = string.Empty;
        IsAddQuoteDraftPinned = false;
        CanSaveAddQuoteTitleAsDefault = false;
    }

    [RelayCommand]
    private void ToggleAddQuoteDraftPin()
    {
        IsAddQuoteDraftPinned = !IsAddQuoteDraftPinned;
    }

    [RelayCommand]
    private void StartQuoteDraftCardEdit(QuoteDraftItemViewModel quoteVm)
    {
        // Only one card edits at a time: all others leave edit mode first, and the add form is
        // closed.
        foreach (var other in QuoteDrafts)
        {
            other.IsEditing = false;
        }

        quoteVm.IsEditing = true;
        // The edit fields are seeded from the committed quote, so earlier unsaved edits are
        // discarded.
        quoteVm.DraftTitle = quoteVm.Quote.Title;
        quoteVm.DraftText = quoteVm.Quote.Text;
        quoteVm.DefaultTitleReference = Settings.QuoteDefaultTitle ?? string.Empty;
        IsAddingQuoteDraft = false;
    }

    [RelayCommand]
    private void SaveQuoteDraftCardEdit(QuoteDraftItemViewModel quoteVm)
    {
        var title = ResolveQuoteTitle(quoteVm.DraftTitle);
        // Blank edited text keeps the old text, so a saved edit never empties a card. The quote is
        // replaced by a copy built with a `with` expression rather than changed in place.
        var text = string.IsNullOrWhiteSpace(quoteVm.DraftText) ? quoteVm.Quote.Text : quoteVm.DraftText.Trim();
        quoteVm.Quote = quoteVm.Quote with { Title = title, Text = text };
        quoteVm.IsEditing = false;
        MarkActivity();
    }

    [RelayCommand]
    private void CancelQuoteDraftCardEdit(QuoteDraftItemViewModel quoteVm)
    {
        // Cancel restores the edit fields from the committed quote and refreshes the default title
        // reference from settings.
        quoteVm.DraftTitle = quoteVm.Quote.Title;
        quoteVm.DraftText = quoteVm.Quote.Text;
        quoteVm.IsEditing = false;
        quoteVm.DefaultTitleReference = Settings.QuoteDefaultTitle ?? string.Empty;
    }

    [RelayCommand]
    private void DeleteQuoteDraft(QuoteDraftItemViewModel quoteVm)
    {
        QuoteDrafts.Remove(quoteVm);
        MarkActivity();
    }

    [RelayCommand]
    private void ToggleQuoteDraftPin(QuoteDraftItemViewModel quoteVm)
    {
        quoteVm.IsPinned = !quoteVm.IsPinned;
    }

    [RelayCommand]
    private void ClearQuoteDrafts()
    {
        // Pinned drafts survive a clear, in their original relative order.
        var pinned = QuoteDrafts.Where(q => q.IsPinned).ToList();
        QuoteDrafts.Clear();
        foreach (var item in pinned)
        {
            QuoteDrafts.Add(item);
        }
    }

    [RelayCommand]
    private void SendQuoteDraftToStage(QuoteDraftItemViewModel quoteVm)
    {
        // A collapsed copy is staged; the draft's own Quote keeps its IsCollapsed value.
        SendQuoteToStage(quoteVm.Quote with { IsCollapsed = true });
        MarkActivity();
    }

    [RelayCommand]
    private async Task SearchLyricsAsync()
    {
        // A blank query or a search already running returns at once, so overlapping searches
        // cannot start.
        if (string.IsNullOrWhiteSpace(LyricsQuery) || IsLyricsSearching)
        {
            return;
        }

        IsLyricsSearching = true;
        LyricsResult = null;
        LyricsErrorMessage = string.Empty;

        try
        {
            var resultDto = await _lyricsService.SearchAsync(LyricsQuery.Trim());
            LyricsResult = resultDto;

            if (LyricsResult is null)
            {
                LyricsErrorMessage = "Song not found. Try another query or paste lyrics.";
                return;
            }

            // Active and staged section and line positions, the staged song identity and the trail
            // context are all reset before the new song is assigned, so old positions are not
            // applied to it. Display preferences are applied after ActiveLyricsSong is set.
            var song = MapLyricsResultToSong(LyricsResult);
            ActiveLyricsSectionOrder = null;
            ActiveLyricsLineIndex = null;
            StagedLyricsSectionOrder = null;
            StagedLyricsLineIndex = null;
            _currentStagedLyricsSongIdentity = null;
            ClearStagedLyricsTrailContext();
            ActiveLyricsSong = song;
            ApplyLyricsDisplayPreferencesForActiveSong();
            IsLyricsEditing = false;
            ShowLyricsDeleteConfirm = false;
            MarkActivity();
            return;
        }
        catch (Exception ex)
        {
            // Only the query length is logged, not its text.
            _logger.LogError(ex, "Lyrics search failed. QueryLength={QueryLength}", LyricsQuery?.Trim().Length ?? 0);
            StatusMessage = "Lyrics search failed";
            LyricsErrorMessage = "Lyrics search failed.";
            return;
        }
        finally
        {
            IsLyricsSearching = false;
        }
    }

    [RelayCommand]
    private void StageSection(SongSectionDto section)
    {
        // Sections are staged by their Order value, not by the section object.
        StageLyricsSectionInternal(section.Order);
    }

    [RelayCommand]
    private async Task LoadLyricsLibraryAsync()
    {
        try
        {
            // If no user Id can be obtained, the failure lands in the catch and the sign-in
            // message is shown.
            var userId = await GetRequiredUserIdAsync();
            var songs = await _songLibraryService.GetLibraryAsync(userId);
            LyricsLibrarySongs.Clear();
            _lyricsLibrarySearchIndex.Clear();
            // Songs are listed newest UpdatedAt first, and the search index is rebuilt in the same
            // pass, keyed by song Id. FilteredLyricsLibrarySongs is announced by hand because it
            // depends on both.
            foreach (var song in songs.OrderByDescending(s => s.UpdatedAt))
            {
                LyricsLibrarySongs.Add(song);
                _lyricsLibrarySearchIndex[song.Id] = BuildLyricsLibrarySearchText(song);
            }
            OnPropertyChanged(nameof(FilteredLyricsLibrarySongs));
            LyricsErrorMessage = string.Empty;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load lyrics library");
            LyricsErrorMessage = "Unable to load your lyrics library right now. Please verify sign-in status.";
        }
    }

    [RelayCommand]
    private void OpenLyricsModal()
    {
        // The modal always opens in search mode with any earlier preview and error cleared.
        IsLyricsModalOpen = true;
        LyricsModalMode = "search";
        LyricsPreviewResult = null;
        LyricsPreviewDraft = null;
        LyricsErrorMessage = string.Empty;
    }

    [RelayCommand]
    private void CloseLyricsModal()
    {
        IsLyricsModalOpen = false;
        LyricsPreviewResult = null;
        LyricsPreviewDraft = null;
        LyricsErrorMessage = string.Empty;
    }

    [RelayCommand]
    private void SetLyricsModalMode(string mode)
    {
        // Any mode other than "paste", compared case-insensitively, becomes "search".
        LyricsModalMode = string.Equals(mode, "paste", StringComparison.OrdinalIgnoreCase) ? "paste" : "search";
    }

    [RelayCommand]
    private async Task SearchLyricsForPreviewAsync()
    {
        // Same guard as SearchLyricsAsync, but results go only to the preview properties and
        // ActiveLyricsSong is not touched.
        if (string.IsNullOrWhiteSpace(LyricsQuery) || IsLyricsSearching)
        {
            return;
        }

        IsLyricsSearching = true;
        LyricsPreviewResult = null;
        LyricsPreviewDraft = null;
        LyricsErrorMessage = string.Empty;

        try
        {
            var resultDto = await _lyricsService.SearchAsync(LyricsQuery.Trim());
            LyricsPreviewResult = resultDto;

            if (LyricsPreviewResult is null)
            {
                LyricsErrorMessage = "Song not found. Try another query or use paste mode.";
                return;
            }

            LyricsPreviewDraft = CreateLyricsPreviewDraft(LyricsPreviewResult);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Lyrics preview search failed. QueryLength={QueryLength}", LyricsQuery?.Trim().Length ?? 0);
            LyricsErrorMessage = "Lyrics search failed.";
        }
        finally
        {
            IsLyricsSearching = false;
        }
    }

    [RelayCommand]
    private async Task FormatPastedLyricsAsync()
    {
        if (string.IsNullOrWhiteSpace(LyricsPasteText) || IsLyricsSearching)
        {
            return;
        }

        IsLyricsSearching = true;
        LyricsPreviewResult = null;
        LyricsPreviewDraft = null;
        LyricsErrorMessage = string.Empty;

        try
        {
            // A blank title or artist is passed on as null.
            var title = string.IsNullOrWhiteSpace(LyricsPasteTitle) ? null : LyricsPasteTitle.Trim();
            var artist = string.IsNullOrWhiteSpace(LyricsPasteArtist) ? null : LyricsPasteArtist.Trim();

            // Local parsing of annotated lyrics is tried first; FormatAsync is called only when
            // that returns null.
            var manualResult = TryParseAnnotatedLyrics(LyricsPasteText.Trim(), title, artist);
            if (manualResult is not null)
            {
                LyricsPreviewResult = manualResult;
                LyricsPreviewDraft = CreateLyricsPreviewDraft(LyricsPreviewResult);
                return;
            }
            
            var resultDto = await _lyricsService.FormatAsync(LyricsPasteText.Trim(), title, artist);
            LyricsPreviewResult = resultDto;

            if (LyricsPreviewResult is null)
            {
                LyricsErrorMessage = "Could not format lyrics.";
                return;
            }

            LyricsPreviewDraft = CreateLyricsPreviewDraft(LyricsPreviewResult);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Lyrics formatting failed");
            LyricsErrorMessage = "Lyrics formatting failed.";
        }
        finally
        {
            IsLyricsSearching = false;
        }
    }
}
