/*
 * Exercises scripture in the live view model. Spoken references queue as pending verses to approve
 * or reject. The pending and staged lists keep ten items. A keyword search finds a verse, a new
 * result list scrolls back to its top, and chapters are navigated in local and cloud versions.
 * Most tests go through OpenSignedInWindowAsync, which serialises sign-in on a semaphore,
 * registers one shared account once per run and logs it in. It then opens the window and waits for
 * chapter verses and cloud actions. Speak injects a final transcript line by invoking the speech
 * service's event delegate directly. OpenChapterAsync types a chapter and waits for its verses.
 */
using System.Net.Http.Json;
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using TelriRix.Application.Interfaces;
using TelriRix.Desktop;
using TelriRix.Desktop.Services;
using TelriRix.Desktop.ViewModels;
using TelriRix.Domain.Entities;
using static TelriRix.Tests.Desktop.DesktopProgramHost;

namespace TelriRix.Tests.Desktop;

/// <summary>Scripture in the live view model of a headless main window, after signing in.</summary>
public class ScriptureTests
{
    [AvaloniaFact]
    public async Task A_spoken_reference_is_queued_with_its_text_and_can_be_approved_or_rejected()
    {
        var (window, vm) = await OpenSignedInWindowAsync();

        // Detection happens after the transcript event, so the next step waits for the pending
        // item rather than reading it at once.
        Speak("John chapter three verse sixteen");

        // The item is matched by reference, and its verse text must already be filled in from the
        // loaded Bible.
        var pending = await UntilAsync(() => vm.PendingItems.OfType<PendingVerseItem>()
            .FirstOrDefault(p => p.Verse.Reference == "John 3:16"));
        Assert.StartsWith("For God so loved the world", pending.Verse.Text);

        // Approving moves the verse out of the pending items and into the staged verses.
        vm.ApproveVerseCommand.Execute(pending.Verse);

        Assert.DoesNotContain(pending, vm.PendingItems);
        Assert.Contains(vm.StagedVerses, v => v.Reference == "John 3:16");

        Speak("Romans chapter eight verse twenty eight");
        var rejected = await UntilAsync(() => vm.PendingItems.OfType<PendingVerseItem>()
            .FirstOrDefault(p => p.Verse.Reference == "Romans 8:28"));
        // Rejecting removes the verse from pending without staging it.
        vm.RejectPendingCommand.Execute(rejected.Verse);
        Assert.DoesNotContain(rejected, vm.PendingItems);
        Assert.DoesNotContain(vm.StagedVerses, v => v.Reference == "Romans 8:28");

        // A detected verse pushed out of the pending list by ten newer ones is queued again when
        // it is detected again.
        Speak("Genesis chapter one verse one");
        // Stepping only starts once the spoken verse is the active pending one, because each step
        // adds the verse next to the active one.
        await UntilAsync(() => vm.ActivePendingVerseReference == "Genesis 1:1" ? vm : null);
        // Eleven steps add Genesis 1:2 to 1:12. Genesis 1:3 to 1:12 are then the ten newest, so
        // 1:1 and 1:2 fall out of the kept pending verses.
        for (var verse = 2; verse <= 12; verse++)
        {
            await vm.AddAdjacentPendingVerseCommand.ExecuteAsync(1);
            await UntilAsync(() => vm.ActivePendingVerseReference == $"Genesis 1:{verse}" ? vm : null);
        }
        Assert.DoesNotContain(vm.PendingItems.OfType<PendingVerseItem>(), p => p.Verse.Reference == "Genesis 1:2");
        // The wait itself is the assertion: it ends only if the spoken verse is queued again.
        Speak("Genesis chapter one verse two");
        await UntilAsync(() => vm.PendingItems.OfType<PendingVerseItem>().FirstOrDefault(p => p.Verse.Reference == "Genesis 1:2"));

        // Sorted oldest first, an eleventh verse sent to the stage and an eleventh verse added to
        // the queue (as a search result is) go to the end of the ten kept, and stay.
        vm.StagedSortNewestFirst = false;
        // The wait ends only when verse 31 is in the chapter list, so the returned snapshot
        // includes every verse this test picks.
        var john3 = await OpenChapterAsync(vm, "John 3", "John 3:31");
        // John 3:16 was staged earlier, and these ten verses make eleven, so with ten kept the
        // oldest drops and 3:30 must still be last.
        foreach (var verse in john3.Where(v => v.Verse is >= 21 and <= 30))
            vm.SendToStageCommand.Execute(verse);
        Assert.Equal("John 3:30", vm.StagedVerses[^1].Reference);
        // The search-result path to the queue must also place the new verse at the end.
        vm.AddSearchResultToQueueCommand.Execute(john3.Single(v => v.Verse == 31));
        Assert.Equal("John 3:31", vm.StagedVerses[^1].Reference);
        DesktopProgramHost.Close(window);
    }

