/*
 * Projects the approved verses and quotes into the visible list, resolves verse version labels,
 * refreshes verse text when the selected Bible version changes, shuts the view model down, and
 * drives remote-control pairing and trusted devices. `_approvedOrder` is the backing order; each
 * reorder, filter change or approved refresh here mutates it and then calls
 * `RebuildApprovedOrder`, which fills `OrderedApprovedItems` from it. The remote-control commands
 * call `_remoteControlService` and `_cloudApiClient` and report outcomes through `StatusMessage`,
 * mostly catching and logging failures. `Dispose` detaches handlers and stops timers and capture,
 * then gives session finalization up to three seconds before letting the close continue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TelriRix.Application.Configuration;
using TelriRix.Application.DTOs;
using TelriRix.Application.Interfaces;
using TelriRix.Domain.Entities;
using TelriRix.Desktop.Services;
using TelriRix.Desktop.Views;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;

namespace TelriRix.Desktop.ViewModels;

public partial class LiveCastViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Regenerates `OrderedApprovedItems` from `_approvedOrder`: newest-first uses the stored
    /// order, otherwise the order is reversed. Entries that are neither `BibleVerse` nor `Quote`
    /// are skipped, and every row view model is created anew on each call.
    /// </summary>
    private void RebuildApprovedOrder()
    {
        // Modes are compared case-sensitively against "All", "Verses" and "Quotes"; any other
        // value leaves the rebuilt list empty.
        var mode = StagedFilterMode;
        IEnumerable<object> ordered = StagedSortNewestFirst
            ? _approvedOrder
            : _approvedOrder.AsEnumerable().Reverse();

        OrderedApprovedItems.Clear();
        foreach (var item in ordered)
        {
            if (item is BibleVerse v)
            {
                if (mode == "All" || mode == "Verses")
                {
                    // The fallback is off, so a verse with no version data of its own gets no
                    // label rather than the currently selected version; a blank label leaves the
                    // reference without a suffix, otherwise it reads like "Ref (ABC)".
                    var version = ResolveVerseVersionDisplayLabel(v, allowCurrentFallback: false);
                    // The last argument is true only when this verse matches the staged item: type
                    // and reference ignoring case, text compared ordinally.
                    OrderedApprovedItems.Add(new ApprovedItemViewModel(
                        "Verse",
                        string.IsNullOrWhiteSpace(version) ? v.Reference : $"{v.Reference} ({version})",
                        v.Text, v.Timestamp, v, null,
                        IsApprovedPinned(v),
                        string.Equals(StagedType, "verse", StringComparison.OrdinalIgnoreCase)
                        && string.Equals(v.Reference, StagedReference, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(v.Text, StagedText, StringComparison.Ordinal)));
                }
            }
            else if (item is Quote q)
            {
                if (mode == "All" || mode == "Quotes")
                {
                    // A quote with a null title is shown with an empty title, and its title is
                    // what gets compared against `StagedReference`.
                    OrderedApprovedItems.Add(new ApprovedItemViewModel(
                        "Quote", q.Title ?? "", q.Text, q.Timestamp, null, q,
                        IsApprovedPinned(q),
                        string.Equals(StagedType, "quote", StringComparison.OrdinalIgnoreCase)
                        && string.Equals(q.Title, StagedReference, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(q.Text, StagedText, StringComparison.Ordinal)));
                }
            }
        }
    }

    /// <summary>
    /// Instance overload that supplies `AvailableVersions` and passes `BibleVersionLabel` as the
    /// fallback only when `allowCurrentFallback` is true.
    /// </summary>
    private string ResolveVerseVersionDisplayLabel(BibleVerse verse, bool allowCurrentFallback)
    {
        return ResolveVerseVersionDisplayLabel(
            verse,
            AvailableVersions,
            allowCurrentFallback ? BibleVersionLabel : null);
    }

    /// <summary>
    /// Resolution order: the trimmed abbreviation of the available version whose Id equals
    /// `verse.VersionId` ignoring case, then the normalized `VersionLabel`, then the trimmed
    /// fallback, then the normalized `VersionId`; if all are blank the result is an empty string.
    /// </summary>
    public static string ResolveVerseVersionDisplayLabel(
        BibleVerse verse,
        IReadOnlyCollection<TelriRix.Application.DTOs.BibleVersionDto> availableVersions,
        string? currentVersionLabelFallback = null)
    {
        // Prefer version metadata resolved at detection time.
        if (!string.IsNullOrWhiteSpace(verse.VersionId))
        {
            var versionMatch = availableVersions.FirstOrDefault(v =>
                string.Equals(v.Id, verse.VersionId, StringComparison.OrdinalIgnoreCase));
            // A missing match or a blank abbreviation falls through to the label checks below
            // instead of returning.
            if (!string.IsNullOrWhiteSpace(versionMatch?.Abbreviation))
                return versionMatch.Abbreviation.Trim();
        }

        if (!string.IsNullOrWhiteSpace(verse.VersionLabel))
            return NormalizeVersionLabel(verse.VersionLabel);

        if (!string.IsNullOrWhiteSpace(currentVersionLabelFallback))
            return currentVersionLabelFallback.Trim();

        return NormalizeVersionLabel(verse.VersionId);
    }

    /// <summary>
    /// Blank input gives an empty string and input without an underscore is returned trimmed;
    /// otherwise the last non-empty segment is upper-cased, so "abc_def" becomes "DEF". Input made
    /// only of underscores has no segments and is returned as trimmed.
    /// </summary>
    private static string NormalizeVersionLabel(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        var trimmed = value.Trim();
        if (!trimmed.Contains('_', StringComparison.Ordinal))
            return trimmed;

        var parts = trimmed.Split('_', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length == 0)
            return trimmed;

        return parts[^1].ToUpperInvariant();
    }

    [RelayCommand]
    private void SetStagedFilter(string mode)
    {
        // The new mode takes effect at once because the list is rebuilt right after it is stored.
        StagedFilterMode = mode;
        RebuildApprovedOrder();
    }

    [RelayCommand]
    private void MoveApprovedItem((int from, int to) args)
    {
        // Indices address `_approvedOrder`, not the visible list, which is reversed in
        // oldest-first mode. Out-of-range or equal indices do nothing. After removal and insertion
        // the item sits exactly at `to`: in a list of five, moving 0 to 3 leaves it at index 3.
        var (from, to) = args;
        if (from < 0 || to < 0 || from >= _approvedOrder.Count || to >= _approvedOrder.Count || from == to)
            return;
        var item = _approvedOrder[from];
        _approvedOrder.RemoveAt(from);
        _approvedOrder.Insert(to, item);
        RebuildApprovedOrder();
    }

    /// <summary>
    /// Direction-aware drop: moves <paramref name="dragged"/> next to
    /// <paramref name="target"/> based on their visible positions.
    /// </summary>
    public void MoveApprovedItemByViewModels(ApprovedItemViewModel dragged, ApprovedItemViewModel target)
    {
        // Each row wraps either a verse or a quote; the verse is taken first, and a row with
        // neither is ignored.
        var draggedModel = (object?)dragged.Verse ?? dragged.Quote;
        var targetModel = (object?)target.Verse ?? target.Quote;
        if (draggedModel is null || targetModel is null || ReferenceEquals(draggedModel, targetModel))
            return;

        // `IndexOf` locates the first equal entry, so positions come from the backing list rather
        // than from the rows' visible positions.
        var fromIndex = _approvedOrder.IndexOf(draggedModel);
        var toIndex = _approvedOrder.IndexOf(targetModel);
        if (fromIndex < 0 || toIndex < 0 || fromIndex == toIndex)
            return;

        // Removing the dragged item first shifts every later index down by one, so inserting at
        // the target's original index lands the item just after the target when it moved along
        // the list and just before it when it moved back. Example: from 1, to 4 in a list of six;
        // after removal the target is at 3 and the item goes to 4. The visible list is
        // _approvedOrder or its reverse, so in both sort modes the item takes the target's place.
        _approvedOrder.RemoveAt(fromIndex);
        _approvedOrder.Insert(toIndex, draggedModel);
        RebuildApprovedOrder();
    }

    [RelayCommand]
    private async Task RefreshPendingVersesForSelectedVersionAsync()
    {
        // Nothing happens until a version is selected.
        if (string.IsNullOrWhiteSpace(SelectedVersionId)) return;
        var updated = new List<(PendingVerseItem oldItem, PendingVerseItem newItem)>();
        // The loop walks a snapshot because it awaits between items; replacements are collected
        // and applied afterward by looking each old item up again, so an item removed meanwhile is
        // skipped.
        foreach (var item in PendingItems.OfType<PendingVerseItem>().ToList())
        {
            var v = item.Verse;
            if (v.BookId == null) continue;
            // Lookups run one at a time; verses without a `BookId` are skipped, and a null result
            // or identical text keeps the old item.
            var newVerse = await _bibleService.GetVerseAsync(v.BookId, v.Chapter, v.Verse, SelectedVersionId);
            if (newVerse == null || newVerse.Text == v.Text) continue;
            // The replacement keeps the original `AddedAt` so the pending order is not disturbed.
            updated.Add((item, new PendingVerseItem(item.AddedAt, newVerse)));
        }
        foreach (var (oldItem, newItem) in updated)
        {
            var index = PendingItems.IndexOf(oldItem);
            if (index >= 0)
                PendingItems[index] = newItem;
        }
    }

    [RelayCommand]
    private async Task RefreshApprovedVersesForSelectedVersionAsync()
    {
        if (string.IsNullOrWhiteSpace(SelectedVersionId)) return;

        // Refresh single-verse staged bible entries that are still verse-backed.
        for (var i = 0; i < StagedVerses.Count; i++)
        {
            var existing = StagedVerses[i];
            if (existing.BookId == null) continue;
            // Staged verses are replaced in place; `CloneVerseForStaging` is given the existing
            // timestamp so the entry keeps its staging time.
            var newVerse = await _bibleService.GetVerseAsync(existing.BookId, existing.Chapter, existing.Verse, SelectedVersionId);
            if (newVerse == null || newVerse.Text == existing.Text) continue;
            StagedVerses[i] = CloneVerseForStaging(newVerse, existing.Timestamp);
        }

        // Approved verses are then re-pointed at the first staged verse with the same book,
        // chapter and verse, so the approved rows show the new text; quotes and unmatched verses
        // are left as they are.
        for (var i = 0; i < _approvedOrder.Count; i++)
        {
            if (_approvedOrder[i] is BibleVerse av)
            {
                var updated = StagedVerses.FirstOrDefault(v => v.BookId == av.BookId && v.Chapter == av.Chapter && v.Verse == av.Verse);
                if (updated != null) _approvedOrder[i] = updated;
            }
        }
        RebuildApprovedOrder();
    }

    /// <summary>
    /// Returns the current user id or throws `InvalidOperationException`. The sign-in message is
    /// set only when online auth is required. `SaveRemoteControlPreferencesAsync` catches the
    /// exception, while during shutdown it reaches the catch in `Dispose`.
    /// </summary>
    private async Task<string> GetRequiredUserIdAsync()
    {
        var userId = await _currentUserService.GetUserIdAsync();
        if (!string.IsNullOrWhiteSpace(userId))
            return userId;

        _logger.LogWarning(
            "LiveCast user-scoped operation blocked: unresolved user identity. authRequired={AuthRequired} authReason={AuthReason}",
            _desktopCloudOptions.RequireOnlineAuth,
            _authGuardService?.Reason ?? "unknown");

        if (_desktopCloudOptions.RequireOnlineAuth)
            StatusMessage = "Sign in required to access user-scoped desktop data.";

        throw new InvalidOperationException("Unable to resolve current user identity for LiveCast operation.");
    }

    /// <summary>
    /// The NDI stop, the stage-window close and session finalization each have their own try block,
    /// so a failure in one still lets the later steps run.
    /// </summary>
    public void Dispose()
    {
        if (_updateService != null)
            _updateService.UpdateReady -= OnUpdateReady;
        if (_authGuardService != null)
            _authGuardService.StateChanged -= OnAuthGuardStateChanged;
        Settings.ThemeDraftSaved -= OnThemeDraftSaved;
        Settings.ThemeSelectionChanged -= OnThemeSelectionChanged;
        Settings.ThemeEditorOpenRequested -= OnThemeEditorOpenRequested;
        Settings.CreativeDataImported -= OnCreativeDataImported;
        _sttService.TranscriptReceived -= OnTranscriptReceived;
        if (_effectiveSttRuntimeStatusSource is not null)
            _effectiveSttRuntimeStatusSource.RuntimeStatusChanged -= OnSttRuntimeStatusChanged;
        _searchService.OnVerseFound -= OnVerseFound;
        _searchService.OnInferredVersesFound -= OnInferredVersesFound;
        _autoSaveTimer?.Dispose();
        _inactivityWarningTimer?.Dispose();
        _partialDetectionCts?.Cancel();
        _partialDetectionCts?.Dispose();
        CancelPartialAutoSearch();
        _resourceSetupCts?.Cancel();
        _resourceSetupCts?.Dispose();
        StopAudioLevelPolling();
        try
        {
            if (_ndiService?.IsRunning == true)
            {
                // Blocks synchronously on the async stop because `Dispose` cannot await.
                _ndiService.StopCaptureAsync().GetAwaiter().GetResult();
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to stop NDI capture during desktop shutdown");
        }

        try
        {
            _stageWindow?.Close();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to close stage window during desktop shutdown");
        }

        try
        {
            // Finalization runs on the thread pool and is waited on for at most three seconds; on
            // timeout the close goes on while the task keeps running. A fault within that window
            // surfaces from `Wait` and is logged as an error.
            var closeTask = Task.Run(FinalizeSessionOnShutdownAsync);
            var completed = closeTask.Wait(TimeSpan.FromSeconds(3));
            if (!completed)
            {
                _logger.LogWarning("Timed out finalizing session on shutdown; continuing close.");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to finalize session on desktop shutdown");
        }
    }

    /// <summary>
    /// Order matters: pending lyrics cues are flushed (with a two-second argument), remote control
    /// is stopped, recording is stopped and its usage tracked, the snapshot is saved, and only then
    /// is the session ended or deleted.
    /// </summary>
    private async Task FinalizeSessionOnShutdownAsync()
    {
        await FlushPendingLyricsCuePersistAsync(TimeSpan.FromSeconds(2));
        if (_remoteControlService?.IsEnabled == true)
        {
            await _remoteControlService.StopAsync();
        }

        // Errors from stopping capture or speech-to-text are swallowed so usage tracking and the
        // `IsRecording` reset still run.
        if (IsRecording)
        {
            try
            {
                var captureService = GetAudioCaptureService();
                captureService?.Stop();
                await _sttService.StopAsync();
            }
            catch
            {
                // Best-effort shutdown still finalizes the session snapshot below.
            }

            await TrackFinalSttUsageAsync();
            IsRecording = false;
        }

        if (!_discardUnsavedChangesOnShutdown)
        {
            // Preserve detections and cue text when the app closes.
            await SaveSessionSnapshotAsync();
        }

        // Without an active session only the snapshot above is written.
        if (ActiveSessionId is null)
            return;

        // If the user cannot be resolved this throws and `ActiveSessionId` stays set.
        var userId = await GetRequiredUserIdAsync();
        // A session with content is ended; an empty one is deleted rather than kept.
        if (SessionHasContent())
            await _sessionService.EndSessionAsync(ActiveSessionId.Value, userId);
        else
            await _sessionService.DeleteSessionAsync(ActiveSessionId.Value, userId);

        ActiveSessionId = null;
    }

    [RelayCommand]
    private void OpenRemoteControlModal()
    {
        IsRemoteControlModalOpen = true;
        // The refresh is fire-and-forget; it catches its own exceptions and reports them through
        // `StatusMessage`.
        _ = RefreshTrustedRemoteDevicesAsync();
    }

    [RelayCommand]
    private void CloseRemoteControlModal()
    {
        IsRemoteControlModalOpen = false;
    }

    [RelayCommand]
    private async Task RefreshTrustedRemoteDevicesAsync()
    {
        // The loading flag is shared with revoke, so either operation returns silently while the
        // other runs.
        if (_cloudApiClient is null || IsTrustedRemoteDevicesLoading)
            return;

        IsTrustedRemoteDevicesLoading = true;
        try
        {
            var devices = await _cloudApiClient.GetTrustedRemoteDevicesAsync();
            // The list update is posted to the UI thread, where it is cleared and refilled only
            // with devices that are unrevoked and whose status is "active" ignoring case; a null
            // result just clears the list.
            Dispatcher.UIThread.Post(() =>
            {
                TrustedRemoteDevices.Clear();
                if (devices is null)
                    return;

                foreach (var device in devices.Where(d => !d.RevokedAtUtc.HasValue && string.Equals(d.Status, "active", StringComparison.OrdinalIgnoreCase)))
                    TrustedRemoteDevices.Add(device);
            });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to refresh trusted remote devices");
            StatusMessage = "Could not load trusted remotes.";
        }
        finally
        {
            IsTrustedRemoteDevicesLoading = false;
        }
    }

    [RelayCommand]
    private async Task RevokeTrustedRemoteDeviceAsync(DesktopTrustedRemoteDeviceDto? device)
    {
        if (device is null || _cloudApiClient is null || IsTrustedRemoteDevicesLoading)
            return;

        IsTrustedRemoteDevicesLoading = true;
        try
        {
            // The revoke call sends a fixed reason string; on success the device leaves the local
            // list without a full refresh.
            var result = await _cloudApiClient.RevokeTrustedRemoteDeviceAsync(device.Id, "user_revoked_from_desktop");
            if (result?.Success == true)
            {
                StatusMessage = result.Message ?? $"Revoked trusted remote '{device.DisplayName}'.";
                TrustedRemoteDevices.Remove(device);
                // `HasTrustedRemoteDevices` is notified explicitly after the removal.
                OnPropertyChanged(nameof(HasTrustedRemoteDevices));
            }
            else
            {
                StatusMessage = result?.Message ?? "Could not revoke trusted remote.";
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to revoke trusted remote device");
            StatusMessage = "Could not revoke trusted remote.";
        }
        finally
        {
            IsTrustedRemoteDevicesLoading = false;
        }
    }

    [RelayCommand]
    private async Task EnableRemoteControlAsync()
    {
        if (_remoteControlService is null) return;
        try
        {
            await _remoteControlService.StartAsync();
            // Raising `RemoteControl` makes bindings re-read the service state after it starts.
            OnPropertyChanged(nameof(RemoteControl));
            StatusMessage = "Remote control enabled";
            // The email attempt runs only after a successful start and obeys the email preference;
            // if it throws, the catch shows the exception message.
            await TryEmailRemoteSessionDetailsAsync("manual");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to enable remote control");
            StatusMessage = ex.Message;
        }
    }

    [RelayCommand]
    private async Task StopRemoteControlAsync()
    {
        if (_remoteControlService is null) return;
        // Unlike enable, stopping has no catch, so a failure propagates to the command.
        await _remoteControlService.StopAsync();
        OnPropertyChanged(nameof(RemoteControl));
        StatusMessage = "Remote control stopped";
    }

    [RelayCommand]
    private async Task SendRemoteSessionEmailAsync()
    {
        if (_remoteControlService?.IsEnabled != true)
        {
            StatusMessage = "Enable remote control before sending session details.";
            return;
        }

        // `force` bypasses the email preference and makes a failed send visible in the status.
        await TryEmailRemoteSessionDetailsAsync("send_now", force: true);
    }

    private async Task TryAutoStartRemoteControlAsync()
    {
        // Auto-start runs only when the preference is on, a service exists and it is not already
        // running; a failure sets a message pointing to a manual retry.
        if (!RemoteControlStartOnStartup || _remoteControlService is null || _remoteControlService.IsEnabled)
            return;

        try
        {
            await _remoteControlService.StartAsync();
            OnPropertyChanged(nameof(RemoteControl));
            StatusMessage = "Remote control started automatically";
            await TryEmailRemoteSessionDetailsAsync("startup");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to auto-start remote control");
            StatusMessage = "Remote auto-start failed. Open Remote Control to retry.";
        }
    }

    private async Task SaveRemoteControlPreferencesAsync()
    {
        try
        {
            var userId = await GetRequiredUserIdAsync();
            // Missing settings start from a new DTO; only the three remote-control fields are
            // overwritten before saving, so the other settings keep their stored values.
            var settings = await _settingsService.GetSettingsAsync(userId) ?? new UserSettingsDto();
            settings.RemoteControlStartOnStartup = RemoteControlStartOnStartup;
            settings.RemoteControlEmailSessionDetails = RemoteControlEmailSessionDetails;
            settings.RemoteControlVisibleTabs = GetRemoteControlVisibleTabs();
            await _settingsService.SaveSettingsAsync(userId, settings);
            // A running service publishes a fresh snapshot so the saved preferences are pushed out
            // without a restart.
            if (_remoteControlService?.IsEnabled == true)
                await _remoteControlService.PublishSnapshotAsync();
            StatusMessage = "Remote control preferences saved";
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to save remote control preferences");
            StatusMessage = "Could not save remote control preferences.";
        }
    }

    private async Task TryEmailRemoteSessionDetailsAsync(string trigger, bool force = false)
    {
        // Unless forced, the send is skipped when the email preference is off; it also needs a
        // client, a running service, and a non-blank session code and URL.
        if (!force && !RemoteControlEmailSessionDetails)
            return;
        if (_cloudApiClient is null || _remoteControlService?.IsEnabled != true)
            return;
        if (string.IsNullOrWhiteSpace(_remoteControlService.SessionCode) || string.IsNullOrWhiteSpace(_remoteControlService.RemoteUrl))
            return;

        // Exceptions from this call are not caught here; enable and auto-start catch them, the
        // send-now command does not.
        var result = await _cloudApiClient.EmailRemoteSessionDetailsAsync(new DesktopRemoteSessionEmailRequestDto
        {
            SessionCode = _remoteControlService.SessionCode,
            RemoteUrl = _remoteControlService.RemoteUrl,
            ExpiresAtUtc = _remoteControlService.SessionExpiresAtUtc
        });

        // Success logs the trigger and updates the status; a failure stays silent unless the send
        // was forced.
        if (result?.Success == true)
        {
            _logger.LogInformation("Remote session email requested. Trigger={Trigger}", trigger);
            StatusMessage = "Remote session details sent to your email";
        }
        else if (force)
        {
            StatusMessage = result?.Message ?? "Could not send remote session details.";
        }
    }

    [RelayCommand]
    private async Task ApproveRemotePairingAsync(RemotePendingRequestViewModel? request)
    {
        if (request is null || _remoteControlService is null)
            return;

        try
        {
            // Approve and trust differ only in the `trust` flag passed to `ApproveAsync`.
            await _remoteControlService.ApproveAsync(request.RequestId, trust: false);
            StatusMessage = $"Remote approved: {request.DisplayName}";
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to approve remote pairing");
            StatusMessage = "Could not approve remote. Try again.";
        }
    }

    [RelayCommand]
    private async Task TrustRemotePairingAsync(RemotePendingRequestViewModel? request)
    {
        if (request is null || _remoteControlService is null)
            return;

        try
        {
            await _remoteControlService.ApproveAsync(request.RequestId, trust: true);
            StatusMessage = $"Remote trusted: {request.DisplayName}";
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to trust remote pairing");
            StatusMessage = "Could not trust remote. Apply server migrations, then try again.";
        }
    }

    [RelayCommand]
    private async Task RejectRemotePairingAsync(RemotePendingRequestViewModel? request)
    {
        if (request is null || _remoteControlService is null)
            return;

        try
        {
            // Declining uses the same request id as approval; a failure is logged and the user is
            // asked to retry.
            await _remoteControlService.RejectAsync(request.RequestId);
            StatusMessage = $"Remote declined: {request.DisplayName}";
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to reject remote pairing");
            StatusMessage = "Could not decline remote. Try again.";
        }
    }
}
