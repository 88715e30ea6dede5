/*
 * Implements the sign-in commands, a short list of recently used sign-in emails, session history
 * actions and the local AI resource setup flow for one view model whose observable properties
 * drive the UI. Auth commands call the desktop auth service one at a time, guarded by IsAuthBusy,
 * and report through AuthStatusMessage. History actions fetch, expand, delete, summarize and
 * export session rows, marking each row busy while its call runs. Resource setup reads a readiness
 * snapshot from the model download service, and consent is saved to user settings before a
 * download starts. The download reports progress into the banner fields and records completion in
 * settings.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Avalonia;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using TelriRix.Application.DTOs;
using TelriRix.Desktop.Services;
using TelriRix.Desktop.Models;
using AvaloniaApplication = Avalonia.Application;

namespace TelriRix.Desktop.ViewModels;

public partial class LiveCastViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Handles a deep link that reaches the app after approval in the browser. It only updates the
    /// status text and does not complete sign-in itself.
    /// </summary>
    public void NotifyExternalAuthCompletion(Uri deepLink)
    {
        if (deepLink is null)
            return;

        if (!string.Equals(deepLink.Scheme, "telririx", StringComparison.OrdinalIgnoreCase))
            return;

        if (!string.Equals(deepLink.Host, "auth-complete", StringComparison.OrdinalIgnoreCase))
            return;

        // Once signed in, the status text is left alone so this message cannot replace a later
        // state.
        if (_desktopAuthService?.IsAuthenticated == true)
            return;

        IsAuthStatusError = false;
        AuthStatusCode = string.Empty;
        AuthStatusMessage = "Browser approval complete. Finishing sign-in in the app...";
    }

    // ── Auth commands ────────────────────────────────────────────────────────

    [RelayCommand]
    private async Task RegisterAsync()
    {
        // Does nothing when there is no auth service or another auth call is still running. The
        // busy flag is set before the await and cleared in finally, so it is reset even if the
        // service throws. The exception itself is not caught here.
        if (_desktopAuthService is null || IsAuthBusy) return;

        IsAuthBusy = true;
        try
        {
            var result = await _desktopAuthService.RegisterAsync(new DesktopRegisterRequestDto
            {
                Email = AuthEmail,
                Password = AuthPassword,
                FirstName = AuthFirstName,
                LastName = AuthLastName,
                Organisation = AuthOrganisation
            });

            // A message from the service is shown when present; otherwise the text depends on
            // Success.
            AuthStatusMessage = result.Message ?? (result.Success ? "Registration successful." : "Registration failed.");
            if (result.Success)
            {
                // After a successful registration the form switches to login so the user can sign
                // in with the new account.
                AuthMode = "login";
            }
        }
        finally
        {
            IsAuthBusy = false;
        }
    }

    /// <summary>
    /// Sends a reset request for AuthEmail. The fallback text reads the same whether or not the
    /// account exists.
    /// </summary>
    [RelayCommand]
    private async Task ForgotPasswordAsync()
    {
        if (_desktopAuthService is null || IsAuthBusy) return;

        IsAuthBusy = true;
        try
        {
            var result = await _desktopAuthService.ForgotPasswordAsync(AuthEmail);
            AuthStatusMessage = result.Message ?? "If account exists, reset instructions were sent.";
        }
        finally
        {
            IsAuthBusy = false;
        }
    }

    /// <summary>
    /// Sends AuthEmail, AuthResetToken and AuthPassword to the service, so AuthPassword carries the
    /// new password here. On success the form returns to login.
    /// </summary>
    [RelayCommand]
    private async Task ResetPasswordAsync()
    {
        if (_desktopAuthService is null || IsAuthBusy) return;

        IsAuthBusy = true;
        try
        {
            var result = await _desktopAuthService.ResetPasswordAsync(AuthEmail, AuthResetToken, AuthPassword);
            AuthStatusMessage = result.Message ?? (result.Success ? "Password reset successful." : "Reset failed.");
            if (result.Success)
            {
                AuthMode = "login";
            }
        }
        finally
        {
            IsAuthBusy = false;
        }
    }

    /// <summary>
    /// Requests a new confirmation email for AuthEmail, with the same busy guard and the same
    /// neutral fallback text as the forgot-password command.
    /// </summary>
    [RelayCommand]
    private async Task ResendConfirmationAsync()
    {
        if (_desktopAuthService is null || IsAuthBusy) return;

        IsAuthBusy = true;
        try
        {
            var result = await _desktopAuthService.ResendConfirmationAsync(AuthEmail);
            AuthStatusMessage = result.Message ?? "If account exists, confirmation email was sent.";
        }
        finally
        {
            IsAuthBusy = false;
        }
    }

    [RelayCommand]
    private async Task LogoutAsync()
    {
        // Without the auth service nothing is undone, even when the guard service exists. When the
        // guard service exists it performs the logout in place of the auth service.
        if (_desktopAuthService is null) return;
        if (_authGuardService is not null)
            await _authGuardService.ForceLogoutAsync();
        else
            await _desktopAuthService.LogoutAsync();
        // Drops cached user settings and admin rights so nothing from the old account carries over
        // to the next sign-in.
        _settingsService.ResetUserCache();
        IsCurrentUserAdmin = false;

        ResetDashboardState();
        ActiveSessionId = null;

        // Puts the UI back into the sign-in gate state, with cloud actions off and the status
        // banner hidden.
        IsAuthGateVisible = true;
        IsBootstrapping = false;
        AuthMode = "login";
        AuthStatusMessage = "Signed out.";
        IsCloudActionsEnabled = false;
        IsAuthStatusBannerVisible = false;
        AuthStatusBadgeText = "Sign in";
    }

    /// <summary>
    /// Resolves to .telririx/recent-emails.json under the user profile folder and is recomputed on
    /// each access.
    /// </summary>
    private static string RecentAuthEmailsFilePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".telririx", "recent-emails.json");

    /// <summary>
    /// Reads the saved list off the UI thread and queues the collection update onto the UI thread.
    /// At most the first five entries are shown.
    /// </summary>
    private async Task LoadRecentAuthEmailsAsync()
    {
        try
        {
            var filePath = RecentAuthEmailsFilePath;
            if (!File.Exists(filePath))
                return;

            var json = await File.ReadAllTextAsync(filePath);
            // A file holding the JSON literal null deserializes to null and leaves the list
            // unchanged. Missing, unreadable or malformed files end in the empty catch, so sign-in
            // is never blocked by them.
            var emails = JsonSerializer.Deserialize<List<string>>(json);
            if (emails is null)
                return;

            Dispatcher.UIThread.Post(() =>
            {
                RecentAuthEmails.Clear();
                foreach (var email in emails.Take(5))
                    RecentAuthEmails.Add(email);

                // Raised by hand so bindings re-read HasRecentAuthEmails after the collection has
                // been refilled.
                OnPropertyChanged(nameof(HasRecentAuthEmails));
            });
        }
        catch
        {
            // Best effort — don't block login with storage failures.
        }
    }

    /// <summary>
    /// Blank or whitespace emails are never stored. The new list is built from a snapshot of the
    /// current collection. For example, with a, b, c, d, e saved, saving c gives c, a, b, d, e, and
    /// saving f gives f, a, b, c, d, which drops e.
    /// </summary>
    private void SaveRecentAuthEmail(string email)
    {
        if (string.IsNullOrWhiteSpace(email))
            return;

        try
        {
            // Reorder: move this email to front, remove duplicates, cap at 5
            var current = RecentAuthEmails.ToList();
            // List.Remove removes one exact, case-sensitive match. An address that differs only in
            // case stays as a separate entry.
            current.Remove(email);
            current.Insert(0, email);
            var top5 = current.Take(5).ToList();

            // Update the observable collection on UI thread
            Dispatcher.UIThread.Post(() =>
            {
                RecentAuthEmails.Clear();
                foreach (var e in top5)
                    RecentAuthEmails.Add(e);

                OnPropertyChanged(nameof(HasRecentAuthEmails));
            });

            // Persist to disk
            var filePath = RecentAuthEmailsFilePath;
            // The file is written from top5 and not from the collection. What reaches disk
            // therefore does not depend on when the queued UI update runs.
            Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
            File.WriteAllText(filePath, JsonSerializer.Serialize(top5));
        }
        catch
        {
            // Best effort
        }
    }

    // ── History ──────────────────────────────────────────────────────────────

    private async Task LoadHistoryAsync()
    {
        // Loads the user's sessions with the fixed arguments 1 and 30 and rebuilds SessionHistory
        // on the UI thread. Any failure, including resolving the user id, is logged and leaves the
        // existing list in place.
        IsLoadingHistory = true;
        try
        {
            var userId = await GetRequiredUserIdAsync();
            var sessions = await _sessionService.GetUserSessionsAsync(userId, 1, 30);
            Dispatcher.UIThread.Post(() =>
            {
                // The refill is queued, so it can run after IsLoadingHistory has already been
                // cleared in finally.
                SessionHistory.Clear();
                foreach (var s in sessions)
                    SessionHistory.Add(new SessionHistoryItemViewModel(s));
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load session history");
        }
        finally
        {
            IsLoadingHistory = false;
        }
    }

    /// <summary>
    /// Collapsing keeps the loaded Detail. A later expand skips the fetch because
    /// EnsureSessionDetailLoadedAsync returns early when HasDetail is set.
    /// </summary>
    [RelayCommand]
    private async Task ToggleSessionExpandedAsync(SessionHistoryItemViewModel? item)
    {
        if (item is null) return;

        if (item.IsExpanded)
        {
            item.IsExpanded = false;
            return;
        }

        item.IsExpanded = true;
        await EnsureSessionDetailLoadedAsync(item);
    }

    /// <summary>
    /// Deleting takes two steps. This command only records the row and opens the confirmation, and
    /// a row that is busy with another call is ignored.
    /// </summary>
    [RelayCommand]
    private void RequestDeleteSessionFromHistory(SessionHistoryItemViewModel? item)
    {
        if (item is null || item.IsBusy) return;
        SessionPendingDelete = item;
        ShowDeleteSessionConfirm = true;
    }

    /// <summary>
    /// Closes the confirmation and forgets the pending row without calling the service.
    /// </summary>
    [RelayCommand]
    private void CancelDeleteSessionConfirm()
    {
        ShowDeleteSessionConfirm = false;
        SessionPendingDelete = null;
    }

    /// <summary>
    /// The dialog closes after the delete attempt whether or not it worked; a failure shows on the
    /// row through ErrorMessage. If resolving the user id throws, the exception leaves this method
    /// before the dialog is closed.
    /// </summary>
    [RelayCommand]
    private async Task ConfirmDeleteSessionAsync()
    {
        if (SessionPendingDelete is null) return;
        await DeleteSessionFromHistoryAsync(SessionPendingDelete);
        ShowDeleteSessionConfirm = false;
        SessionPendingDelete = null;
    }

    /// <summary>
    /// The user id is resolved before the row is marked busy, so a failure there leaves the row
    /// untouched.
    /// </summary>
    private async Task DeleteSessionFromHistoryAsync(SessionHistoryItemViewModel? item)
    {
        if (item is null || item.IsBusy) return;

        var userId = await GetRequiredUserIdAsync();

        item.IsBusy = true;
        item.ErrorMessage = string.Empty;

        try
        {
            await _sessionService.DeleteSessionAsync(item.Summary.Id, userId);
            // The row is removed only after the service call returns without error, so a failed
            // delete keeps it visible with its error text.
            SessionHistory.Remove(item);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to delete session {SessionId}", item.Summary.Id);
            item.ErrorMessage = ex.Message;
        }
        finally
        {
            item.IsBusy = false;
        }
    }

    /// <summary>
    /// Uses IsSummaryBusy instead of IsBusy, so a summary request can run while a detail load or
    /// delete is in progress on the same row.
    /// </summary>
    [RelayCommand]
    private async Task SummarizeSessionFromHistoryAsync(SessionHistoryItemViewModel? item)
    {
        if (item is null || item.IsSummaryBusy) return;

        var userId = await GetRequiredUserIdAsync();

        item.IsSummaryBusy = true;
        item.ErrorMessage = string.Empty;

        try
        {
            // A row that already has a summary asks the service to regenerate it rather than
            // create a first one.
            var regenerate = item.HasSummary;
            var detail = await _sessionService.GenerateSermonSummaryAsync(item.Summary.Id, userId, regenerate);
            // A null result leaves the row as it was. Otherwise the row is expanded and its
            // summary record is rebuilt from the returned detail, so the segment, verse and quote
            // counts match what is now shown.
            if (detail is not null)
            {
                item.Detail = detail;
                item.IsExpanded = true;
                item.Summary = new SessionSummaryDto
                {
                    Id = detail.Id,
                    Title = detail.Title,
                    StartedAt = detail.StartedAt,
                    EndedAt = detail.EndedAt,
                    SegmentCount = detail.Segments.Count,
                    VerseCount = detail.Verses.Count,
                    QuoteCount = detail.Quotes.Count
                };
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to summarize session {SessionId}", item.Summary.Id);
            item.ErrorMessage = ex.Message;
        }
        finally
        {
            item.IsSummaryBusy = false;
        }
    }

    /// <summary>
    /// Fetches detail once per row. It returns early when detail is already present or another call
    /// holds the row busy, and the error text is cleared before each attempt.
    /// </summary>
    private async Task EnsureSessionDetailLoadedAsync(SessionHistoryItemViewModel item)
    {
        if (item.HasDetail || item.IsBusy)
            return;

        var userId = await GetRequiredUserIdAsync();

        item.IsBusy = true;
        item.ErrorMessage = string.Empty;
        try
        {
            item.Detail = await _sessionService.GetSessionAsync(item.Summary.Id, userId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load session detail {SessionId}", item.Summary.Id);
            item.ErrorMessage = ex.Message;
        }
        finally
        {
            item.IsBusy = false;
        }
    }

    /// <summary>
    /// The text is trimmed before copying, and the status reflects the boolean result of the
    /// clipboard helper.
    /// </summary>
    [RelayCommand]
    private async Task CopySessionSummaryAsync(string? summaryText)
    {
        if (string.IsNullOrWhiteSpace(summaryText))
        {
            StatusMessage = "No summary to copy.";
            return;
        }

        StatusMessage = await TrySetClipboardTextAsync(summaryText.Trim())
            ? "AI session summary copied to clipboard."
            : "Could not copy to clipboard.";
    }

    /// <summary>
    /// Writes to a Downloads folder under the user profile and creates it if missing.
    /// File.WriteAllTextAsync replaces an existing file of the same name, so downloading twice in
    /// the same minute overwrites the first file.
    /// </summary>
    [RelayCommand]
    private async Task DownloadSessionSummaryAsync(SessionHistoryItemViewModel? item)
    {
        if (item is null || string.IsNullOrWhiteSpace(item.SummaryPreview))
        {
            StatusMessage = "No summary to download.";
            return;
        }

        try
        {
            var downloadDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            Directory.CreateDirectory(downloadDir);

            var fileName = BuildSessionSummaryFileName(item);
            var targetPath = Path.Combine(downloadDir, fileName);

            await SaveSessionSummaryToPathAsync(item, targetPath);
            StatusMessage = $"Summary downloaded: {Path.GetFileName(targetPath)}";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to download session summary for session {SessionId}", item.Summary.Id);
            StatusMessage = "Failed to download summary.";
        }
    }

    /// <summary>
    /// An empty or whitespace title falls back to session-summary. Each character that is not
    /// allowed in file names becomes an underscore; '/' is rejected on every platform, so a title
    /// of A/B gives A_B. The start time follows in yyyyMMdd-HHmm form, then .txt.
    /// </summary>
    public string BuildSessionSummaryFileName(SessionHistoryItemViewModel item)
    {
        var titleBase = string.IsNullOrWhiteSpace(item.Summary.Title)
            ? "session-summary"
            : item.Summary.Title.Trim();

        var safeTitle = string.Concat(titleBase.Select(ch =>
            Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch));

        var date = $"{item.Summary.StartedAt:yyyyMMdd-HHmm}";
        return $"{safeTitle}-{date}.txt";
    }

    /// <summary>
    /// The file holds the title, or Session Summary when the title is null, then a blank line, then
    /// the trimmed summary preview.
    /// </summary>
    public async Task SaveSessionSummaryToPathAsync(SessionHistoryItemViewModel item, string filePath)
    {
        var content = $"{item.Summary.Title ?? "Session Summary"}{Environment.NewLine}{Environment.NewLine}{item.SummaryPreview.Trim()}";
        await File.WriteAllTextAsync(filePath, content);
    }

    /// <summary>
    /// Skipped while the sign-in gate is shown and online sign-in is required. Readiness is
    /// refreshed first so the flags used below are current.
    /// </summary>
    [RelayCommand]
    public async Task InitializeResourceSetupAsync()
    {
        if (IsAuthGateVisible && _desktopCloudOptions.RequireOnlineAuth)
            return;

        await RefreshResourceReadinessAsync();
        if (_modelDownloadService is null)
            return;

        var readiness = _modelDownloadService.GetReadinessSnapshot();
        // Setup counts as complete without the local runtime when cloud quote refinement is
        // available, which is why the title then mentions the runtime fallback.
        if (IsResourceSetupCompleteFor(readiness))
        {
            IsResourceSetupComplete = true;
            IsResourceSetupBannerVisible = false;
            ResourceSetupProgress = 1d;
            ResourceSetupTitle = IsLlamaRuntimeReady ? "Resources ready" : "Resources ready (runtime fallback)";
            ResourceSetupDetail = BuildResourceReadinessDetail(readiness);
            return;
        }

        // When resources are missing at startup, no banner or consent prompt is shown. The
        // progress only reflects what is already installed, and the prompt waits until a feature
        // asks for resources.
        IsResourceSetupComplete = false;
        IsResourceSetupConsentRequired = false;
        IsResourceSetupBannerVisible = false;
        ResourceSetupProgress = ComputeInstalledResourceFraction(readiness);
        ResourceSetupTitle = "Resource setup";
        ResourceSetupDetail = BuildResourceReadinessDetail(readiness);
    }

    /// <summary>
    /// Consent is saved to user settings before the download starts, so it persists even if the
    /// download is later paused or fails. Missing settings start from a new default record.
    /// </summary>
    [RelayCommand]
    private async Task AcceptResourceSetupAsync()
    {
        var userId = await GetRequiredUserIdAsync();
        var settings = await _settingsService.GetSettingsAsync(userId) ?? new UserSettingsDto();
        settings.ResourceSetupConsentGiven = true;
        await _settingsService.SaveSettingsAsync(userId, settings);

        IsResourceSetupConsentRequired = false;
        await StartResourceSetupDownloadAsync();
    }

    /// <summary>
    /// Only hides the banner and changes its text; nothing is saved. The next feature prompt
    /// therefore reads the stored consent flag and asks again if it was never given.
    /// </summary>
    [RelayCommand]
    private async Task DeclineResourceSetupAsync()
    {
        IsResourceSetupConsentRequired = false;
        IsResourceSetupBannerVisible = false;
        IsResourceSetupInProgress = false;
        ResourceSetupTitle = "Resource setup deferred";
        ResourceSetupDetail = "Resources will download when you use a feature that needs them.";
    }

    /// <summary>
    /// Routes through AcceptResourceSetupAsync when consent is still needed, which saves consent
    /// and then starts the download itself.
    /// </summary>
    [RelayCommand]
    private async Task BeginResourceSetupAsync()
    {
        if (_modelDownloadService is null || IsResourceSetupInProgress)
            return;

        if (IsResourceSetupConsentRequired)
        {
            await AcceptResourceSetupAsync();
            return;
        }

        await StartResourceSetupDownloadAsync();
    }

    /// <summary>
    /// IsResourceSetupInProgress is the re-entry guard, so start, retry and begin cannot run two
    /// downloads at once. Every status flag is reset before the new run.
    /// </summary>
    [RelayCommand]
    private async Task StartResourceSetupDownloadAsync()
    {
        if (_modelDownloadService is null || IsResourceSetupInProgress)
            return;

        IsResourceSetupConsentRequired = false;
        IsResourceSetupInProgress = true;
        IsResourceSetupFailed = false;
        IsResourceSetupPaused = false;
        IsResourceSetupComplete = false;
        IsResourceSetupBannerVisible = true;
        ResourceSetupError = string.Empty;
        ResourceSetupTitle = "Downloading resources";
        ResourceSetupDetail = "Preparing local AI resources...";
        ResourceSetupCurrentResource = string.Empty;

        // Any earlier token source is cancelled and replaced, so this run's download listens only
        // to its own token.
        _resourceSetupCts?.Cancel();
        _resourceSetupCts = new CancellationTokenSource();

        // Progress<T> captures the synchronization context current at construction, so when this
        // runs on the UI thread the handler updates bound properties there. The fraction is
        // clamped to 0..1. For example, 5,242,880 of 10,485,760 bytes at fraction 0.5 gives 5.0 MB
        // / 10.0 MB • 50%.
        var progress = new Progress<ModelDownloadService.ModelDownloadProgress>(p =>
        {
            ResourceSetupProgress = Math.Clamp(p.AggregateFraction, 0d, 1d);
            IsResourceSetupPaused = p.IsPaused;
            ResourceSetupCurrentResource = $"{p.CurrentResource}/{p.TotalResources} • {p.ResourceName}";
            ResourceSetupTitle = p.State switch
            {
                ModelDownloadService.DownloadProgressState.Completed => "Resource download complete",
                ModelDownloadService.DownloadProgressState.Failed => "Resource download failed",
                _ => $"Downloading {p.ResourceName} ({p.CurrentResource}/{p.TotalResources})"
            };

            // When the total size is unknown (zero or less), only the downloaded amount is shown.
            var bytesText = p.AggregateTotalBytes > 0
                ? $"{FormatBytes(p.AggregateDownloadedBytes)} / {FormatBytes(p.AggregateTotalBytes)}"
                : FormatBytes(p.AggregateDownloadedBytes);

            ResourceSetupDetail = p.State switch
            {
                ModelDownloadService.DownloadProgressState.Completed => "Model downloads complete.",
                ModelDownloadService.DownloadProgressState.Failed => p.ErrorMessage ?? "An unexpected error occurred.",
                _ => $"{bytesText} • {Math.Round(Math.Clamp(p.AggregateFraction, 0d, 1d) * 100d):F0}%"
            };
        });

        try
        {
            await _modelDownloadService.DownloadMissingModelsAsync(progress, _resourceSetupCts.Token);

            // The snapshot is taken before the refresh and used for the completion check and
            // detail text below.
            var readiness = _modelDownloadService.GetReadinessSnapshot();
            await RefreshResourceReadinessAsync();

            IsResourceSetupComplete = IsResourceSetupCompleteFor(readiness);
            IsResourceSetupInProgress = false;
            IsResourceSetupFailed = false;
            // A finished download that still leaves something missing, such as the local runtime
            // with no cloud fallback, stops at 0.95 instead of 1.
            ResourceSetupProgress = IsResourceSetupComplete ? 1d : 0.95d;
            ResourceSetupTitle = IsLlamaRuntimeReady ? "Resources ready" : "Resources ready (runtime fallback)";
            ResourceSetupCurrentResource = string.Empty;
            ResourceSetupDetail = BuildResourceReadinessDetail(readiness);

            // The settings save sits inside the same try, so a failure here is reported through
            // the Download failed branch even after the files have arrived.
            var userId = await GetRequiredUserIdAsync();
            var settings = await _settingsService.GetSettingsAsync(userId) ?? new UserSettingsDto();
            settings.ResourceSetupConsentGiven = true;
            settings.ResourceSetupCompletedVersion = ResourceSetupVersion;
            await _settingsService.SaveSettingsAsync(userId, settings);
        }
        catch (OperationCanceledException)
        {
            IsResourceSetupInProgress = false;
            IsResourceSetupPaused = true;
            ResourceSetupTitle = "Download paused";
            ResourceSetupDetail = "Downloads are paused. Resume when you're ready.";
        }
        catch (Exception ex)
        {
            IsResourceSetupInProgress = false;
            IsResourceSetupFailed = true;
            ResourceSetupError = ex.Message;
            ResourceSetupTitle = "Download failed";
            ResourceSetupDetail = ex.Message;
        }
    }

    /// <summary>
    /// Pause and resume go through the download service's own paused state, not through the
    /// cancellation token. Resuming leaves the title as it is until the next progress report
    /// replaces it.
    /// </summary>
    [RelayCommand]
    private void PauseOrResumeResourceSetup()
    {
        if (_modelDownloadService is null)
            return;

        if (_modelDownloadService.IsPaused)
        {
            _modelDownloadService.ResumeDownloads();
            IsResourceSetupPaused = false;
        }
        else
        {
            _modelDownloadService.PauseDownloads();
            IsResourceSetupPaused = true;
            ResourceSetupTitle = "Download paused";
        }
    }

    /// <summary>
    /// Retries by starting a full run again, so the same in-progress guard applies.
    /// </summary>
    [RelayCommand]
    private async Task RetryResourceSetupAsync()
    {
        await StartResourceSetupDownloadAsync();
    }

    /// <summary>
    /// Reads, changes and saves the whole settings record. Failures are logged as warnings only, so
    /// the sort order still changes for the current run.
    /// </summary>
    private async Task SaveStagedSortPreferenceAsync(bool newestFirst)
    {
        try
        {
            var userId = await GetRequiredUserIdAsync();
            var settings = await _settingsService.GetSettingsAsync(userId) ?? new UserSettingsDto();
            settings.StagedSortNewestFirst = newestFirst;
            await _settingsService.SaveSettingsAsync(userId, settings);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to persist staged sort preference");
        }
    }

    /// <summary>
    /// The banner cannot be dismissed while a download is running or consent is pending, because
    /// those states need user action through it.
    /// </summary>
    [RelayCommand]
    private void DismissResourceBanner()
    {
        if (IsResourceSetupInProgress || IsResourceSetupConsentRequired)
            return;

        IsResourceSetupBannerVisible = false;
    }

    /// <summary>
    /// Falls back to .telririx/models under the user profile when the service is absent. The folder
    /// is created first so the platform launcher always has a directory to open.
    /// </summary>
    [RelayCommand]
    private void OpenResourceModelsFolder()
    {
        var path = _modelDownloadService?.GetModelsDirectory()
                   ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".telririx", "models");
        Directory.CreateDirectory(path);

        try
        {
            if (OperatingSystem.IsWindows())
            {
                // The path is quoted so folders whose names contain spaces reach explorer as one
                // argument.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer", $"\"{path}\"")
                {
                    UseShellExecute = true
                });
            }
            else if (OperatingSystem.IsMacOS())
            {
                System.Diagnostics.Process.Start("open", path);
            }
            else
            {
                System.Diagnostics.Process.Start("xdg-open", path);
            }
        }
        catch (Exception ex)
        {
            // A launcher that is missing or fails only produces a warning in the log.
            _logger.LogWarning(ex, "Failed to open models folder");
        }
    }

    /// <summary>
    /// Copies the four readiness flags and recomputes completion. While a download is running, the
    /// detail and title are left to the progress handler.
    /// </summary>
    private async Task RefreshResourceReadinessAsync()
    {
        if (_modelDownloadService is null)
            return;

        var readiness = _modelDownloadService.GetReadinessSnapshot();

        IsWhisperReady = readiness.WhisperReady;
        IsEmbeddingReady = readiness.EmbeddingReady;
        IsQuoteModelReady = readiness.QuoteModelReady;
        IsLlamaRuntimeReady = readiness.LlamaRuntimeReady;
        IsResourceSetupComplete = IsResourceSetupCompleteFor(readiness);

        if (!IsResourceSetupInProgress)
        {
            ResourceSetupDetail = BuildResourceReadinessDetail(readiness);
        }

        if (IsResourceSetupComplete)
        {
            ResourceSetupProgress = 1d;
            if (!IsResourceSetupInProgress)
            {
                ResourceSetupTitle = IsLlamaRuntimeReady ? "Resources ready" : "Resources ready (runtime fallback)";
            }
        }
        else if (!IsResourceSetupInProgress && !IsResourceSetupPaused && !IsResourceSetupFailed && !IsResourceSetupConsentRequired)
        {
            ResourceSetupProgress = ComputeInstalledResourceFraction(readiness);
            ResourceSetupTitle = "Resource setup";
        }

        // Keeps the method asynchronous even though nothing above awaits.
        await Task.CompletedTask;
    }

    /// <summary>
    /// Each public entry point passes the feature that needs resources, and the banner text is
    /// chosen from that feature.
    /// </summary>
    public Task PromptResourceSetupForListeningAsync() =>
        PromptResourceSetupForFeatureAsync(ResourceSetupFeatureDemand.Listening);

    public Task PromptResourceSetupForSemanticSearchAsync() =>
        PromptResourceSetupForFeatureAsync(ResourceSetupFeatureDemand.SemanticSearch);

    public Task PromptResourceSetupForQuoteRefinementAsync() =>
        PromptResourceSetupForFeatureAsync(ResourceSetupFeatureDemand.QuoteRefinement);

    /// <summary>
    /// Shows the banner only when setup is incomplete. Whether consent is required is read from the
    /// saved settings, not from the current flag.
    /// </summary>
    private async Task PromptResourceSetupForFeatureAsync(ResourceSetupFeatureDemand feature)
    {
        // Quote refinement: skip prompt when cloud is available; we'll use cloud at runtime.
        if (feature == ResourceSetupFeatureDemand.QuoteRefinement && IsCloudQuoteRefinementAvailable)
            return;

        await RefreshResourceReadinessAsync();

        if (_modelDownloadService is null || IsResourceSetupComplete)
            return;

        var userId = await GetRequiredUserIdAsync();
        var settings = await _settingsService.GetSettingsAsync(userId) ?? new UserSettingsDto();

        IsResourceSetupBannerVisible = true;
        IsResourceSetupConsentRequired = !settings.ResourceSetupConsentGiven;

        // When a download is already running, the banner is shown but its text stays with the
        // progress handler.
        if (IsResourceSetupInProgress)
            return;

        // For example, Listening with consent already given reads: The Whisper speech model is
        // missing. Click Download now to continue. The text is chosen by feature, not by which
        // resources the snapshot lists as missing.
        var prompt = settings.ResourceSetupConsentGiven
            ? "Click Download now to continue."
            : "Click Start setup to download now, or Later to defer.";

        ResourceSetupTitle = feature switch
        {
            ResourceSetupFeatureDemand.Listening => "Listening requires local resources",
            ResourceSetupFeatureDemand.SemanticSearch => "Semantic search requires local resources",
            ResourceSetupFeatureDemand.QuoteRefinement => "Quote refinement requires local resources",
            _ => "Resource setup"
        };

        ResourceSetupDetail = feature switch
        {
            ResourceSetupFeatureDemand.Listening => $"The Whisper speech model is missing. {prompt}",
            ResourceSetupFeatureDemand.SemanticSearch => $"The semantic search model is missing. {prompt}",
            ResourceSetupFeatureDemand.QuoteRefinement => $"Local quote runtime is missing. Cloud quote refinement will be used when online. {prompt}",
            _ => BuildResourceReadinessDetail(_modelDownloadService.GetReadinessSnapshot())
        };
    }

    /// <summary>
    /// Lists missing items in a fixed order. The local runtime is listed only when cloud quote
    /// refinement is unavailable. For example, with only the semantic search model and the runtime
    /// missing and no cloud, the result is Still needed: semantic search model, local quote runtime
    /// (offline fallback).
    /// </summary>
    private string BuildResourceReadinessDetail(ModelDownloadService.ResourceReadinessSnapshot readiness)
    {
        var missing = new List<string>();
        if (!readiness.WhisperReady)
            missing.Add("Whisper speech model");
        if (!readiness.EmbeddingReady)
            missing.Add("semantic search model");
        if (!readiness.QuoteModelReady)
            missing.Add("quote refinement model");
        if (!readiness.LlamaRuntimeReady && !IsCloudQuoteRefinementAvailable)
            missing.Add("local quote runtime (offline fallback)");

        // With cloud available and only the runtime missing, the list is empty, so this returns
        // the all-ready text.
        if (missing.Count == 0)
            return "All AI resources are ready.";

        // Adds a note that the runtime is optional when cloud covers quote refinement and other
        // items are still missing.
        if (!readiness.LlamaRuntimeReady && IsCloudQuoteRefinementAvailable)
            return $"Still needed: {string.Join(", ", missing)}. Local quote runtime is optional while cloud quote refinement is available.";

        return $"Still needed: {string.Join(", ", missing)}.";
    }

    /// <summary>
    /// Requires an empty MissingResources list and either the local runtime or cloud quote
    /// refinement.
    /// </summary>
    private bool IsResourceSetupCompleteFor(ModelDownloadService.ResourceReadinessSnapshot readiness)
    {
        if (readiness.MissingResources.Count != 0)
            return false;
        return readiness.LlamaRuntimeReady || IsCloudQuoteRefinementAvailable;
    }

    /// <summary>
    /// Counts the three models and adds the runtime to the total only when cloud quote refinement
    /// is unavailable. For example, two models installed with cloud give 2/3 ≈ 0.67, while two
    /// models and no runtime without cloud give 2/4 = 0.5.
    /// </summary>
    private double ComputeInstalledResourceFraction(ModelDownloadService.ResourceReadinessSnapshot readiness)
    {
        var total = 3;
        var installed = 0;
        if (readiness.WhisperReady) installed++;
        if (readiness.EmbeddingReady) installed++;
        if (readiness.QuoteModelReady) installed++;
        if (!IsCloudQuoteRefinementAvailable)
        {
            total++;
            if (readiness.LlamaRuntimeReady)
                installed++;
        }

        return total == 0 ? 0d : installed / (double)total;
    }

    /// <summary>
    /// Uses 1,048,576 and 1,024 as the steps and one decimal place. For example, 1,536 gives 1.5 KB
    /// and 512 gives 512 B; any value below 1,024, including a negative one, prints as raw bytes.
    /// </summary>
    private static string FormatBytes(long bytes) => bytes switch
    {
        >= 1_048_576 => $"{bytes / 1_048_576.0:F1} MB",
        >= 1024 => $"{bytes / 1024.0:F1} KB",
        _ => $"{bytes} B"
    };

    // ── Recording ─────────────────────────────────────────────────────────────

    [RelayCommand]
    private async Task ToggleRecordingAsync()
    {
        // One command both starts and stops recording, choosing by the current IsRecording state.
        if (IsRecording)
            await StopRecordingAsync();
        else
            await StartRecordingAsync();
    }
}
