/*
 * Manages the stage-theme library inside the settings view model: duplicating, editing, saving,
 * favoriting, deleting and assigning presets to the verse, quote and lyrics slots. Edits go
 * through a draft (ThemeDraftName, ThemeDraftSettingsJson and a structured form rebuilt from that
 * JSON). Built-in presets are never overwritten; saving one always writes a new custom copy. Every
 * change to presets, favorites or assignments ends in RefreshThemeCollections, which stamps
 * per-preset flags and rebuilds the built-in, user and favorites lists that the library tabs show.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TelriRix.Application.DTOs;
using TelriRix.Application.Interfaces;
using TelriRix.Desktop.Models;

namespace TelriRix.Desktop.ViewModels
{
    public partial class SettingsViewModel : ObservableObject
    {
        /// <summary>
        /// Asks the service for a server-side clone named "&lt;name&gt; Copy", reloads the whole
        /// library, switches to the tab at index 2 and opens the clone in the editor. If the
        /// reloaded list does not contain the clone's id, the clone is created but no edit starts.
        /// Any failure is only logged.
        /// </summary>
        [RelayCommand]
        public async Task DuplicateThemeAsync(StageThemePresetDto preset)
        {
            if (_stageThemeService == null || preset == null)
            {
                return;
            }

            try
            {
                var userId = await GetRequiredUserIdAsync();
                var clone = await _stageThemeService.DuplicatePresetAsync(preset.Id, userId, $"{preset.Name} Copy");
                await LoadThemesAsync();
                ThemeEditorLeftTabIndex = 2;
                // The clone is looked up again in ThemePresets after the reload so the editor
                // works on the instance held in the list, not on the DTO the service returned.
                SelectedThemePreset = ThemePresets.FirstOrDefault(p => p.Id == clone.Id);
                if (SelectedThemePreset != null)
                {
                    BeginThemeEdit(SelectedThemePreset);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to duplicate theme preset {PresetId}", preset.Id);
            }
        }

        private async Task DuplicateThemeWithDraftAsync(StageThemePresetDto preset)
        {
            await DuplicateThemeWithDraftAsync(preset, raiseSavedEvent: true);
        }

        /// <summary>
        /// Saves the current draft as a brand-new custom preset with a fresh Guid, leaving the
        /// source preset untouched. The draft name is used when present (trimmed); otherwise the
        /// name falls back to "&lt;source name&gt; Copy", so "Stage Dark" becomes "Stage Dark
        /// Copy". The favorite flag is carried over from the source id.
        /// </summary>
        private async Task DuplicateThemeWithDraftAsync(StageThemePresetDto preset, bool raiseSavedEvent)
        {
            if (_stageThemeService == null)
            {
                return;
            }

            try
            {
                var userId = await GetRequiredUserIdAsync();
                var name = string.IsNullOrWhiteSpace(ThemeDraftName) ? $"{preset.Name} Copy" : ThemeDraftName.Trim();
                var cloned = await _stageThemeService.SavePresetAsync(userId, new StageThemePresetDto
                {
                    Id = Guid.NewGuid(),
                    Name = name,
                    IsBuiltIn = false,
                    IsFavorite = _favoriteThemeIds.Contains(preset.Id),
                    SettingsJson = ThemeDraftSettingsJson
                });

                var saved = cloned;
                // Any slot that pointed at the source preset is moved to the copy, so editing an
                // assigned built-in keeps the slot showing the edited version.
                if (ActiveVerseThemeId == preset.Id)
                {
                    ActiveVerseThemeId = saved.Id;
                }
                if (ActiveQuoteThemeId == preset.Id)
                {
                    ActiveQuoteThemeId = saved.Id;
                }
                if (ActiveLyricsThemeId == preset.Id)
                {
                    ActiveLyricsThemeId = saved.Id;
                }

                UpsertThemePreset(saved);
                // If the upsert did not place the saved preset in ThemePresets, the returned DTO
                // is selected directly so the selection is never left null after a successful
                // save.
                SelectedThemePreset = ThemePresets.FirstOrDefault(p => p.Id == saved.Id) ?? saved;
                IsThemeDraftDirty = false;
                // With raiseSavedEvent false (the "duplicate for editing" path) the editor stays
                // open on the new copy and no ThemeDraftSaved event fires.
                if (raiseSavedEvent)
                {
                    IsThemeEditorOpen = false;
                    ThemeDraftSaved?.Invoke(this, EventArgs.Empty);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to save built-in theme copy for preset {PresetId}", preset.Id);
            }
        }

        /// <summary>
        /// Loads a preset into the draft and opens the editor. Invalid or empty settings JSON does
        /// not block editing; the editor opens on canonical defaults and a warning is logged.
        /// </summary>
        [RelayCommand]
        public void BeginThemeEdit(StageThemePresetDto preset)
        {
            if (preset == null)
            {
                return;
            }

            ThemeEditorActionMessage = string.Empty;
            // Runs before IsThemeEditorOpen is set below, so the tab choice depends on whether the
            // editor was already open.
            ApplyThemeEditorLibraryTabSelection(preset);

            // Dirty tracking is suspended while the draft fields are filled, so loading a preset
            // is not counted as a user edit; it is re-enabled only after IsThemeDraftDirty is
            // forced back to false.
            _suppressDraftDirtyTracking = true;
            SelectedThemePreset = preset;
            ThemeDraftName = preset.Name;
            if (!string.IsNullOrWhiteSpace(preset.SettingsJson) &&
                StageThemeContract.TryParseAndNormalize(preset.SettingsJson, out _, out var canonicalSettings, out _))
            {
                // The normalized form is stored rather than the raw JSON, so later dirty checks
                // and saves compare against canonical text.
                ThemeDraftSettingsJson = canonicalSettings;
            }
            else
            {
                _logger.LogWarning("Theme preset {PresetId} had invalid settings JSON; falling back to defaults in editor", preset.Id);
                ThemeDraftSettingsJson = BuildCanonicalDefaultThemeJson();
            }
            // The structured editor fields are derived from ThemeDraftSettingsJson, so this must
            // come after the JSON is assigned.
            ParseThemeDraftJsonToStructured();
            SelectedPreviewContentType = ThemeDraftContentType;
            SelectedThemeEditorTarget = "Background";
            IsThemeDraftDirty = false;
            _suppressDraftDirtyTracking = false;
            IsThemeEditorOpen = true;
            ThemeEditorOpenRequested?.Invoke(this, preset);
        }

        /// <summary>
        /// Opens the editor with no selected preset and a default draft, showing a message that
        /// points the user to duplicating a built-in theme. Uses the same suppression order as
        /// BeginThemeEdit.
        /// </summary>
        public void BeginThemeEditorEmptyState()
        {
            ThemeEditorActionMessage = "No editable custom theme found. Duplicate a built-in theme to start editing.";
            ThemeEditorLeftTabIndex = 0;

            _suppressDraftDirtyTracking = true;
            SelectedThemePreset = null;
            ThemeDraftName = string.Empty;
            ThemeDraftSettingsJson = BuildCanonicalDefaultThemeJson();
            ParseThemeDraftJsonToStructured();
            SelectedPreviewContentType = string.Empty;
            SelectedThemeEditorTarget = "Background";
            IsThemeDraftDirty = false;
            _suppressDraftDirtyTracking = false;
            IsThemeEditorOpen = true;
        }
        /// <summary>
        /// Picks the left library tab (index 0 for the favorites bucket, 1 for built-ins). A closed
        /// editor always resets to tab 0. When the editor is open, tab 0 is kept if the preset
        /// belongs to the favorites bucket. Otherwise a built-in outside that bucket switches to
        /// tab 1, and a custom preset leaves the tab unchanged.
        /// </summary>
        private void ApplyThemeEditorLibraryTabSelection(StageThemePresetDto preset)
        {
            if (!IsThemeEditorOpen)
            {
                ThemeEditorLeftTabIndex = 0;
                return;
            }

            if (ThemeEditorLeftTabIndex == 0 && IsThemeInFavoritesBucket(preset))
            {
                return;
            }

            if (preset.IsBuiltIn && !IsThemeInFavoritesBucket(preset))
            {
                ThemeEditorLeftTabIndex = 1;
            }
        }

        /// <summary>
        /// Matches the filter RefreshThemeCollections uses for FavoriteThemePresets: a preset
        /// counts if it is starred or assigned to any of the three slots.
        /// </summary>
        private bool IsThemeInFavoritesBucket(StageThemePresetDto preset)
        {
            return _favoriteThemeIds.Contains(preset.Id)
                || ActiveVerseThemeId == preset.Id
                || ActiveQuoteThemeId == preset.Id
                || ActiveLyricsThemeId == preset.Id;
        }

        /// <summary>
        /// Closes the editor and returns the draft, zoom (100) and pan mode to their defaults under
        /// suppressed dirty tracking. SelectedThemePreset is deliberately left as it was.
        /// </summary>
        [RelayCommand]
        public void CancelThemeEdit()
        {
            _suppressDraftDirtyTracking = true;
            IsThemeEditorOpen = false;
            ThemeDraftName = string.Empty;
            ThemeDraftSettingsJson = BuildCanonicalDefaultThemeJson();
            ResetStructuredDraft();
            IsThemeDraftDirty = false;
            SelectedThemeEditorTarget = "Background";
            ThemeEditorZoomPercent = 100;
            IsThemeEditorPanMode = false;
            _suppressDraftDirtyTracking = false;
        }

        [RelayCommand]
        public async Task SaveThemeDraftAsync()
        {
            await SaveThemeDraftCoreAsync(raiseSavedEvent: true);
        }

        /// <summary>
        /// Only acts on a built-in selection. It writes the current draft as a new custom copy and
        /// keeps the editor open on that copy, then moves to tab 2. IsSavingTheme stays true for
        /// the whole duplication and is cleared even if it throws.
        /// </summary>
        [RelayCommand]
        public async Task DuplicateThemeForEditingAsync()
        {
            if (SelectedThemePreset == null || !SelectedThemePreset.IsBuiltIn)
            {
                return;
            }

            // Folds the structured editor values back into ThemeDraftSettingsJson so the copy gets
            // the latest edits.
            RebuildThemeDraftJson();
            try
            {
                IsSavingTheme = true;
                await DuplicateThemeWithDraftAsync(SelectedThemePreset, raiseSavedEvent: false);
                ThemeEditorLeftTabIndex = 2;
            }
            finally
            {
                IsSavingTheme = false;
            }
        }

        public async Task<bool> SaveThemeDraftWithoutClosingAsync()
        {
            return await SaveThemeDraftCoreAsync(raiseSavedEvent: false);
        }

        /// <summary>
        /// Shared save path; it returns false when there is no service or selection, or when the
        /// rebuilt JSON is invalid. A built-in selection is routed to DuplicateThemeWithDraftAsync
        /// and reports true once that finishes. A custom preset is saved in place under its
        /// existing id, and a blank draft name keeps the current name.
        /// </summary>
        private async Task<bool> SaveThemeDraftCoreAsync(bool raiseSavedEvent)
        {
            if (_stageThemeService == null || SelectedThemePreset == null)
            {
                return false;
            }

            // The id is captured up front because the selection may be replaced during the save,
            // and the catch block still needs it for logging.
            var presetId = SelectedThemePreset.Id;

            if (SelectedThemePreset.IsBuiltIn)
            {
                RebuildThemeDraftJson();
                await DuplicateThemeWithDraftAsync(SelectedThemePreset, raiseSavedEvent);
                ThemeEditorLeftTabIndex = 2;
                return true;
            }

            RebuildThemeDraftJson();
            // Validation happens after the rebuild, so it checks exactly the JSON that would be
            // sent.
            if (!IsValidJson(ThemeDraftSettingsJson))
            {
                return false;
            }

            try
            {
                // IsSavingTheme is set only on the custom-preset path; the finally block clears it
                // on success, failure or exception.
                IsSavingTheme = true;
                var userId = await GetRequiredUserIdAsync();
                var updated = new StageThemePresetDto
                {
                    Id = presetId,
                    Name = string.IsNullOrWhiteSpace(ThemeDraftName) ? SelectedThemePreset.Name : ThemeDraftName.Trim(),
                    IsBuiltIn = false,
                    SettingsJson = ThemeDraftSettingsJson
                };

                var saved = await _stageThemeService.SavePresetAsync(userId, updated);
                UpsertThemePreset(saved);
                SelectedThemePreset = ThemePresets.FirstOrDefault(p => p.Id == saved.Id) ?? saved;
                IsThemeDraftDirty = false;
                if (raiseSavedEvent)
                {
                    IsThemeEditorOpen = false;

                    ThemeDraftSaved?.Invoke(this, EventArgs.Empty);
                }

                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to save theme draft for preset {PresetId}", presetId);
                return false;
            }
            finally
            {
                IsSavingTheme = false;
            }
        }

        /// <summary>
        /// Inserts or replaces a preset in ThemePresets by id, then rebuilds the filtered lists and
        /// re-announces the three slot selections. IsLoadingThemes is held true during the update
        /// and then restored to its prior value, not to false, so a call made during a load leaves
        /// that load's flag intact.
        /// </summary>
        private void UpsertThemePreset(StageThemePresetDto preset)
        {
            var wasLoading = IsLoadingThemes;
            IsLoadingThemes = true;
            try
            {
                // Replacement keeps the list position: if the preset with the same id sits at
                // index 3, the new instance goes into index 3. Otherwise it is appended at the
                // end.
                void Upsert(System.Collections.ObjectModel.ObservableCollection<StageThemePresetDto> collection, StageThemePresetDto value)
                {
                    var existing = collection.FirstOrDefault(p => p.Id == value.Id);
                    if (existing != null)
                    {
                        var index = collection.IndexOf(existing);
                        if (index >= 0)
                        {
                            collection[index] = value;
                        }
                        return;
                    }

                    collection.Add(value);
                }

                Upsert(ThemePresets, preset);
                RefreshThemeCollections();
                OnPropertyChanged(nameof(SelectedVerseThemePreset));
                OnPropertyChanged(nameof(SelectedQuoteThemePreset));
                OnPropertyChanged(nameof(SelectedLyricsThemePreset));
            }
            finally
            {
                IsLoadingThemes = wasLoading;
            }
        }

        /// <summary>
        /// Updates the favorite set optimistically and refreshes the lists at once, then persists.
        /// On any failure the toggle is reversed and the lists refreshed again, so memory and
        /// storage stay in step.
        /// </summary>
        [RelayCommand]
        public async Task ToggleThemeFavoriteAsync(StageThemePresetDto preset)
        {
            if (preset == null)
            {
                return;
            }

            var wasFavorite = _favoriteThemeIds.Contains(preset.Id);
            if (wasFavorite)
            {
                _favoriteThemeIds.Remove(preset.Id);
            }
            else
            {
                _favoriteThemeIds.Add(preset.Id);
            }

            RefreshThemeCollections();

            try
            {
                var userId = await GetRequiredUserIdAsync();
                // Fresh settings are fetched before writing, so only FavoriteThemeIds is replaced.
                // A missing settings record starts from a new UserSettingsDto.
                var settings = await _settingsService.GetSettingsAsync(userId) ?? new UserSettingsDto();
                // Ids are written in sorted order, so the same set always persists identically.
                settings.FavoriteThemeIds = _favoriteThemeIds.OrderBy(id => id).ToList();
                await _settingsService.SaveSettingsAsync(userId, settings);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to persist favorite theme toggle for preset {PresetId}", preset.Id);
                if (wasFavorite)
                {
                    _favoriteThemeIds.Add(preset.Id);
                }
                else
                {
                    _favoriteThemeIds.Remove(preset.Id);
                }
                RefreshThemeCollections();
            }
        }

        /// <summary>
        /// Does not delete; it only stages the preset and shows the confirmation. Built-in presets
        /// and null input are ignored.
        /// </summary>
        [RelayCommand]
        public async Task DeleteThemeAsync(StageThemePresetDto preset)
        {
            if (_stageThemeService == null || preset == null || preset.IsBuiltIn)
            {
                return;
            }

            ThemePresetPendingDelete = preset;
            ShowDeleteThemeConfirm = true;
        }

        [RelayCommand]
        public void CancelDeleteThemeConfirm()
        {
            ShowDeleteThemeConfirm = false;
            ThemePresetPendingDelete = null;
        }

        /// <summary>
        /// Re-checks the staged preset, since the confirmation may be answered after state has
        /// changed. The finally block closes the dialog and clears the staged preset whether
        /// deletion succeeds or fails.
        /// </summary>
        [RelayCommand]
        public async Task ConfirmDeleteThemeAsync()
        {
            if (_stageThemeService == null || ThemePresetPendingDelete == null || ThemePresetPendingDelete.IsBuiltIn)
            {
                return;
            }

            var preset = ThemePresetPendingDelete;
            // Captured before the reload, because SelectedThemePreset may no longer match the
            // deleted id afterwards.
            var wasEditingDeletedTheme = SelectedThemePreset?.Id == preset.Id;

            try
            {
                var userId = await GetRequiredUserIdAsync();
                await _stageThemeService.DeletePresetAsync(preset.Id, userId);
                // Slots pointing at the deleted preset are cleared to null, not redirected, and
                // the favorite entry is dropped before SaveAsync persists settings.
                if (ActiveVerseThemeId == preset.Id)
                {
                    ActiveVerseThemeId = null;
                }
                if (ActiveQuoteThemeId == preset.Id)
                {
                    ActiveQuoteThemeId = null;
                }
                if (ActiveLyricsThemeId == preset.Id)
                {
                    ActiveLyricsThemeId = null;
                }
                _favoriteThemeIds.Remove(preset.Id);
                await SaveAsync();
                await LoadThemesAsync();

                if (!wasEditingDeletedTheme)
                {
                    return;
                }

                // When the deleted theme was open in the editor, editing moves to the first custom
                // preset, else the first preset of any kind. If the library is empty, the editor
                // is closed instead.
                var fallback = ThemePresets.FirstOrDefault(p => !p.IsBuiltIn) ?? ThemePresets.FirstOrDefault();
                if (fallback == null)
                {
                    CancelThemeEdit();
                    return;
                }

                BeginThemeEdit(fallback);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to delete theme preset {PresetId}", preset.Id);
            }
            finally
            {
                ShowDeleteThemeConfirm = false;
                ThemePresetPendingDelete = null;
            }
        }

        /// <summary>
        /// Reassigning the theme already in the verse slot still marks assignments dirty, queues a
        /// save, raises ThemeSelectionChanged and refreshes the lists, so repeating the choice
        /// re-applies it. A different theme only has its id stored here.
        /// </summary>
        [RelayCommand]
        public void AssignThemeToVerse(StageThemePresetDto preset)
        {
            if (preset == null)
            {
                return;
            }

            if (ActiveVerseThemeId == preset.Id)
            {
                MarkThemeAssignmentsDirty();
                QueueThemeAssignmentSave();
                ThemeSelectionChanged?.Invoke(this, EventArgs.Empty);
                RefreshThemeCollections();
                OnPropertyChanged(nameof(SelectedVerseThemePreset));
                return;
            }

            ActiveVerseThemeId = preset.Id;
        }

        /// <summary>
        /// Same repeat-assignment handling as AssignThemeToVerse, for the quote slot.
        /// </summary>
        [RelayCommand]
        public void AssignThemeToQuote(StageThemePresetDto preset)
        {
            if (preset == null)
            {
                return;
            }

            if (ActiveQuoteThemeId == preset.Id)
            {
                MarkThemeAssignmentsDirty();
                QueueThemeAssignmentSave();
                ThemeSelectionChanged?.Invoke(this, EventArgs.Empty);
                RefreshThemeCollections();
                OnPropertyChanged(nameof(SelectedQuoteThemePreset));
                return;
            }

            ActiveQuoteThemeId = preset.Id;
        }

        /// <summary>
        /// Same repeat-assignment handling as AssignThemeToVerse, for the lyrics slot.
        /// </summary>
        [RelayCommand]
        public void AssignThemeToLyrics(StageThemePresetDto preset)
        {
            if (preset == null)
            {
                return;
            }

            if (ActiveLyricsThemeId == preset.Id)
            {
                MarkThemeAssignmentsDirty();
                QueueThemeAssignmentSave();
                ThemeSelectionChanged?.Invoke(this, EventArgs.Empty);
                RefreshThemeCollections();
                OnPropertyChanged(nameof(SelectedLyricsThemePreset));
                return;
            }

            ActiveLyricsThemeId = preset.Id;
        }

        /// <summary>
        /// Repoints any slot whose id is set but no longer in ThemePresets to the first preset in
        /// the list. Slots that are null stay null. With an empty library nothing changes.
        /// </summary>
        private void EnsureThemeAssignmentsHaveFallbacks()
        {
            var fallback = ThemePresets.FirstOrDefault()?.Id;
            if (fallback == null)
            {
                return;
            }

            if (ActiveVerseThemeId.HasValue && ThemePresets.All(p => p.Id != ActiveVerseThemeId.Value))
            {
                ActiveVerseThemeId = fallback;
            }

            if (ActiveQuoteThemeId.HasValue && ThemePresets.All(p => p.Id != ActiveQuoteThemeId.Value))
            {
                ActiveQuoteThemeId = fallback;
            }

            if (ActiveLyricsThemeId.HasValue && ThemePresets.All(p => p.Id != ActiveLyricsThemeId.Value))
            {
                ActiveLyricsThemeId = fallback;
            }
        }

        public bool IsThemeFavorite(StageThemePresetDto preset)
        {
            return preset != null && _favoriteThemeIds.Contains(preset.Id);
        }

        /// <summary>
        /// Builds the empty-stage background from the current settings fields. A whitespace image
        /// path becomes null, so the mapper sees "no image" rather than a blank path.
        /// </summary>
        private StageCanvasState BuildEmptyStageBackgroundPreviewState()
        {
            return StageCanvasStateMapper.EmptyBackgroundFromSettings(new UserSettingsDto
            {
                EmptyStageBackgroundMode = EmptyStageBackgroundMode,
                EmptyStageBackgroundImagePath = string.IsNullOrWhiteSpace(EmptyStageBackgroundImagePath) ? null : EmptyStageBackgroundImagePath,
                StageEmptyColorHex = EmptyStageBackgroundColorHex,
                EmptyStageBackgroundGradientStartHex = EmptyStageBackgroundGradientStartHex,
                EmptyStageBackgroundGradientEndHex = EmptyStageBackgroundGradientEndHex,
                EmptyStageBackgroundGradientDirection = EmptyStageBackgroundGradientDirection
            });
        }

        /// <summary>
        /// Pushes the empty-stage background into the preview converter's shared static state, then
        /// rebuilds the preset lists.
        /// </summary>
        private void UpdateThemePreviewFallbackBackground()
        {
            TelriRix.Desktop.Converters.ThemePresetPreviewStateConverter.SetStageFallbackBackground(
                BuildEmptyStageBackgroundPreviewState());
            RefreshThemeCollections();
        }

        /// <summary>
        /// First stamps each preset with its favorite, editor-active and slot-assignment flags from
        /// the current ids, then fills three lists from one sorted pass. The order is built-ins
        /// first, then name, ignoring case. A preset can appear both in its built-in or user list
        /// and in the favorites list. The favorites list shows starred or assigned built-ins ahead
        /// of custom ones.
        /// </summary>
        private void RefreshThemeCollections()
        {
            foreach (var preset in ThemePresets)
            {
                preset.IsFavorite = _favoriteThemeIds.Contains(preset.Id);
                preset.IsEditorActive = SelectedThemePreset?.Id == preset.Id;
                preset.IsAssignedToVerse = ActiveVerseThemeId == preset.Id;
                preset.IsAssignedToQuote = ActiveQuoteThemeId == preset.Id;
                preset.IsAssignedToLyrics = ActiveLyricsThemeId == preset.Id;
            }

            var sortedPresets = ThemePresets
                .OrderBy(p => p.IsBuiltIn ? 0 : 1)
                .ThenBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // The query is trimmed once, so "  blue " matches a preset named "Deep Blue".
            var query = ThemeSearchQuery?.Trim() ?? string.Empty;

            BuiltInThemePresets.Clear();
            foreach (var item in sortedPresets.Where(p => p.IsBuiltIn && IsThemeSearchMatch(p, query)))
            {
                BuiltInThemePresets.Add(item);
            }

            UserThemePresets.Clear();
            foreach (var item in sortedPresets.Where(p => !p.IsBuiltIn && IsThemeSearchMatch(p, query)))
            {
                UserThemePresets.Add(item);
            }

            FavoriteThemePresets.Clear();
            foreach (var item in sortedPresets.Where(p => (p.IsFavorite || p.IsAssignedToVerse || p.IsAssignedToQuote || p.IsAssignedToLyrics) && IsThemeSearchMatch(p, query)))
            {
                FavoriteThemePresets.Add(item);
            }
        }

        /// <summary>
        /// An empty or whitespace query matches every preset; otherwise it is a case-insensitive
        /// ordinal substring test on the name.
        /// </summary>
        private static bool IsThemeSearchMatch(StageThemePresetDto preset, string query)
        {
            if (string.IsNullOrWhiteSpace(query))
            {
                return true;
            }

            return preset.Name.Contains(query, StringComparison.OrdinalIgnoreCase);
        }
    }
}
