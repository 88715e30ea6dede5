/*
 * Holds the Live Cast view model's handlers for stage themes, settings, onboarding, session
 * history, sign-in and external pages. Theme styles for verse, quote, lyrics and the empty canvas
 * are resolved from saved presets into cached fields, and the cached style is then combined with
 * the staged text to build the canvas state and publish it as JSON through the stage sync service.
 * Reloads must resolve the general lyrics style before the active song's lyrics style, because the
 * song style falls back to it. Both sign-in commands follow the same path: authenticate, check the
 * auth guard, then load cloud bootstrap, settings, lyrics, session and resources in order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using PortAudioSharp;
using QRCoder;
using TelriRix.Application.DTOs;
using TelriRix.Application.Interfaces;
using TelriRix.Desktop.Services;
using TelriRix.Desktop.Models;
using TelriRix.Domain.Entities;

namespace TelriRix.Desktop.ViewModels;


/// <summary>
/// Main view model for the Live Cast tab.
/// Manages audio recording, ASR transcription, semantic search, media control, and stage output.
/// </summary>
public partial class LiveCastViewModel : ObservableObject, IDisposable
{
    private void OpenAuthShellPage(string relativePath, string? inAppAuthMode = null)
    {
        // Any failure while choosing or opening the page is logged and swallowed, so a bad URL
        // never escapes into the command that called it.
        try
        {
            // With no auth shell base URL configured, the page's counterpart opens in the app's
            // account card; a page without one is not opened and the user is told why.
            if (string.IsNullOrWhiteSpace(_desktopCloudOptions.AuthShellBaseUrl) && inAppAuthMode is not null)
            {
                SwitchAuthMode(inAppAuthMode);
                IsAuthGateVisible = true;
                // The device list is only fetched when the in-app mode is the devices view, and it
                // loads without being awaited so the account card shows at once.
                if (IsAuthModeDevices)
                    _ = RefreshAuthDevicesAsync();
                return;
            }

            if (string.IsNullOrWhiteSpace(_desktopCloudOptions.AuthShellBaseUrl))
            {
                StatusMessage = "Auth shell is not configured. Set DesktopCloud:AuthShellBaseUrl to your Next.js URL.";
                _logger.LogWarning("Auth shell URL is missing; refusing to fallback to web shell for path {Path}", relativePath);
                return;
            }

            // Surrounding spaces and trailing slashes are trimmed from the base before the path is
            // appended, so a base ending in '/' and a path starting with '/' do not join with a
            // double slash.
            var target = $"{_desktopCloudOptions.AuthShellBaseUrl.Trim().TrimEnd('/')}{relativePath}";
            OpenExternalUrl(target, $"auth shell page ({relativePath})");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to open auth shell page: {Path}", relativePath);
        }
    }

    [RelayCommand]
    private void OpenNdiInstallPage()
    {
        // The status line is only changed on failure; a successful launch leaves it as it was.
        if (!OpenExternalUrl(NdiInstallUrl, "NDI install page"))
        {
            StatusMessage = "Unable to open NDI Tools website.";
        }
    }

    /// <summary>
    /// Returns true once the shell has accepted the URL and false if launching threw, logging the
    /// context label so callers can tell which page failed.
    /// </summary>
    private bool OpenExternalUrl(string url, string context)
    {
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to open {Context}: {Url}", context, url);
            return false;
        }
    }

    [RelayCommand]
    private void RetryNdiDetection()
    {
        // A missing NDI service counts the same as a failed initialization, so output is disabled
        // and the user is asked to install the runtime.
        if (!(_ndiService?.TryInitialize() ?? false))
        {
            NdiEnabled = false;
            StatusMessage = "NDI runtime is not installed. Install NDI Tools, then click Retry.";
            RefreshNdiState();
            return;
        }

        // The capture target is only set up again when NDI output is switched on; the task is not
        // awaited, so the state refresh and status below run first.
        if (NdiEnabled)
        {
            _ = EnsureNdiCaptureTargetAsync();
        }
        RefreshNdiState();
        StatusMessage = IsNdiStreamActive ? BuildNdiStreamingStatusMessage(BuildNdiOutputOptions()) : "NDI runtime detected.";
    }

    private void UpdateSearchFlyoutState()
    {
        // The flyout stays closed unless the Bible tab is active, the query has non-blank text and
        // at least one result exists; clearing any one of these closes it.
        IsSearchFlyoutOpen = IsBibleTabActive
            && !string.IsNullOrWhiteSpace(SearchQuery)
            && SearchResults.Count > 0;
    }

    [RelayCommand]
    private void StartOnboardingTour()
    {
        BeginOnboardingTour();
    }

    private void BeginOnboardingTour()
    {
        // The tour starts from the first step on the Bible tab with settings closed, so the
        // onboarding overlay is not covered by the settings panel.
        SwitchToBibleTab();
        IsSettingsOpen = false;
        OnboardingStepIndex = 0;
        IsOnboardingOpen = true;
    }

    [RelayCommand]
    private void PreviousOnboardingStep()
    {
        if (!IsOnboardingOpen)
        {
            return;
        }

        // Clamped at zero, so going back from the first step leaves the index at 0.
        OnboardingStepIndex = Math.Max(0, OnboardingStepIndex - 1);
    }

    [RelayCommand]
    private async Task AdvanceOnboardingAsync()
    {
        if (!IsOnboardingOpen)
        {
            return;
        }

        // Steps run from 0 to OnboardingTotalSteps - 1; with 5 steps, indexes 0 to 3 advance and
        // pressing next on index 4 completes the tour.
        if (OnboardingStepIndex < OnboardingTotalSteps - 1)
        {
            OnboardingStepIndex += 1;
            return;
        }

        await CompleteOnboardingAsync();
    }

    [RelayCommand]
    private async Task SkipOnboardingAsync()
    {
        await CompleteOnboardingAsync();
    }

    private async Task CompleteOnboardingAsync()
    {
        // The overlay closes and the index resets before anything is saved, so a failed save still
        // dismisses the tour.
        IsOnboardingOpen = false;
        OnboardingStepIndex = 0;

        // Once completion is recorded in this session no further settings round trip is made,
        // whether the tour was finished or skipped.
        if (_hasCompletedOnboardingTour)
        {
            return;
        }

        try
        {
            var userId = await GetRequiredUserIdAsync();
            var settings = await _settingsService.GetSettingsAsync(userId) ?? new UserSettingsDto();
            // The settings are only written when the stored flag is still false, which avoids a
            // redundant save.
            if (!settings.HasCompletedOnboardingTour)
            {
                settings.HasCompletedOnboardingTour = true;
                await _settingsService.SaveSettingsAsync(userId, settings);
            }

            // The local flag is set only after the read and save succeed, so a failure here leaves
            // it false and the next completion tries to persist again.
            _hasCompletedOnboardingTour = true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to persist onboarding completion state");
        }
    }

    [RelayCommand]
    private void ToggleSettings()
    {
        IsSettingsOpen = !IsSettingsOpen;
        if (IsSettingsOpen)
        {
            // Settings reload from storage each time the panel opens; the load is not awaited, so
            // the panel may show before the data arrives.
            _ = Settings.LoadAsync();
        }
    }

    [RelayCommand]
    private void CloseSettings()
    {
        IsSettingsOpen = false;
    }

    [RelayCommand]
    private async Task SaveAndApplySettings()
    {
        // The auto-send choice is copied into the live view model before saving, so it takes
        // effect even if the save or theme reload fails.
        AutoSendToStage = Settings.AutoSendToStage;
        await Settings.SaveAsync();
        // Themes are reloaded after the save because ReloadActiveStageThemesAsync reads the theme
        // IDs back from the persisted settings, not from the panel.
        await ReloadActiveStageThemesAsync();
        // With content staged, it is republished in its newly resolved theme; otherwise the empty
        // canvas is republished so a background change still reaches the stage.
        if (!string.IsNullOrWhiteSpace(StagedType) && !string.IsNullOrWhiteSpace(StagedText))
        {
            PublishCurrentStagedItemWithTheme(GetStyleForStageType(StagedType));
        }
        else
        {
            PublishCanvasState(CurrentStageCanvasState);
        }
        if (IsRecording)
        {
            StatusMessage = "Audio input changes apply next time you start listening.";
        }

        IsSettingsOpen = false;
    }

    /// <summary>
    /// Reads the active theme IDs from the stored settings and refreshes the cached styles and the
    /// current canvas state, without publishing anything itself.
    /// </summary>
    private async Task ReloadActiveStageThemesAsync()
    {
        var userId = await GetRequiredUserIdAsync();
        var settings = await _settingsService.GetSettingsAsync(userId) ?? new UserSettingsDto();
        _emptyCanvasStyle = StageCanvasStateMapper.EmptyBackgroundFromSettings(settings);

        _verseCanvasStyle = await ResolveCanvasStyleAsync(
            settings.ActiveVerseThemeId,
            StageThemeContentType.Verse,
            StageCanvasStateMapper.DefaultFor(StageThemeContentType.Verse));
        _quoteCanvasStyle = await ResolveCanvasStyleAsync(
            settings.ActiveQuoteThemeId,
            StageThemeContentType.Quote,
            StageCanvasStateMapper.DefaultFor(StageThemeContentType.Quote));
        _lyricsCanvasStyle = await ResolveCanvasStyleAsync(
            settings.ActiveLyricsThemeId,
            StageThemeContentType.Lyrics,
            StageCanvasStateMapper.DefaultFor(StageThemeContentType.Lyrics));
        // The song's lyrics style falls back to _lyricsCanvasStyle, so it must be resolved after
        // that field is set; refreshStage is false because the caller handles the stage update.
        await ReloadActiveLyricsSongThemeAsync(refreshStage: false);
        RefreshCurrentStageCanvasState();
    }

    /// <summary>
    /// Event handlers are async void, so every failure is caught and logged here; an exception left
    /// to escape would not reach any caller.
    /// </summary>
    private async void OnThemeDraftSaved(object? sender, EventArgs e)
    {
        try
        {
            await ReloadRuntimeThemesFromCurrentSettingsStateAsync();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to refresh stage themes after theme save");
        }
    }

    private async void OnThemeSelectionChanged(object? sender, EventArgs e)
    {
        try
        {
            await ReloadRuntimeThemesFromCurrentSettingsStateAsync();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to refresh stage themes after selection change");
        }
    }

    private async void OnCreativeDataImported(object? sender, EventArgs e)
    {
        try
        {
            await ReloadRuntimeThemesFromCurrentSettingsStateAsync();
            // After an import the lyrics library is reloaded too, because imported data can
            // include songs as well as themes.
            await LoadLyricsLibraryAsync();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to refresh creative data after import");
        }
    }

    /// <summary>
    /// Unlike ReloadActiveStageThemesAsync, the theme IDs come from the Settings view model's
    /// current values, while the empty background still comes from the stored settings.
    /// </summary>
    private async Task ReloadRuntimeThemesFromCurrentSettingsStateAsync()
    {
        var userId = await GetRequiredUserIdAsync();
        var savedSettings = await _settingsService.GetSettingsAsync(userId) ?? new UserSettingsDto();
        _emptyCanvasStyle = StageCanvasStateMapper.EmptyBackgroundFromSettings(savedSettings);
        _verseCanvasStyle = await ResolveCanvasStyleAsync(
            Settings.ActiveVerseThemeId,
            StageThemeContentType.Verse,
            StageCanvasStateMapper.DefaultFor(StageThemeContentType.Verse));
        _quoteCanvasStyle = await ResolveCanvasStyleAsync(
            Settings.ActiveQuoteThemeId,
            StageThemeContentType.Quote,
            StageCanvasStateMapper.DefaultFor(StageThemeContentType.Quote));
        _lyricsCanvasStyle = await ResolveCanvasStyleAsync(
            Settings.ActiveLyricsThemeId,
            StageThemeContentType.Lyrics,
            StageCanvasStateMapper.DefaultFor(StageThemeContentType.Lyrics));
        await ReloadActiveLyricsSongThemeAsync(refreshStage: false);

        // Runs after the cached style fields are reassigned, so it returns the newly resolved
        // style for the staged type, which is then published as is.
        var previousStyle = GetStyleForStageType(StagedType);
        RefreshCurrentStageCanvasState();
        if (!string.IsNullOrWhiteSpace(StagedType) && !string.IsNullOrWhiteSpace(StagedText))
        {
            PublishCurrentStagedItemWithTheme(previousStyle);
        }
        else
        {
            PublishCanvasState(CurrentStageCanvasState);
        }
    }

    /// <summary>
    /// Returns the fallback when no theme service exists, no preset ID is given, the preset is
    /// missing or has blank JSON, or loading throws; otherwise the preset JSON is parsed over the
    /// fallback.
    /// </summary>
    private async Task<StageCanvasState> ResolveCanvasStyleAsync(Guid? presetId, StageThemeContentType contentType, StageCanvasState fallback)
    {
        if (_stageThemeService is null || !presetId.HasValue)
        {
            return fallback;
        }

        try
        {
            var userId = await GetRequiredUserIdAsync();
            var preset = await _stageThemeService.GetPresetAsync(presetId.Value, userId);
            if (preset is null || string.IsNullOrWhiteSpace(preset.SettingsJson))
            {
                return fallback;
            }

            // The fallback's DisplayType becomes the lowercased content type, for example Verse
            // becomes "verse", so a parsed preset keeps the right display type.
            return StageCanvasStateMapper.FromSettingsJson(preset.SettingsJson, fallback with
            {
                DisplayType = contentType.ToString().ToLowerInvariant()
            });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to resolve theme preset {PresetId}", presetId);
            return fallback;
        }
    }

    private StageCanvasState GetStyleForStageType(string? type)
    {
        // A null or unrecognised type such as "verse" uses the verse style; lyrics prefers the
        // active song's own style and falls back to the general lyrics style when none is
        // resolved.
        return type?.ToLowerInvariant() switch
        {
            "quote" => _quoteCanvasStyle,
            "lyrics" => _activeLyricsCanvasStyle ?? _lyricsCanvasStyle,
            _ => _verseCanvasStyle
        };
    }

    /// <summary>
    /// The song's own lyrics theme ID takes priority over the selected lyrics theme in Settings,
    /// and _lyricsCanvasStyle is used when neither resolves.
    /// </summary>
    private async Task ReloadActiveLyricsSongThemeAsync(bool refreshStage = true)
    {
        _activeLyricsCanvasStyle = await ResolveCanvasStyleAsync(
            ActiveLyricsSong?.LyricsThemeId ?? Settings.ActiveLyricsThemeId,
            StageThemeContentType.Lyrics,
            _lyricsCanvasStyle);
        OnPropertyChanged(nameof(ActiveSongLyricsThemePreset));

        // The stage is only refreshed and republished when lyrics with non-blank text are
        // currently staged; other staged types are left as they are.
        if (refreshStage
            && string.Equals(StagedType, "lyrics", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(StagedText))
        {
            RefreshCurrentStageCanvasState();
            PublishCurrentStagedItemWithTheme(GetStyleForStageType("lyrics"));
        }
    }

    private void RefreshCurrentStageCanvasState()
    {
        CurrentStageCanvasState = BuildCurrentCanvasState();
    }

    /// <summary>
    /// Nothing staged yields the empty canvas built from the current state; otherwise the staged
    /// content is laid over the style, then the empty-canvas background and the lyrics wrap setting
    /// are applied.
    /// </summary>
    private StageCanvasState BuildCurrentCanvasState(StageCanvasState? styleOverride = null)
    {
        if (string.IsNullOrWhiteSpace(StagedType) || string.IsNullOrWhiteSpace(StagedText))
        {
            return BuildEmptyCanvasState(CurrentStageCanvasState);
        }

        var style = styleOverride ?? GetStyleForStageType(StagedType);
        // Only lyrics get a formatted reference; other types use StagedReference unchanged.
        var reference = string.Equals(StagedType, "lyrics", StringComparison.OrdinalIgnoreCase)
            ? FormatLyricsReferenceForStage(style)
            : StagedReference;

        var updatedState = StageCanvasStateMapper.WithContent(
            style,
            StagedType,
            StagedText,
            reference,
            StagedVersion,
            string.Equals(StagedType, "lyrics", StringComparison.OrdinalIgnoreCase) ? StagedLyricsRenderMode : "default",
            string.Equals(StagedType, "lyrics", StringComparison.OrdinalIgnoreCase) ? StagedTrailPreviousLine : null,
            string.Equals(StagedType, "lyrics", StringComparison.OrdinalIgnoreCase) ? StagedTrailCurrentLine : null,
            string.Equals(StagedType, "lyrics", StringComparison.OrdinalIgnoreCase) ? StagedTrailNextLine : null);

        return ApplyLyricsWrapPreference(StageCanvasStateMapper.WithBaseBackground(updatedState, _emptyCanvasStyle));
    }

    private StageCanvasState BuildEmptyCanvasState(StageCanvasState? style = null)
    {
        var state = style ?? CurrentStageCanvasState;
        // When staging clears, revert to the active content type's style rather than
        // whatever the stale empty-type style happened to be.
        if (string.Equals(state.DisplayType, "empty", StringComparison.OrdinalIgnoreCase))
        {
            state = GetStyleForStageType(StagedType);
        }
        // The chosen style's other fields carry over, while background, overlay, text, reference
        // and version are cleared and the empty-canvas style supplies the base background.
        return StageCanvasStateMapper.WithBaseBackground(
            state with
            {
                DisplayType = "empty",
                BackgroundMode = "None",
                BackgroundImageUrl = null,
                BackgroundOverlayEnabled = false,
                Text = null,
                Reference = null,
                Version = null,
                ReferenceEnabled = false
            },
            _emptyCanvasStyle);
    }

    private StageCanvasState ApplyLyricsWrapPreference(StageCanvasState state)
    {
        // Wrapping is enabled only when the state displays lyrics and the user's
        // WrapLongLyricsLines setting is on; for any other type it is forced off.
        return state with
        {
            WrapLongLyricsLines = string.Equals(state.DisplayType, "lyrics", StringComparison.OrdinalIgnoreCase) &&
                WrapLongLyricsLines
        };
    }

    /// <summary>
    /// Builds the same content state as BuildCurrentCanvasState but with the given style, and
    /// publishes it without updating CurrentStageCanvasState.
    /// </summary>
    private void PublishCurrentStagedItemWithTheme(StageCanvasState style)
    {
        // Blank type or text means nothing is published, so callers must publish the empty canvas
        // themselves.
        if (string.IsNullOrWhiteSpace(StagedType) || string.IsNullOrWhiteSpace(StagedText))
        {
            return;
        }

        var reference = string.Equals(StagedType, "lyrics", StringComparison.OrdinalIgnoreCase)
            ? FormatLyricsReferenceForStage(style)
            : StagedReference;
        var state = StageCanvasStateMapper.WithContent(
            style,
            StagedType,
            StagedText,
            reference,
            StagedVersion,
            string.Equals(StagedType, "lyrics", StringComparison.OrdinalIgnoreCase) ? StagedLyricsRenderMode : "default",
            string.Equals(StagedType, "lyrics", StringComparison.OrdinalIgnoreCase) ? StagedTrailPreviousLine : null,
            string.Equals(StagedType, "lyrics", StringComparison.OrdinalIgnoreCase) ? StagedTrailCurrentLine : null,
            string.Equals(StagedType, "lyrics", StringComparison.OrdinalIgnoreCase) ? StagedTrailNextLine : null);

        state = ApplyLyricsWrapPreference(StageCanvasStateMapper.WithBaseBackground(state, _emptyCanvasStyle));
        PublishCanvasState(state);
    }

    /// <summary>
    /// Only the "section-count" format changes the reference. Example: sections Verse 1, Chorus,
    /// Verse 2, Chorus with Verse 2 staged gives "Verse 2 of 2"; staging the second Chorus gives
    /// "Chorus 2 of 2"; a single Verse 1 stays "Verse 1".
    /// </summary>
    private string FormatLyricsReferenceForStage(StageCanvasState style)
    {
        if (!string.Equals(style.LyricsReferenceFormat, "section-count", StringComparison.OrdinalIgnoreCase))
        {
            return StagedReference;
        }

        var currentSection = StagedLyricsSectionOrder.HasValue
            ? LyricsSections.FirstOrDefault(section => section.Order == StagedLyricsSectionOrder.Value)
            : null;
        // The staged section's label is preferred, and StagedReference stands in when the section
        // order is unset or not found in LyricsSections.
        var label = (currentSection?.Label ?? StagedReference ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(label))
        {
            return StagedReference;
        }

        // Title sections and unlabeled sections are excluded from counting, and order follows
        // Order rather than list position.
        var contentSections = LyricsSections
            .Where(section => !section.IsTitleSection && !string.IsNullOrWhiteSpace(section.Label))
            .OrderBy(section => section.Order)
            .ToList();

        if (contentSections.Count == 0)
        {
            return label;
        }

        var (baseLabel, sectionNumber) = SplitLyricsSectionLabel(label);
        if (sectionNumber.HasValue)
        {
            var numberedSections = contentSections
                .Select(section => SplitLyricsSectionLabel(section.Label))
                .Where(parts => string.Equals(parts.BaseLabel, baseLabel, StringComparison.OrdinalIgnoreCase) && parts.Number.HasValue)
                .Select(parts => parts.Number!.Value)
                .Distinct()
                .OrderBy(number => number)
                .ToList();

            // When no content section shares the base label, the label's own number is the total,
            // so an unmatched "Bridge 3" becomes "Bridge 3 of 3".
            var numberedTotal = numberedSections.Count > 0 ? numberedSections.Count : sectionNumber.Value;
            return numberedTotal > 1 ? $"{baseLabel} {sectionNumber.Value} of {numberedTotal}" : label;
        }

        var matchingSections = contentSections
            .Where(section => string.Equals(section.Label.Trim(), label, StringComparison.OrdinalIgnoreCase))
            .ToList();

        if (matchingSections.Count <= 1)
        {
            return label;
        }

        // The position is 1-based among sections with the same label; an unknown current section
        // or one not found in that list counts as position 1.
        var sectionIndex = currentSection is null
            ? 1
            : Math.Max(1, matchingSections.FindIndex(section => section.Order == currentSection.Order) + 1);

        return $"{label} {sectionIndex} of {matchingSections.Count}";
    }

    /// <summary>
    /// Splits a trailing number off a label when whitespace, underscores or hyphens separate it:
    /// "Verse 2" and "Verse_2" give ("Verse", 2), while "Verse2" gives ("Verse2", null).
    /// </summary>
    private static (string BaseLabel, int? Number) SplitLyricsSectionLabel(string? label)
    {
        var trimmed = (label ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(trimmed))
        {
            return (string.Empty, null);
        }

        var match = Regex.Match(trimmed, @"^(?<base>.*?)[\s_-]+(?<number>\d+)$");
        // A number too large for int fails TryParse, so the whole trimmed label comes back with no
        // number.
        if (!match.Success || !int.TryParse(match.Groups["number"].Value, out var number))
        {
            return (trimmed, null);
        }

        var baseLabel = match.Groups["base"].Value.Trim();
        // When the part before the number is blank, as in "- 3", the whole trimmed label is kept
        // as the base but the number is still returned.
        return (string.IsNullOrWhiteSpace(baseLabel) ? trimmed : baseLabel, number);
    }

    private void PublishCanvasState(StageCanvasState state)
    {
        // The reference is sent under both "reference" and "title", and the theme is serialized
        // with the content so the stage can render a full update from one message.
        var payload = new Dictionary<string, object?>
        {
            ["type"] = state.DisplayType,
            ["reference"] = state.Reference,
            ["title"] = state.Reference,
            ["text"] = state.Text,
            ["version"] = state.Version,
            ["lyricsRenderMode"] = state.LyricsRenderMode,
            ["trail"] = string.Equals(state.LyricsRenderMode, "trail", StringComparison.OrdinalIgnoreCase)
                ? new Dictionary<string, object?>
                {
                    ["prev"] = state.TrailPreviousLine,
                    ["current"] = state.TrailCurrentLine,
                    ["next"] = state.TrailNextLine
                }
                : null,
            ["theme"] = StageCanvasStateMapper.ToThemePayload(state)
        };

        // The send is not awaited, so a failed or slow stage update does not block or surface in
        // the caller.
        _ = _stageSync.SendStageUpdateAsync(null, JsonSerializer.Serialize(payload));
    }

    [RelayCommand]
    private async Task ToggleHistory()
    {
        IsHistoryOpen = !IsHistoryOpen;
        // History loads automatically only when the panel opens with an empty list; RefreshHistory
        // forces a reload.
        if (IsHistoryOpen && SessionHistory.Count == 0)
            await LoadHistoryAsync();
    }

    [RelayCommand]
    private void CloseHistory() => IsHistoryOpen = false;

    [RelayCommand]
    private async Task RefreshHistory() => await LoadHistoryAsync();

    [RelayCommand]
    private async Task SyncLocalSessionsNowAsync()
    {
        // A second run while a sync is in progress returns at once, and the finally block always
        // clears the flag, even when the sync throws.
        if (IsSyncingLocalSessions)
        {
            return;
        }

        if (_cloudSessionSyncService is null)
        {
            StatusMessage = "Cloud session sync service is unavailable.";
            return;
        }

        IsSyncingLocalSessions = true;
        try
        {
            var userId = await GetRequiredUserIdAsync();
            var uploaded = await _cloudSessionSyncService.SyncLocalSessionsToCloudAsync(userId);
            StatusMessage = uploaded > 0
                ? $"Uploaded {uploaded} local session(s) to cloud."
                : "Local sessions are already synced.";
            // History reloads after a successful upload so newly synced sessions appear in the
            // list.
            await LoadHistoryAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Manual local->cloud session sync failed");
            StatusMessage = "Failed to sync local sessions.";
        }
        finally
        {
            IsSyncingLocalSessions = false;
        }
    }

    [RelayCommand]
    private async Task LoadSessionFromHistoryAsync(SessionHistoryItemViewModel? item)
    {
        if (item is null) return;
        SessionToResume = item.Summary;
        // The history panel closes only after the resume finishes; if resuming throws, the panel
        // stays open.
        await ResumeSessionAsync();
        IsHistoryOpen = false;
    }

    [RelayCommand]
    private void SwitchAuthMode(string? mode)
    {
        // Blank or null selects "login"; other values are trimmed and lowercased, so " Devices "
        // becomes "devices".
        AuthMode = string.IsNullOrWhiteSpace(mode) ? "login" : mode.Trim().ToLowerInvariant();
        AuthStatusCode = string.Empty;
        AuthStatusMessage = string.Empty;
        IsAuthStatusError = false;
        // Switching mode clears any previous status and shows the recent email picker again.
        _showRecentEmailPicker = true;
        OnPropertyChanged(nameof(IsRecentEmailPickerVisible));
    }

    [RelayCommand]
    private void SelectRecentEmail(string email)
    {
        AuthEmail = email;
        _showRecentEmailPicker = false;
        OnPropertyChanged(nameof(IsRecentEmailPickerVisible));
    }

    [RelayCommand]
    private async Task LoginAsync()
    {
        // A missing auth service or a sign-in already in progress makes the command do nothing,
        // which prevents overlapping logins.
        if (_desktopAuthService is null || IsAuthBusy)
            return;

        if (!IsNativePasswordLoginEnabled)
        {
            AuthStatusCode = "browser_login_required";
            IsAuthStatusError = true;
            AuthStatusMessage = "Password sign-in is disabled in desktop. Use 'Sign in with browser'.";
            return;
        }

        IsAuthBusy = true;
        AuthStatusCode = string.Empty;
        AuthStatusMessage = string.Empty;

        try
        {
            var result = await _desktopAuthService.LoginAsync(AuthEmail, AuthPassword);
            if (!result.Success)
            {
                AuthStatusCode = result.Code ?? string.Empty;
                IsAuthStatusError = true;
                // A null code is treated as wrong credentials, and unknown codes show the server
                // message when one is given.
                AuthStatusMessage = result.Code switch
                {
                    "browser_login_required" => "Password sign-in is disabled in desktop. Use 'Sign in with browser'.",
                    "email_not_confirmed" => "Your email isn't verified. Check your inbox or resend the verification email.",
                    "login_failed" or null => "Incorrect email or password.",
                    "device_limit_exceeded" => "Device limit reached. Use device management to replace an old device.",
                    "network_error" => result.Message ?? "Unable to reach the server.",
                    _ => result.Message ?? "Unable to sign in."
                };
                // This check ignores case, and the device-limit message it sets is the one the
                // user finally sees.
                if (string.Equals(result.Code, "device_limit_exceeded", StringComparison.OrdinalIgnoreCase))
                {
                    AuthStatusMessage = "Device limit reached. Manage devices in browser to continue.";
                }
                return;
            }

            AuthStatusCode = string.Empty;
            IsAuthStatusError = false;
            SaveRecentAuthEmail(AuthEmail);
            // The password is cleared only after a successful sign-in; on failure it stays so the
            // user can correct it.
            AuthPassword = string.Empty;
            IsBootstrapping = true;
            if (_authGuardService is not null)
            {
                var guard = await _authGuardService.ValidateNowAsync();
                ApplyAuthGuardState(guard);
                // When the guard is waiting for a device seat, the method returns before any data
                // loads, with IsBootstrapping still set.
                if (WaitsForDeviceSeat(guard))
                    return;
            }

            // Cloud bootstrap runs when no guard exists or the guard allows cloud access; the
            // later loads run either way, in this order.
            if (_authGuardService?.IsCloudAllowed ?? true)
            {
                await TryApplyCloudBootstrapAsync();
            }
            await LoadAndApplyBehaviorSettingsAsync();
            await LoadLyricsLibraryAsync();
            await InitializeSessionAsync();
            await RefreshResourceReadinessAsync();
        }
        finally
        {
            IsAuthBusy = false;
        }
    }

    [RelayCommand]
    private async Task LoginWithBrowserAsync()
    {
        if (_desktopAuthService is null || IsAuthBusy)
            return;

        IsAuthBusy = true;
        AuthStatusCode = string.Empty;
        IsAuthStatusError = false;
        // The status is set before the browser call so the user sees it while the await waits for
        // approval in the browser.
        AuthStatusMessage = "Opening browser for secure sign-in...";

        try
        {
            var result = await _desktopAuthService.LoginWithBrowserAsync();
            if (!result.Success)
            {
                AuthStatusCode = result.Code ?? string.Empty;
                IsAuthStatusError = true;
                // The two poll connection codes share one retry message; any unlisted code shows
                // the server message or a generic failure.
                AuthStatusMessage = result.Code switch
                {
                    "device_limit_exceeded" => "Device limit reached. Manage devices in browser to continue.",
                    "browser_auth_denied" => "Browser sign-in was cancelled. Try again when ready.",
                    "browser_auth_expired" => "Browser sign-in request expired before approval. Start again.",
                    "browser_auth_timeout" => "Still waiting for browser approval timed out. Try again.",
                    "browser_auth_poll_unstable" => "Temporary connection issue while waiting for browser approval. Please retry.",
                    "browser_auth_poll_exception" => "Temporary connection issue while waiting for browser approval. Please retry.",
                    "browser_auth_poll_invalid_payload" => "Unexpected response while waiting for browser approval. Please retry.",
                    _ => result.Message ?? "Browser sign-in failed."
                };
                return;
            }

            AuthStatusCode = string.Empty;
            IsAuthStatusError = false;
            // The server's message is shown when one is given; then the same guard check and load
            // order as password sign-in follows.
            AuthStatusMessage = result.Message ?? "Signed in successfully.";
            IsBootstrapping = true;
            if (_authGuardService is not null)
            {
                var guard = await _authGuardService.ValidateNowAsync();
                ApplyAuthGuardState(guard);
                if (WaitsForDeviceSeat(guard))
                    return;
            }

            if (_authGuardService?.IsCloudAllowed ?? true)
            {
                await TryApplyCloudBootstrapAsync();
            }
            await LoadAndApplyBehaviorSettingsAsync();
            await LoadLyricsLibraryAsync();
            await InitializeSessionAsync();
            await RefreshResourceReadinessAsync();
        }
        finally
        {
            IsAuthBusy = false;
        }
    }
}