    [AvaloniaFact]
    public async Task An_approved_item_dropped_on_the_one_below_it_moves_below_it_whichever_way_the_list_is_sorted()
    {
        var (window, vm) = await OpenSignedInWindowAsync();
        var john1 = await OpenChapterAsync(vm, "John 1", "John 1:3");
        foreach (var verse in john1.Take(3))
            vm.SendToStageCommand.Execute(verse);

        // Two passes, one for each sort order; each pass toggles the sort at its end.
        for (var sorted = 0; sorted < 2; sorted++)
        {
            // Dropped the way the approved list's drag and drop does it.
            var (dragged, below) = (vm.OrderedApprovedItems[0], vm.OrderedApprovedItems[1]);
            // The first displayed item is dropped on the second, so their order must swap whatever
            // the sort direction.
            vm.MoveApprovedItemByViewModels(dragged, below);
            Assert.Equal([below.Reference, dragged.Reference], vm.OrderedApprovedItems.Take(2).Select(i => i.Reference));
            vm.ToggleStagedSortCommand.Execute(null);
        }

        DesktopProgramHost.Close(window);
    }

    [Fact]
    public async Task A_typed_search_finds_John_3_16_by_its_words_through_the_keyword_path()
    {
        // With no embedding model the verse search answers from its keyword search.
        await using var scope = DesktopProgramHost.Services.CreateAsyncScope();
        // The search service is taken from its own scope, with no window or view model involved.
        var search = scope.ServiceProvider.GetRequiredService<ISearchService>();
        IReadOnlyList<VerseMatch> found = [];
        // Matches arrive through the event, not a return value, and the handler keeps the last
        // batch. If the event never fires, indexing found[0] fails the test.
        search.OnInferredVersesFound += matches => found = matches;

        await search.SearchAsync("so loved the world", "eng_kjv");

        Assert.Equal("John 3:16", found[0].Verse.Reference);
        Assert.StartsWith("For God so loved the world", found[0].Verse.Text);
    }

