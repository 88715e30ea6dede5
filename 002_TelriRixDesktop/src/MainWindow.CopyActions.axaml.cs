/*
 * Handles the main window's startup sequence and its copy and save buttons, moving text from the
 * transcript panel, the view model or a button's Tag onto the system clipboard or into a file the
 * user picks. Most copy handlers follow one path: check the sender and its string Tag, reach the
 * clipboard through the window's top level, write the trimmed text, set the view model's
 * StatusMessage, then play a "Copied" feedback on the button for 1200. The LiveCastViewModel in
 * DataContext is the shared state that receives status messages. A handler that finds no clipboard
 * copies nothing.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Material.Icons;
using Material.Icons.Avalonia;
using System;
using System.IO;
using System.Threading.Tasks;
using TelriRix.Application.Interfaces;
using TelriRix.Application.Services;
using TelriRix.Desktop.ViewModels;
using TelriRix.Desktop.Controls;
using TelriRix.Desktop.Services;
using TelriRix.Domain.Entities;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Velopack;

namespace TelriRix.Desktop;

public partial class MainWindow : Window
{
    protected override async void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        // In the designer, or when the DataContext is not a LiveCastViewModel, all startup work is
        // skipped.
        if (Design.IsDesignMode || DataContext is not LiveCastViewModel viewModel)
        {
            return;
        }

        WireNdiPreviewCaptureTarget();
        // Each step waits for the one before it: the preview capture target is wired first,
        // resource setup is awaited, then the what's-new prompt, and only then is the onboarding
        // layout update queued.
        await viewModel.InitializeResourceSetupCommand.ExecuteAsync(null);
        await MaybeShowWhatsNewAsync();
        QueueOnboardingLayoutUpdate();
    }

    private async void EditorCopyAll_Click(object? sender, RoutedEventArgs e)
    {
        var text = GetTranscriptEditText();
        // A null result means there is no edit text, so the handler returns and the modal stays
        // open.
        if (text is null)
        {
            return;
        }

        // With no top level or clipboard, the expression falls back to a completed task, so
        // nothing is copied but the modal still closes.
        await (TopLevel.GetTopLevel(this)?.Clipboard?.SetTextAsync(text) ?? Task.CompletedTask);
        CloseTranscriptEditModal();
    }

    private async Task CopyTranscriptSelectionAsync(LiveCastViewModel vm)
    {
        // Selected transcript text wins; if it is blank or whitespace, the staged text is copied
        // instead; if both are blank, nothing is copied and the status is left unchanged.
        var text = this.FindControl<LiveTranscriptPanel>("TranscriptPanel")?.GetSelectedText();
        if (TopLevel.GetTopLevel(this)?.Clipboard is IClipboard clipboard)
        {
            if (!string.IsNullOrWhiteSpace(text))
            {
                await clipboard.SetTextAsync(text);
                vm.StatusMessage = "Copied transcript selection";
            }
            else if (!string.IsNullOrWhiteSpace(vm.StagedText))
            {
                // With staged text "abc" and reference "X", the payload is "abc", a newline, then
                // "— X"; without a reference, only the staged text is copied.
                var payload = vm.StagedReference is not null
                    ? $"{vm.StagedText}\n— {vm.StagedReference}"
                    : vm.StagedText;
                await clipboard.SetTextAsync(payload);
                vm.StatusMessage = "Copied to clipboard";
            }
        }
    }

    internal async void CopyRemoteLink_Click(object? sender, RoutedEventArgs e)
    {
        // The link text comes from the button's Tag; a missing, non-string or whitespace-only Tag
        // ends the handler.
        if (sender is not Button button || button.Tag is not string text || string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        if (TopLevel.GetTopLevel(this)?.Clipboard is IClipboard clipboard)
        {
            await clipboard.SetTextAsync(text.Trim());
            // The status message needs the view model, but the copy and the button feedback happen
            // even without it.
            if (DataContext is LiveCastViewModel viewModel)
            {
                viewModel.StatusMessage = "Remote link copied";
            }
            await PlayAutomationFeedbackAsync(button, "Copied", 1200);
        }
    }

    private async void CopySessionSummary_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.Tag is not string text || string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        if (TopLevel.GetTopLevel(this)?.Clipboard is IClipboard clipboard)
        {
            await clipboard.SetTextAsync(text.Trim());
            if (DataContext is LiveCastViewModel viewModel)
            {
                viewModel.StatusMessage = "Summary copied";
            }
            await PlayAutomationFeedbackAsync(button, "Copied", 1200);
        }
    }

    private async void CopySupportBundle_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button button)
        {
            return;
        }

        if (DataContext is LiveCastViewModel viewModel &&
            TopLevel.GetTopLevel(this)?.Clipboard is IClipboard clipboard)
        {
            // The bundle is read from SupportInfoText rather than a Tag and is copied untrimmed;
            // it needs both the view model and the clipboard.
            await clipboard.SetTextAsync(viewModel.SupportInfoText);
            viewModel.StatusMessage = "Support bundle copied";
            await PlayAutomationFeedbackAsync(button, "Copied", 1200);
        }
    }

    private async void CopySupportValue_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.Tag is not string text || string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        if (TopLevel.GetTopLevel(this)?.Clipboard is IClipboard clipboard)
        {
            await clipboard.SetTextAsync(text.Trim());
            if (DataContext is LiveCastViewModel viewModel)
            {
                viewModel.StatusMessage = "Support value copied";
            }
            await PlayAutomationFeedbackAsync(button, "Copied", 1200);
        }
    }

    private async void SaveSessionSummary_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button button ||
            DataContext is not LiveCastViewModel viewModel ||
            button.Tag is not SessionHistoryItemViewModel item ||
            TopLevel.GetTopLevel(this) is not TopLevel topLevel)
        {
            return;
        }

        // The Tag must hold the session history item, which the view model turns into the
        // suggested file name.
        var suggestedFileName = viewModel.BuildSessionSummaryFileName(item);
        var file = await topLevel.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Save Session Summary",
            SuggestedFileName = suggestedFileName,
            DefaultExtension = "txt",
            ShowOverwritePrompt = true,
            FileTypeChoices = new[]
            {
                new FilePickerFileType("Text File")
                {
                    Patterns = new[] { "*.txt" },
                    MimeTypes = new[] { "text/plain" }
                }
            }
        });

        // A null file means the picker was cancelled, so nothing is saved and the status is
        // unchanged.
        if (file is null)
        {
            return;
        }

        try
        {
            // The picked file's URI is converted to a local path for the view model's save.
            await viewModel.SaveSessionSummaryToPathAsync(item, file.Path.LocalPath);
            viewModel.StatusMessage = $"Summary saved: {file.Name}";
        }
        catch (Exception ex)
        {
            // The logger is resolved from _scope when one exists; without it the failure is still
            // shown in the status message.
            if (_scope?.ServiceProvider.GetService(typeof(ILogger<MainWindow>)) is ILogger<MainWindow> logger)
            {
                logger.LogError(ex, "Failed to save session summary to {Path}", file.Path.LocalPath);
            }
            viewModel.StatusMessage = "Failed to save summary.";
        }
    }

}
