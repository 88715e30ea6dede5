/*
 * Routes the live stage presentation either to a separate stage window on a chosen screen or to an
 * NDI network stream. It also loads and navigates Bible chapters and handles small staging and
 * search commands. SelectDisplayMode and ToggleSelectedDisplayMode go through OpenStageWindow and
 * ToggleNdi, which keep the two outputs apart: opening the stage window turns off a running NDI
 * capture, and enabling NDI closes a visible stage window. NDI capture follows the visible stage
 * window, or else a fallback control, and RefreshNdiState recomputes the readiness flags after
 * each change. Cloud chapter loads share a counter that drives a loading indicator, which is held
 * visible for a minimum time.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Net.Http;
using Avalonia.Threading;
using TelriRix.Desktop.Views;
using TelriRix.Desktop.Services;
using TelriRix.Desktop.Models;
using TelriRix.Application.Interfaces;
using TelriRix.Application.DTOs;
using TelriRix.Domain.Entities;
using TelriRix.Application.Configuration;
using TelriRix.Application.Scripture;
using TelriRix.Infrastructure.Services;
using Avalonia.Controls;
using Microsoft.Extensions.Logging;
using NuGet.Versioning;

namespace TelriRix.Desktop.ViewModels;

public partial class LiveCastViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Minimum time the cloud loading indicator stays up, so a fast load does not flicker it: a
    /// load that finishes after 0.4 s waits another 1.1 s before the indicator may clear.
    /// </summary>
    private static readonly TimeSpan CloudLoaderMinimumVisibleDuration = TimeSpan.FromSeconds(1.5);

    [ObservableProperty] public partial DisplayOutputMode SelectedDisplayOutputMode { get; set; } = DisplayOutputMode.Screen;

    /// <summary>
    /// Picks a replacement input that is not the current one. On macOS a likely built-in mic wins
    /// first, then the system default device, then the first other device in list order. Returns
    /// null when no other device exists.
    /// </summary>
    private static AudioInputDeviceDescriptor? ChooseFallbackInputDevice(
        IReadOnlyList<AudioInputDeviceDescriptor> devices,
        string? currentInputId)
    {
        if (OperatingSystem.IsMacOS())
        {
            var builtInMic = devices.FirstOrDefault(d =>
                IsOtherAudioInputDevice(d, currentInputId) &&
                IsLikelyBuiltInMacMic(d.Name));
            if (builtInMic is not null)
            {
                return builtInMic;
            }
        }

        var defaultDevice = devices.FirstOrDefault(d => d.IsDefault && IsOtherAudioInputDevice(d, currentInputId));
        if (defaultDevice is not null)
        {
            return defaultDevice;
        }

        return devices.FirstOrDefault(d => IsOtherAudioInputDevice(d, currentInputId));
    }

    /// <summary>
    /// Name heuristic only. Exclusions are checked before inclusions, so "MacBook Bluetooth
    /// Headset" is rejected while "MacBook Pro Microphone" is accepted. A null or blank name is
    /// rejected.
    /// </summary>
    private static bool IsLikelyBuiltInMacMic(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return false;
        }

        var normalized = name.Trim();
        if (normalized.Contains("airpods", StringComparison.OrdinalIgnoreCase) ||
            normalized.Contains("bluetooth", StringComparison.OrdinalIgnoreCase) ||
            normalized.Contains("headset", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return normalized.Contains("macbook", StringComparison.OrdinalIgnoreCase) ||
               normalized.Contains("built-in", StringComparison.OrdinalIgnoreCase) ||
               normalized.Contains("internal", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Rebuilds the target list from scratch on each call. With no window or no screens it offers a
    /// single placeholder at index 0 and only fixes a negative selection, so a stored out-of-range
    /// index survives. Otherwise labels are 1-based with resolution, e.g. "Display 2 (2560x1440)".
    /// </summary>
    public void RefreshDisplayTargets(Window window)
    {
        AvailableDisplayTargets.Clear();
        var screens = window?.Screens.All;
        if (screens == null || screens.Count == 0)
        {
            AvailableDisplayTargets.Add(new DisplayTargetOption(0, "Primary Display"));
            if (SelectedScreenIndex < 0)
            {
                SelectedScreenIndex = 0;
            }
            return;
        }

        for (var i = 0; i < screens.Count; i++)
        {
            var screen = screens[i];
            var width = screen.Bounds.Width;
            var height = screen.Bounds.Height;
            AvailableDisplayTargets.Add(new DisplayTargetOption(i, $"Display {i + 1} ({width}x{height})"));
        }

        // An invalid selection defaults to index 1, the second screen, when several exist. For
        // example, two screens with index -1 gives 1, and a single screen gives 0.
        if (SelectedScreenIndex < 0 || SelectedScreenIndex >= screens.Count)
        {
            SelectedScreenIndex = screens.Count > 1 ? 1 : 0;
        }
    }

    /// <summary>
    /// Any unrecognised resolution preset falls back to 1920x1080. Only the exact string "60"
    /// yields 60 fps; everything else yields 30. A blank stream name is replaced by the
    /// application's stage display name, and other names are trimmed.
    /// </summary>
    private NdiOutputOptions BuildNdiOutputOptions()
    {
        var (width, height) = NdiResolutionPreset switch
        {
            "720p" => (1280, 720),
            "1440p" => (2560, 1440),
            _ => (1920, 1080)
        };

        var frameRate = NdiFrameRatePreset == "60" ? 60 : 30;
        return new NdiOutputOptions(
            string.IsNullOrWhiteSpace(NdiStreamName) ? AppConstants.StageDisplayName : NdiStreamName.Trim(),
            width,
            height,
            frameRate,
            1,
            NdiTransparentEnabled);
    }

    /// <summary>
    /// Loads the existing settings, or a new DTO when none come back, and overwrites only the
    /// display fields, so other user settings are preserved. A negative screen index is stored as
    /// null. Any failure is logged at debug level and swallowed.
    /// </summary>
    private async Task SaveDisplayOutputPreferencesAsync()
    {
        try
        {
            var userId = await GetRequiredUserIdAsync();
            var settings = await _settingsService.GetSettingsAsync(userId) ?? new UserSettingsDto();
            settings.SelectedDisplayMode = SelectedDisplayOutputMode == DisplayOutputMode.Ndi ? "NDI" : "Screen";
            settings.SelectedScreenIndex = SelectedScreenIndex < 0 ? null : SelectedScreenIndex;
            settings.NdiStreamName = NdiStreamName;
            settings.NdiResolutionPreset = NdiResolutionPreset;
            settings.NdiFrameRatePreset = NdiFrameRatePreset;
            settings.NdiTransparentEnabled = NdiTransparentEnabled;
            await _settingsService.SaveSettingsAsync(userId, settings);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to save display output preferences.");
        }
    }

    /// <summary>
    /// Storing null only clears the fallback; it does not stop a capture already running. When NDI
    /// is on and available, the capture target is re-evaluated without awaiting it.
    /// </summary>
    public void SetNdiFallbackCaptureControl(Control? control)
    {
        _ndiFallbackCaptureControl = control;
        if (NdiEnabled && _ndiService is { IsAvailable: true })
        {
            _ = EnsureNdiCaptureTargetAsync();
        }
    }

    /// <summary>
    /// Target priority is the visible stage window first, then the fallback control. If neither
    /// exists nothing is started and any current capture is left as is. Options are rebuilt on
    /// every call so the current presets apply.
    /// </summary>
    private async Task EnsureNdiCaptureTargetAsync()
    {
        if (!NdiEnabled || _ndiService is not { IsAvailable: true })
        {
            return;
        }

        var options = BuildNdiOutputOptions();

        if (_stageWindow is { IsVisible: true })
        {
            await _ndiService.StartOrSwitchCaptureAsync(_stageWindow, options);
            return;
        }

        if (_ndiFallbackCaptureControl is not null)
        {
            await _ndiService.StartOrSwitchCaptureAsync(_ndiFallbackCaptureControl, options);
        }
    }

    /// <summary>
    /// Acts as a toggle for the stage window and always switches the selected mode to Screen, even
    /// when it closes the window.
    /// </summary>
    [RelayCommand]
    private void OpenStageWindow()
    {
        SelectedDisplayOutputMode = DisplayOutputMode.Screen;
        if (_stageWindow is { IsVisible: true })
        {
            _stageWindow.Close();
            IsStagePresentationModeActive = false;
            // The Closed handler also resets the window reference and NDI state; this call keeps
            // the flags current right after Close.
            RefreshNdiState();
            return;
        }

        if (_stageWindow is null || !_stageWindow.IsVisible)
        {
            // NdiEnabled is cleared before the window opens, so the NDI branch further down is
            // skipped and the new window is not captured.
            if (NdiEnabled && _ndiService is { IsRunning: true })
            {
                NdiEnabled = false;
                _ = _ndiService.StopCaptureAsync();
            }

            // A new window is created on each open; the Closed subscription is removed again in
            // OnStageWindowClosed.
            _stageWindow = new StageWindow();
            _stageWindow.Closed += OnStageWindowClosed;
            _stageWindow.ShowPresentationMode(SelectedScreenIndex < 0 ? null : SelectedScreenIndex);
            IsStagePresentationModeActive = true;

            // Re-sends current content so the new window is not blank: the staged item with its
            // type's style when both type and text exist, otherwise the current canvas state.
            if (!string.IsNullOrWhiteSpace(StagedType) && !string.IsNullOrWhiteSpace(StagedText))
            {
                var style = GetStyleForStageType(StagedType);
                PublishCurrentStagedItemWithTheme(style);
            }
            else
            {
                PublishCanvasState(CurrentStageCanvasState);
            }

            if (NdiEnabled)
            {
                _ = EnsureNdiCaptureTargetAsync();
            }

            RefreshNdiState();
        }
    }

    /// <summary>
    /// If NDI is still enabled, capture moves to the fallback control; otherwise capture stops.
    /// Clearing the reference makes the next OpenStageWindow create a fresh window.
    /// </summary>
    private void OnStageWindowClosed(object? sender, EventArgs e)
    {
        if (NdiEnabled && _ndiService is { IsAvailable: true })
        {
            _ = EnsureNdiCaptureTargetAsync();
        }
        else
        {
            _ = _ndiService?.StopCaptureAsync();
        }

        IsStagePresentationModeActive = false;
        if (_stageWindow is not null)
        {
            _stageWindow.Closed -= OnStageWindowClosed;
        }
        _stageWindow = null;
        RefreshNdiState();
    }

    /// <summary>
    /// Keeps a single editor instance: a visible editor is brought forward instead of opening a
    /// second one.
    /// </summary>
    private void OnThemeEditorOpenRequested(object? sender, StageThemePresetDto? preset)
    {
        if (_themeEditorWindow is { IsVisible: true })
        {
            _themeEditorWindow.Activate();
            return;
        }

        _themeEditorWindow = new ThemeEditorWindow(Settings);
        _themeEditorWindow.Closed += OnThemeEditorWindowClosed;
        _themeEditorWindow.Show();
    }

    private void OnThemeEditorWindowClosed(object? sender, EventArgs e)
    {
        if (_themeEditorWindow is not null)
        {
            _themeEditorWindow.Closed -= OnThemeEditorWindowClosed;
        }
        _themeEditorWindow = null;
    }

    /// <summary>
    /// Sets the mode to Ndi even when the runtime is missing; in that case it opens settings on the
    /// first tab and reports the missing runtime. A null argument flips the current state, while
    /// true or false forces it.
    /// </summary>
    [RelayCommand]
    private void ToggleNdi(bool? requestedEnabled = null)
    {
        SelectedDisplayOutputMode = DisplayOutputMode.Ndi;
        if (_ndiService is null || !_ndiService.IsAvailable)
        {
            NdiEnabled = false;
            IsSettingsOpen = true;
            SettingsTabIndex = 0;
            StatusMessage = "NDI runtime is not installed. Install NDI Tools, then click Retry.";
            RefreshNdiState();
            return;
        }

        NdiEnabled = requestedEnabled ?? !NdiEnabled;

        if (NdiEnabled)
        {
            // Closing the stage window raises its Closed handler, which with NdiEnabled already
            // true also re-targets capture.
            if (_stageWindow is { IsVisible: true })
            {
                _stageWindow.Close();
                IsStagePresentationModeActive = false;
            }

            _ = EnsureNdiCaptureTargetAsync();
        }
        else if (_ndiService is { IsRunning: true })
        {
            _ = _ndiService.StopCaptureAsync();
        }

        // IsRunning is read right after the capture start, which is not awaited, so a just-enabled
        // stream may report "ready" rather than "streaming".
        StatusMessage = NdiEnabled && _ndiService is { IsRunning: true }
            ? BuildNdiStreamingStatusMessage(BuildNdiOutputOptions())
            : NdiEnabled
                ? "NDI is enabled and ready to stream."
                : NdiEnabled == false
                    ? "NDI disabled."
                    : StatusMessage;

        RefreshNdiState();
    }

    /// <summary>
    /// Precedence is missing runtime, then streaming, then enabled, then merely available. The
    /// change notifications at the end cover computed label properties that depend on these flags.
    /// </summary>
    private void RefreshNdiState()
    {
        IsNdiRuntimeInstalled = _ndiService?.IsAvailable == true;
        IsNdiOutputWindowOpen = _stageWindow?.IsVisible == true;
        IsNdiStreamActive = _ndiService?.IsRunning == true;
        CanEnableNdi = IsNdiRuntimeInstalled;
        CanRetryNdiDetection = true;

        if (!IsNdiRuntimeInstalled)
        {
            NdiState = NdiReadinessState.MissingRuntime;
            NdiStatusTitle = "NDI runtime required";
            NdiStatusDetail = "NDI runtime is not installed. Install NDI Tools, then click Retry.";
        }
        else if (IsNdiStreamActive)
        {
            NdiState = NdiReadinessState.Streaming;
            NdiStatusTitle = "NDI streaming";
            NdiStatusDetail = BuildNdiStreamingStatusMessage(BuildNdiOutputOptions());
        }
        else if (NdiEnabled)
        {
            NdiState = NdiReadinessState.ReadyToStream;
            NdiStatusTitle = "NDI enabled";
            NdiStatusDetail = "NDI streams from the active stage canvas.";
        }
        else
        {
            NdiState = NdiReadinessState.Available;
            NdiStatusTitle = "NDI available";
            NdiStatusDetail = "Enable NDI to stream over the network.";
        }

        OnPropertyChanged(nameof(NdiRuntimeCheckLabel));
        OnPropertyChanged(nameof(NdiOutputWindowCheckLabel));
        OnPropertyChanged(nameof(NdiStreamCheckLabel));
        OnPropertyChanged(nameof(NdiNetworkHint));
    }

    private static string BuildNdiStreamingStatusMessage(NdiOutputOptions options)
    {
        return $"Streaming as '{options.StreamName}' ({options.Width}x{options.Height}).";
    }

    [RelayCommand]
    private void ToggleSelectedDisplayMode()
    {
        if (SelectedDisplayOutputMode == DisplayOutputMode.Screen)
        {
            OpenStageWindow();
            return;
        }

        // The flyout flag is set false then true because generated observable properties skip
        // notification when the value is unchanged; this forces the flyout to reopen.
        if (_ndiService is null || !_ndiService.IsAvailable)
        {
            IsDisplayOutputFlyoutOpen = false;
            IsDisplayOutputFlyoutOpen = true;
            return;
        }

        ToggleNdi();
    }

    /// <summary>
    /// Any value other than "NDI" (case-insensitive), including null, means Screen. When neither
    /// output is active, only the choice is recorded.
    /// </summary>
    [RelayCommand]
    private void SelectDisplayMode(string? mode)
    {
        var requestedMode = string.Equals(mode, "NDI", StringComparison.OrdinalIgnoreCase)
            ? DisplayOutputMode.Ndi
            : DisplayOutputMode.Screen;

        var stageOpen = IsStagePresentationModeActive;
        var ndiOn = NdiEnabled;

        if (!stageOpen && !ndiOn)
        {
            SelectedDisplayOutputMode = requestedMode;
            return;
        }

        if (requestedMode == DisplayOutputMode.Ndi)
        {
            if (stageOpen)
            {
                // OpenStageWindow here closes the open window but also sets the mode to Screen,
                // hence the reassignment to Ndi that follows.
                OpenStageWindow();
            }

            SelectedDisplayOutputMode = DisplayOutputMode.Ndi;
            if (!ndiOn)
            {
                ToggleNdi(true);
            }
        }
        else
        {
            if (ndiOn)
            {
                // ToggleNdi sets the mode to Ndi, so Screen is reassigned afterwards. For example,
                // with NDI on and "Screen" requested: NDI stops, the mode becomes Screen, and the
                // stage window opens.
                ToggleNdi(false);
            }

            SelectedDisplayOutputMode = DisplayOutputMode.Screen;
            if (!stageOpen)
            {
                OpenStageWindow();
            }
        }
    }

    [RelayCommand]
    private void PrepareDisplayOutputFlyout(Window window)
    {
        RefreshDisplayTargets(window);
    }

    [RelayCommand]
    private void SendLatestPending()
    {
        // Takes the first pending verse item in collection order; does nothing when there is none.
        var latest = PendingItems.OfType<PendingVerseItem>().FirstOrDefault();
        if (latest is not null)
            ApproveVerse(latest.Verse);
    }

    [RelayCommand]
    private void FocusSearch()
    {
    }

    [RelayCommand]
    private void ClearSearch()
    {
        SearchQuery = string.Empty;
        SearchResults.Clear();
        // Recomputes the flyout state after the query and results are emptied.
        UpdateSearchFlyoutState();
    }

    [RelayCommand]
    private void ClearLyricsLibraryFilter()
    {
        LyricsLibraryFilter = string.Empty;
    }

    [RelayCommand]
    private void BeginEditStaged()
    {
        // Copies the staged text into a separate edit buffer; StagedText stays unchanged until the
        // edit is committed.
        if (StagedText is null) return;
        StagedEditText = StagedText;
        IsEditingStaged = true;
    }

    [RelayCommand]
    private void CommitStagedEdit()
    {
        if (!IsEditingStaged) return;
        StagedText = StagedEditText;
        IsEditingStaged = false;
        // The canvas state is rebuilt from the committed text before the item is republished with
        // its type's style.
        RefreshCurrentStageCanvasState();
        PublishCurrentStagedItemWithTheme(GetStyleForStageType(StagedType));
    }

    [RelayCommand]
    private void CancelStagedEdit()
    {
        IsEditingStaged = false;
        // Discards the buffer only; StagedText is left as it was.
        StagedEditText = null;
    }

    private Task LoadChapterAsync(string bookId, int chapter, int? selectedVerse = null)
    {
        // User-driven loads also clear chapter suggestions.
        return LoadChapterCoreAsync(bookId, chapter, selectedVerse, clearSuggestions: true);
    }

    private async Task LoadChapterCoreAsync(string bookId, int chapter, int? selectedVerse, bool clearSuggestions)
    {
        var isCloudVersion = false;
        var cloudLoadStartedAtUtc = DateTime.UtcNow;
        try
        {
            // An unknown book id returns silently. The chapter is clamped into range, e.g. 0
            // becomes 1, and 99 in a 50-chapter book becomes 50.
            var bookInfo = BibleBookIndex.FindBookById(bookId);
            if (bookInfo is null)
                return;

            if (chapter < 1) chapter = 1;
            if (chapter > bookInfo.ChapterCount) chapter = bookInfo.ChapterCount;

            // A version counts as cloud when it is marked non-local, or when the local SQLite
            // store does not support the selected id.
            isCloudVersion = SelectedAvailableVersion?.IsLocal == false;
            if (!isCloudVersion && !string.IsNullOrWhiteSpace(SelectedVersionId))
            {
                var supportsLocally = await _sqliteBibleService.SupportsVersionAsync(SelectedVersionId);
                isCloudVersion = !supportsLocally;
            }
            if (isCloudVersion)
            {
                _logger.LogInformation("Loading cloud chapter {Book} {Chapter} ({VersionId})", bookId, chapter, SelectedVersionId);
                // The start time is reset after the support check, so the minimum display time
                // runs from when the indicator is raised. The method then yields once before the
                // fetch begins.
                cloudLoadStartedAtUtc = DateTime.UtcNow;
                await BeginCloudChapterLoadingAsync();
                await Task.Yield();
            }
            var verses = await _bibleService.GetChapterAsync(bookId, chapter, SelectedVersionId);

            // Collection and title updates are applied on the UI thread.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                ChapterVerses.Clear();
                foreach (var verse in verses)
                    ChapterVerses.Add(new BibleVerseItemVm(verse));

                CurrentBookId = bookId;
                CurrentBookName = bookInfo.Name;
                CurrentChapter = chapter;
                ChapterTitle = $"{bookInfo.Name} {chapter}";

                if (clearSuggestions)
                {
                    ClearChapterSuggestions();
                }

                // A pending stage suggestion for this same chapter is dropped once the chapter is
                // shown.
                if (string.Equals(_stageSuggestionBookId, bookId, StringComparison.OrdinalIgnoreCase) && _stageSuggestionChapter == chapter)
                {
                    StageBibleSuggestion = null;
                    _stageSuggestionBookId = null;
                    _stageSuggestionChapter = 0;
                    _stageSuggestionVerse = 0;
                }

                SelectedVerse = ResolvePreferredChapterSelection(selectedVerse);
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load chapter {Book} {Chapter}", bookId, chapter);
            StatusMessage = "Failed to load Bible chapter. Check local Bible data and connection.";
        }
        finally
        {
            // End runs only when the cloud path was entered, so counter increments and decrements
            // stay paired, also when loading fails.
            if (isCloudVersion)
            {
                await EndCloudChapterLoadingAsync(cloudLoadStartedAtUtc);
            }
        }
    }

    private async Task BeginCloudChapterLoadingAsync()
    {
        // Interlocked counting lets overlapping cloud loads share one indicator, which stays up
        // while any load is active.
        var active = Interlocked.Increment(ref _activeCloudChapterLoadCount);
        await Dispatcher.UIThread.InvokeAsync(() => IsCloudChapterLoading = active > 0);
    }

    private async Task EndCloudChapterLoadingAsync(DateTime startedAtUtc)
    {
        var elapsed = DateTime.UtcNow - startedAtUtc;
        if (elapsed < CloudLoaderMinimumVisibleDuration)
        {
            await Task.Delay(CloudLoaderMinimumVisibleDuration - elapsed);
        }

        // Waits out the remainder of the minimum time before decrementing. A count that goes below
        // zero is reset to 0, so the indicator clears.
        var active = Interlocked.Decrement(ref _activeCloudChapterLoadCount);
        if (active < 0)
        {
            Interlocked.Exchange(ref _activeCloudChapterLoadCount, 0);
            active = 0;
        }
        await Dispatcher.UIThread.InvokeAsync(() => IsCloudChapterLoading = active > 0);
    }

    [RelayCommand]
    private async Task NavigatePreviousChapterAsync()
    {
        if (BibleBookIndex.FindBookById(CurrentBookId) is null)
            return;

        // At chapter 1 this moves to the last chapter of the preceding book; on the first book
        // nothing happens.
        if (CurrentChapter > 1)
        {
            await LoadChapterAsync(CurrentBookId!, CurrentChapter - 1);
        }
        else
        {
            var books = BibleBookIndex.AllBooks;
            var currentIndex = books.ToList().FindIndex(b =>
                string.Equals(b.Id, CurrentBookId, StringComparison.OrdinalIgnoreCase));
            if (currentIndex > 0)
            {
                var prevBook = books[currentIndex - 1];
                await LoadChapterAsync(prevBook.Id, prevBook.ChapterCount);
            }
        }
    }

    [RelayCommand]
    private async Task NavigateNextChapterAsync()
    {
        var bookInfo = BibleBookIndex.FindBookById(CurrentBookId);
        if (bookInfo is null)
            return;

        // At the last chapter this moves to chapter 1 of the next book; on the last book nothing
        // happens.
        if (CurrentChapter < bookInfo.ChapterCount)
        {
            await LoadChapterAsync(CurrentBookId!, CurrentChapter + 1);
        }
        else
        {
            var books = BibleBookIndex.AllBooks;
            var currentIndex = books.ToList().FindIndex(b =>
                string.Equals(b.Id, CurrentBookId, StringComparison.OrdinalIgnoreCase));
            if (currentIndex >= 0 && currentIndex < books.Count - 1)
            {
                var nextBook = books[currentIndex + 1];
                await LoadChapterAsync(nextBook.Id, 1);
            }
        }
    }

    [RelayCommand]
    private void SelectVerse(BibleVerse? verse)
    {
        // Matches by reference within the loaded chapter; with no match the selection becomes
        // null.
        SelectedVerse = ChapterVerses.FirstOrDefault(v => v.Reference == verse!.Reference);
    }

    [RelayCommand]
    private void PresentVerse(BibleVerse? verse)
    {
        // Selects the matching verse in the list, then sends it to the stage.
        SelectedVerse = ChapterVerses.FirstOrDefault(v => v.Reference == verse!.Reference);
        SendToStage(verse!);
    }
}