    [AvaloniaFact]
    public async Task A_new_list_of_search_results_opens_at_its_first_result()
    {
        var (window, vm) = await OpenSignedInWindowAsync();
        // The view model's own search service, whose matches it puts in the list.
        var search = (ISearchService)typeof(LiveCastViewModel)
            .GetField("_searchService", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(vm)!;
        // The results list is found by name among the window's visual descendants.
        var results = window.GetVisualDescendants().OfType<ItemsControl>().Single(c => c.Name == "SearchResultsList");
        await search.SearchAsync("love one another", vm.SelectedVersionId);
        // Only a scroll viewer whose content is taller than its viewport can scroll, so the wait
        // picks that one.
        var scroller = await UntilAsync(() => results.GetVisualDescendants().OfType<ScrollViewer>()
            .FirstOrDefault(s => s.Extent.Height > s.Viewport.Height));
        scroller.ScrollToEnd();
        // The offset must have moved before the second search, or the final check of zero would
        // prove nothing.
        await UntilAsync(() => scroller.Offset.Y > 0 ? scroller : null);

        await search.SearchAsync("the lost sheep", vm.SelectedVersionId);

        // The wait for a "sheep" match ensures the new list has arrived before the offset is
        // checked.
        await UntilAsync(() => vm.SearchResults.FirstOrDefault(m => m.Verse.Text.Contains("sheep")));
        Assert.Equal(0, scroller.Offset.Y);
        DesktopProgramHost.Close(window);
    }

    [AvaloniaFact]
    public async Task Next_chapter_from_John_3_shows_John_4()
    {
        var (window, vm) = await OpenSignedInWindowAsync();
        // Typing a chapter reference and searching loads that chapter into ChapterVerses.
        vm.SearchQuery = "John 3";
        await vm.SearchCommand.ExecuteAsync(null);
        await UntilAsync(() => vm.ChapterVerses.FirstOrDefault(v => v.Reference == "John 3:1"));

        await vm.NavigateNextChapterCommand.ExecuteAsync(null);

        var first = await UntilAsync(() => vm.ChapterVerses.FirstOrDefault(v => v.Reference == "John 4:1"));
        // The wording checks that real chapter text was loaded, not only the references.
        Assert.StartsWith("When therefore the LORD knew", first.Text);
        DesktopProgramHost.Close(window);
    }

    [AvaloniaFact]
    public async Task The_cloud_version_is_offered_and_switching_to_it_reads_chapters_through_the_cloud()
    {
        var (window, vm) = await OpenSignedInWindowAsync();
        vm.SearchQuery = "John 3";
        await vm.SearchCommand.ExecuteAsync(null);
        await UntilAsync(() => vm.ChapterVerses.FirstOrDefault(v => v.Reference == "John 3:1"));

        // The first version that is not local is taken as the cloud version.
        var cloud = await UntilAsync(() => vm.AvailableVersions.FirstOrDefault(v => !v.IsLocal));
        await vm.SelectVersionCommand.ExecuteAsync(cloud.Id);
        // After the switch, the selected version must be reported as a cloud one.
        Assert.True(vm.IsSelectedBibleVersionCloud);
        await vm.NavigateNextChapterCommand.ExecuteAsync(null);

        var first = await UntilAsync(() => vm.ChapterVerses.FirstOrDefault(v => v.Reference == "John 4:1"));
        Assert.StartsWith("When therefore the LORD knew", first.Text);
        // The selection is put back on a local version before the window closes.
        await vm.SelectVersionCommand.ExecuteAsync(vm.AvailableVersions.First(v => v.IsLocal).Id);
        DesktopProgramHost.Close(window);
    }

    /// <summary>
    /// Serialises sign-ins across tests so the account is registered once and logins never overlap.
    /// </summary>
    private static readonly SemaphoreSlim SignInGate = new(1, 1);
    /// <summary>
    /// Read and written only while the gate is held.
    /// </summary>
    private static bool _registered;

    /// <summary>
    /// Registers an account on the test's cloud stand-in (once per run) and signs in through the
    /// desktop's auth service, as other tests may have signed out or revoked this device, then opens the main window and waits for its Bible to load.
    /// </summary>
    private static async Task<(MainWindow Window, LiveCastViewModel Vm)> OpenSignedInWindowAsync()
    {
        var services = DesktopProgramHost.Services;
        await SignInGate.WaitAsync();
        try
        {
            const string email = "scripture-tests@example.com", password = "Scripture-Tests-1";
            // Registration runs once per run, and every later call only logs in.
            if (!_registered)
            {
                using var http = new HttpClient { BaseAddress = new Uri(DesktopProgramHost.Cloud.BaseUrl) };
                (await http.PostAsJsonAsync("api/desktop/v1/auth/register", new { email, password })).EnsureSuccessStatusCode();
                // The flag is set only after a successful response, so a failed registration is
                // tried again by the next caller.
                _registered = true;
            }

            var login = await services.GetRequiredService<IDesktopAuthService>().LoginAsync(email, password);
            Assert.True(login.Success, login.Message);
        }
        finally
        {
            // The gate is released in a finally block, so a failed login does not block the other
            // tests.
            SignInGate.Release();
        }

        var (window, vm) = await DesktopProgramHost.OpenWindowAsync();
        // The window is ready once a chapter is loaded and cloud actions are enabled.
        await UntilAsync(() => vm.ChapterVerses.Count > 0 && vm.IsCloudActionsEnabled ? vm : null);
        return (window, vm);
    }

    /// <summary>A final transcript line, raised the way the speech service raises one.</summary>
    /// <summary>Types a chapter into the Bible search and returns its verses once one of them has come.</summary>
    private static async Task<List<BibleVerse>> OpenChapterAsync(LiveCastViewModel vm, string chapter, string verseShown)
    {
        vm.SearchQuery = chapter;
        await vm.SearchCommand.ExecuteAsync(null);
        // The domain models are copied into a new list once the given verse is present, so later
        // changes to the view's list do not affect the caller.
        return await UntilAsync(() => vm.ChapterVerses.Any(v => v.Reference == verseShown) ? vm.ChapterVerses.Select(v => v.Model).ToList() : null);
    }

    /// <summary>
    /// Raises a final transcript segment on the speech service's event, as if speech had produced
    /// it. Every subscriber receives it, including the view model.
    /// </summary>
    internal static void Speak(string text)
    {
        var stt = DesktopProgramHost.Services.GetRequiredService<ResilientDesktopSttService>();
        // A field-like event is stored in a private field of the same name, which reflection reads
        // to get the delegate.
        var handler = (EventHandler<TranscriptSegment>?)typeof(ResilientDesktopSttService)
            .GetField(nameof(ResilientDesktopSttService.TranscriptReceived), BindingFlags.Instance | BindingFlags.NonPublic)!
            .GetValue(stt);
        // The delegate is null when nothing has subscribed, so this needs a window's view model to
        // be listening already.
        handler!.Invoke(stt, new TranscriptSegment { Text = text, IsFinal = true, Timestamp = DateTime.UtcNow, Confidence = 0.95 });
    }
}
