/*
 * Fills the main window's what's-new modal with release highlights, briefly swaps a button's label
 * to give feedback, and asks the user what to do with unsaved session work. The what's-new path
 * looks up the current version, fetches that release's notes, falls back where data is missing,
 * and then shows the modal. The unsaved-changes path builds a count summary from the live-cast
 * view model and returns the dialog's choice to the caller.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TelriRix.Desktop.Controls;
using TelriRix.Desktop.ViewModels;
using TelriRix.Desktop.Services;
using TelriRix.Domain.Entities;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using System.Text.Json;
using System.Net.Sockets;
using TelriRix.Application.Services;

namespace TelriRix.Desktop;

public partial class MainWindow : Window
{
    private async void ShowWhatsNewModalIfAvailable()
    {
        // The version comes from the what's-new service first, then from the bound view model;
        // with no version or no service, no modal is shown.
        var currentVersion = _whatsNewService?.CurrentVersion ?? _boundViewModel?.SupportAppVersion ?? string.Empty;
        if (string.IsNullOrWhiteSpace(currentVersion) || _whatsNewService is null)
        {
            return;
        }

        var release = await _whatsNewService.FetchReleaseAsync(currentVersion);
        // A null release falls back to an updates link built from the version and to an empty
        // highlight list.
        var releaseUrl = release?.Url
            ?? _publicWebOptions.BuildUpdatesVersionUrl(currentVersion);
        var highlights = release?.Highlights ?? Array.Empty<string>();

        // Placeholder highlights replace an empty list only in development builds; other builds
        // pass the empty list through unchanged.
        if (IsDevelopmentBuild && highlights.Count == 0)
        {
            highlights =
            [
                "Preview release notes content while running the desktop app from a development build.",
                "Use this modal to verify spacing, actions, and highlight rendering before publishing a release.",
                "Open full release notes to confirm the external updates link is wired correctly."
            ];
        }

        WhatsNewModal.Show(currentVersion, releaseUrl, highlights);
    }

    private async Task PlayAutomationFeedbackAsync(Button button, string text, int durationMs = 2000)
    {
        // The original label and enabled state are saved first so the finally block can restore
        // them even if the delay throws.
        var originalContent = button.Content;
        var originalIsEnabled = button.IsEnabled;

        try
        {
            button.Content = text;
            button.IsEnabled = false;
            await Task.Delay(durationMs);
        }
        finally
        {
            button.Content = originalContent;
            button.IsEnabled = originalIsEnabled;
        }
    }

    private async Task<string> ShowUnsavedChangesDialogAsync()
    {
        var liveCast = DataContext as LiveCastViewModel;

        // Only final segments are counted, so 3 final segments out of 5 gives "3 transcript
        // segments"; without a LiveCastViewModel, every count is 0.
        var segmentCount = liveCast?.TranscriptSegments.Count(s => s.IsFinal) ?? 0;
        var verseCount = liveCast?.StagedVerses.Count ?? 0;
        var quoteCount = liveCast?.StagedQuotes.Count ?? 0;
        var wordCount = liveCast?.TranscriptWordCount ?? 0;

        var summary = $"{segmentCount} transcript segments • {wordCount} words • {verseCount} verses • {quoteCount} quotes";
        var dialog = new SessionUnsavedChangesDialog(summary);
        // The dialog's own ShowDialog, not Window's generic one, gives "save", "discard" or "cancel"
        // (also when the dialog is closed without a button).
        return await dialog.ShowDialog(this);
    }
}
