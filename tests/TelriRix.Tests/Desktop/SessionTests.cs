/*
 * Covers sessions for a fresh account. Verses, quotes and the transcript are saved when a session
 * ends and restored by loading it from the history view. An ended session is summarised in the
 * cloud, and its summary is shown and downloaded to a file. The unsaved-changes dialog appears on
 * closing. Stale open sessions are closed at startup, an offline summary names its verses, and the
 * usage dashboard counts lookups in every range. History and dialog buttons are found in the
 * visual tree by their text and run through their commands or a raised Click event, so the tests
 * follow a user's path.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using TelriRix.Application.Configuration;
using TelriRix.Application.DTOs;
using TelriRix.Application.Interfaces;
using TelriRix.Desktop;
using TelriRix.Desktop.Services;
using TelriRix.Desktop.ViewModels;
using TelriRix.Desktop.Views;
using TelriRix.Domain.Entities;
using TelriRix.Infrastructure.Data;
using static TelriRix.Tests.Desktop.DesktopProgramHost;
using static TelriRix.Tests.Desktop.ScriptureTests;

namespace TelriRix.Tests.Desktop;

/// <summary>Sessions, their history and summary, and the usage dashboard, signed in as a new account.</summary>
public class SessionTests
{
    [AvaloniaFact]
    public async Task A_session_with_transcript_verses_and_a_quote_ended_and_reopened_from_history_has_them_all()
    {
        var (window, vm) = await OpenWindowAsNewAccountAsync();
        // The id is kept to check that a new session replaced it and to find the same session in
        // history.
        var sessionId = vm.ActiveSessionId;
        Speak("John chapter three verse sixteen");
        var pending = await UntilAsync(() => vm.PendingItems.OfType<PendingVerseItem>().FirstOrDefault(p => p.Verse.Reference == "John 3:16"));
        vm.ApproveVerseCommand.Execute(pending.Verse);
        vm.ShowAddQuoteDraftFormCommand.Execute(null);
        vm.QuoteDraftTitleInput = "Loved first";
        vm.QuoteDraftTextInput = "We love because he first loved us.";
        vm.SaveQuoteDraftInputCommand.Execute(null);
        // The quote is staged alongside the approved verse, which gives the two approved items
        // expected after reloading.
        vm.SendQuoteDraftToStageCommand.Execute(vm.QuoteDrafts[0]);

        await vm.EndSessionCommand.ExecuteAsync(null);
        // Starting a new session by hand only raises a confirmation, and the session changes after
        // ConfirmNewSession.
        await vm.StartNewSessionManuallyCommand.ExecuteAsync(null);
        Assert.True(vm.ShowNewSessionConfirm);
        await vm.ConfirmNewSessionCommand.ExecuteAsync(null);
        // The new session must have a different, non-null id and an empty stage before history is
        // opened.
        await UntilAsync(() => vm.ActiveSessionId != sessionId && vm.ActiveSessionId is not null && vm.StagedVerses.Count == 0 ? vm : null);
        Assert.Empty(vm.OrderedApprovedItems);

        // Loaded the way the history view's Load button does it.
        await vm.ToggleHistoryCommand.ExecuteAsync(null);
        var list = window.FindControl<SessionHistoryView>("SessionHistoryView")!.SessionList;
        // A Load button is matched by its text and by its row's session id, so only the ended
        // session's button is used.
        var load = await UntilAsync(() => list.GetVisualDescendants().OfType<Button>()
            .FirstOrDefault(b => Equals(b.Content, "Load") && b.DataContext is SessionHistoryItemViewModel item && item.Summary.Id == sessionId));
        // Awaiting the command as IAsyncRelayCommand lets the load finish before the assertions.
        await Assert.IsAssignableFrom<IAsyncRelayCommand>(load.Command).ExecuteAsync(load.CommandParameter);

        Assert.Equal(sessionId, vm.ActiveSessionId);
        Assert.Contains(vm.TranscriptSegments, s => s.Text == "John chapter three verse sixteen");
        Assert.Contains(vm.StagedVerses, v => v.Reference == "John 3:16" && v.Text.StartsWith("For God so loved"));
        Assert.Contains(vm.StagedQuotes, q => q.Title == "Loved first" && q.Text == "We love because he first loved us.");
        // Two approved items: the verse and the quote.
        Assert.Equal(2, vm.OrderedApprovedItems.Count);
        await CloseAndSignOutAsync(window);
    }

    [AvaloniaFact]
    public async Task An_ended_session_is_summarised_by_the_cloud_from_history_and_its_summary_saved_to_a_file()
    {
        var (window, vm) = await OpenWindowAsNewAccountAsync();
        var sessionId = vm.ActiveSessionId;
        // Ten sermon lines give the summary some content to work from.
        string[] sermon =
        [
            "Grace is the gift of God to people who did not earn it.", "Grace comes before we ask for it.",
            "The gift of grace changes how we treat each other.", "We forgive because we were forgiven first.",
            "Forgiveness is grace passed on to a neighbour.", "Hope grows where grace is received.",
            "This week let us show grace to someone who hurt us.", "Grace is patient with the slow.",
            "Grace gives without keeping a record.", "The gift of God is the heart of the gospel."
        ];
        foreach (var line in sermon)
            Speak(line);
        // The session ends only after all ten lines are final segments, so the summary sees the
        // whole transcript.
        await UntilAsync(() => vm.TranscriptSegments.Count(s => s.IsFinal) == sermon.Length ? vm : null);
        await vm.EndSessionCommand.ExecuteAsync(null);

        // Summarised the way the history view's Summarize button does it.
        await vm.ToggleHistoryCommand.ExecuteAsync(null);
        var list = window.FindControl<SessionHistoryView>("SessionHistoryView")!.SessionList;
        var summarize = await UntilAsync(() => list.GetVisualDescendants().OfType<Button>()
            .FirstOrDefault(b => Equals(b.Content, "Summarize") && b.DataContext is SessionHistoryItemViewModel item && item.Summary.Id == sessionId));
        // The row's view model is kept so its detail and preview can be read after summarising.
        var item = (SessionHistoryItemViewModel)summarize.DataContext!;
        await Assert.IsAssignableFrom<IAsyncRelayCommand>(summarize.Command).ExecuteAsync(summarize.CommandParameter);

        // The model name on the summary shows that it came from the host's cloud service, not the
        // offline summariser.
        Assert.Equal("stand-in", item.Detail?.SermonSummary?.Model);
        Assert.Contains("Key points:", item.SummaryPreview);
        await vm.DownloadSessionSummaryCommand.ExecuteAsync(item);
        // The file lands in Downloads under the host's home folder, with the name the view model
        // builds for this item.
        var file = Path.Combine(DesktopProgramHost.Home, "Downloads", vm.BuildSessionSummaryFileName(item));
        Assert.Contains(item.SummaryPreview, await File.ReadAllTextAsync(file));
        await CloseAndSignOutAsync(window);
    }

    [AvaloniaFact]
    public async Task Closing_with_unsaved_changes_asks_cancel_keeps_the_window_dont_save_discards_and_save_saves()
    {
        // Two passes: "Don't Save" must leave 0 verses in the last session, and "Save" must leave
        // 1.
        foreach (var (answer, savedVerses) in new[] { ("Don't Save", 0), ("Save", 1) })
        {
            var (window, vm) = await OpenWindowAsNewAccountAsync();
            // Staging a verse gives the window an unsaved change, so closing it asks first.
            vm.SendToStageCommand.Execute(RemoteControlTests.John316);

            // Cancel keeps the window open, so closing it asks again.
            window.Close();
            // The question shows as a window owned by the main window, and clicking Cancel must
            // close only that dialog.
            Click(await UntilAsync(() => window.OwnedWindows.FirstOrDefault()), "Cancel");
            await UntilAsync(() => window.OwnedWindows.Count == 0 ? window : null);
            window.Close();
            Click(await UntilAsync(() => window.OwnedWindows.FirstOrDefault()), answer);
            // The main window is no longer visible once the answer has been given.
            await UntilAsync(() => window.IsVisible ? null : window);

            await using var scope = Services.CreateAsyncScope();
            // last?.VerseCount is null when there is no session, which fails both expected counts,
            // so a session record must exist even after "Don't Save".
            var last = await scope.ServiceProvider.GetRequiredService<ISessionService>()
                .GetLastSessionAsync(Services.GetRequiredService<IDesktopAuthService>().UserId!);
            Assert.Equal(savedVerses, last?.VerseCount);
            // Logging out makes the next pass sign in as a different new account.
            await Services.GetRequiredService<IAuthGuardService>().ForceLogoutAsync();
        }

        // Raising Button.ClickEvent runs the button's click handler directly, and Single requires
        // exactly one button with that text.
        static void Click(Window dialog, string content) => dialog.GetVisualDescendants().OfType<Button>()
            .Single(b => Equals(b.Content, content)).RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
    }

    [Fact]
    public async Task Open_sessions_older_than_the_configured_hours_are_closed_at_start()
    {
        var services = DesktopProgramHost.Services;
        await Program.InitializeDesktopStorageAsync();
        // The age limit comes from the same options the startup cleanup reads.
        var hours = services.GetRequiredService<IOptions<SessionOptions>>().Value.StaleSessionCleanupHours;
        await using var scope = services.CreateAsyncScope();
        var factory = scope.ServiceProvider.GetRequiredService<IDbContextFactory<DesktopDbContext>>();
        // One session is an hour older than the limit and one is an hour younger; with a limit of
        // 24, they started 25 and 23 hours ago.
        var stale = new Session { UserId = "stale-test", StartedAt = DateTime.UtcNow.AddHours(-hours - 1) };
        var recent = new Session { UserId = "stale-test", StartedAt = DateTime.UtcNow.AddHours(-hours + 1) };
        await using (var db = await factory.CreateDbContextAsync())
        {
            db.Sessions.AddRange(stale, recent);
            // The rows are written through their own short-lived context before startup runs
            // again.
            await db.SaveChangesAsync();
        }

        // Running startup again makes it act on the two rows just saved.
        await Program.InitializeDesktopStorageAsync();

        // The start closes them in the background.
        for (var i = 0; i < 100 && await EndedAtAsync(stale.Id) is null; i++)
            await Task.Delay(50);
        // The polling above allows the background close up to 100 × 50 ms, about five seconds.
        Assert.NotNull(await EndedAtAsync(stale.Id));
        // The younger session must still be open.
        Assert.Null(await EndedAtAsync(recent.Id));

        async Task<DateTime?> EndedAtAsync(Guid id)
        {
            await using var db = await factory.CreateDbContextAsync();
            // A new untracked context on each read sees the latest stored value rather than an
            // entity cached earlier.
            return (await db.Sessions.AsNoTracking().SingleAsync(s => s.Id == id)).EndedAt;
        }
    }

    [Fact]
    public async Task The_offline_summary_of_a_transcript_names_its_verses()
    {
        await using var scope = DesktopProgramHost.Services.CreateAsyncScope();
        // The offline summariser is resolved as its concrete type, so no cloud path is involved.
        var offline = scope.ServiceProvider.GetRequiredService<OfflineSermonSummaryService>();

        // One reference is spoken in words and one is written in digits, and both must come out as
        // references such as "John 3:16".
        var summary = await offline.GenerateAsync(
            "Open your Bibles to John chapter three verse sixteen.\nGod so loved the world that he gave his Son.\n"
            + "Paul says in Romans 8:28 that all things work together for good to them that love God.");

        // A null result means no summary was produced, so Value is read only after this check.
        Assert.NotNull(summary);
        Assert.Contains("John 3:16", summary.Value.Text);
        Assert.Contains("Romans 8:28", summary.Value.Text);
    }

    [AvaloniaFact]
    public async Task The_usage_dashboard_counts_the_lookups_just_made_in_every_range()
    {
        var (window, vm) = await OpenWindowAsNewAccountAsync();
        // Two reference lookups are made just before the dashboard opens.
        vm.SearchQuery = "John 3:16";
        await vm.SearchCommand.ExecuteAsync(null);
        vm.SearchQuery = "Romans 8:28";
        await vm.SearchCommand.ExecuteAsync(null);

        await vm.OpenResourceUsageCommand.ExecuteAsync(null);

        Assert.True(vm.UsageModal.IsOpen);
        // The lookups were just made, so every range must include both of them.
        foreach (var range in Enum.GetValues<UsageRange>())
        {
            await vm.UsageModal.SelectRangeCommand.ExecuteAsync(range);
            Assert.Equal(range, vm.UsageModal.SelectedRange);
            // The count is 2 for the two searches above.
            Assert.Equal(2, vm.UsageModal.Metrics.Single(m => m.Key == UsageMetricContract.ScriptureLookups).Value);
        }
        await CloseAndSignOutAsync(window);
    }

    /// <summary>Opens the main window as a new account once its first session has started.</summary>
    private static async Task<(MainWindow Window, LiveCastViewModel Vm)> OpenWindowAsNewAccountAsync()
    {
        var (window, vm) = await DesktopProgramHost.OpenWindowForNewAccountAsync();
        // The window is ready once its first session has an id and cloud actions are enabled.
        await UntilAsync(() => vm.ActiveSessionId is not null && vm.IsCloudActionsEnabled ? vm : null);
        return (window, vm);
    }

    private static async Task CloseAndSignOutAsync(MainWindow window)
    {
        DesktopProgramHost.Close(window);
        await DesktopProgramHost.Services.GetRequiredService<IAuthGuardService>().ForceLogoutAsync();
    }
}
