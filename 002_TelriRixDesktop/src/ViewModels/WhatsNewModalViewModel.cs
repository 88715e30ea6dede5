/*
 * Backs the "what's new" release modal. Show fills in the version, the release URL and up to eight
 * numbered highlights, opens the modal and creates a new TaskCompletionSource. WaitForCloseAsync
 * exposes that task so a caller can await dismissal. Close completes it, and a repeated Show first
 * releases any earlier waiter. Configure supplies the PublicWebOptions used for fallback URLs.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TelriRix.Application.Configuration;

namespace TelriRix.Desktop.ViewModels;

public partial class WhatsNewModalViewModel : ObservableObject
{
    /// <summary>
    /// This is null until the first Show. After that, it is completed on close or when a new Show
    /// replaces it.
    /// </summary>
    private TaskCompletionSource<bool>? _closeTcs;
    private PublicWebOptions _publicWebOptions = new();

    public ObservableCollection<WhatsNewHighlightItemViewModel> Highlights { get; } = new();

    [ObservableProperty] private bool _isOpen;
    [ObservableProperty] private string _version = string.Empty;
    [ObservableProperty] private string _releaseUrl = string.Empty;
    [ObservableProperty] private string _summaryText = "Highlights from this release are ready below.";

    /// <summary>
    /// This is a computed property with no backing field, so Show raises its change notification by
    /// hand.
    /// </summary>
    public bool HasHighlights => Highlights.Count > 0;

    public void Configure(PublicWebOptions publicWebOptions)
    {
        _publicWebOptions = publicWebOptions;
    }

    public void Show(string version, string releaseUrl, IReadOnlyList<string> highlights)
    {
        // Releases any caller still awaiting the previous display before its completion source is
        // replaced.
        _closeTcs?.TrySetResult(true);

        // For example, " v2.4.1 " becomes "2.4.1". The fallback URL below is built from the
        // untrimmed version argument.
        Version = version.Trim().TrimStart('v', 'V');
        ReleaseUrl = string.IsNullOrWhiteSpace(releaseUrl)
            ? _publicWebOptions.BuildUpdatesVersionUrl(version)
            : releaseUrl.Trim();

        Highlights.Clear();
        var number = 1;
        // Blank entries are dropped before Take(8), so 10 entries with 2 blanks give 8 items
        // numbered 1 to 8 with no gaps.
        foreach (var raw in highlights.Where(x => !string.IsNullOrWhiteSpace(x)).Take(8))
        {
            var body = raw.Trim();
            var title = BuildTitle(body, number);
            Highlights.Add(new WhatsNewHighlightItemViewModel(number, title, body));
            number++;
        }

        // One highlight gives "Includes 1 key update." and three give "Includes 3 key updates."
        SummaryText = HasHighlights
            ? $"Includes {Highlights.Count} key update{(Highlights.Count == 1 ? string.Empty : "s")}."
            : "This release is available. Open full release notes for details.";
        OnPropertyChanged(nameof(HasHighlights));

        IsOpen = true;
        // RunContinuationsAsynchronously keeps awaiting code from running inline inside
        // TrySetResult during Close.
        _closeTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    /// <summary>
    /// Before the first Show this returns an already completed task, so a caller never waits on a
    /// modal that was never shown.
    /// </summary>
    public Task WaitForCloseAsync() => _closeTcs?.Task ?? Task.CompletedTask;

    [RelayCommand]
    private void Close()
    {
        CloseInternal();
    }

    [RelayCommand]
    private void OpenReleaseNotes()
    {
        // A blank ReleaseUrl falls back to the updates archive URL. UseShellExecute lets the OS
        // open the URL with its default handler.
        var url = string.IsNullOrWhiteSpace(ReleaseUrl)
            ? _publicWebOptions.UpdatesArchiveUrl
            : ReleaseUrl;
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }
        catch
        {
            // Best-effort browser launch.
        }
    }

    private void CloseInternal()
    {
        // This guard makes repeated Close calls do nothing.
        if (!IsOpen) return;

        IsOpen = false;
        _closeTcs?.TrySetResult(true);
    }

    private static string BuildTitle(string text, int index)
    {
        var safeText = text.Trim();
        // For example, body "Faster sync" at index 2 gives "Update 2: Faster sync".
        return $"Update {index}: {safeText}";
    }
}

/// <summary>
/// Number matches the item's 1-based position in Highlights.
/// </summary>
public sealed record WhatsNewHighlightItemViewModel(int Number, string Title, string Body);
