/*
 * Drives lyrics through the live view model of headless main windows. Pasted lyrics are formatted
 * and saved, then found after a window reopens and in the user's local song library. A title
 * search through the cloud yields a sectioned song. Lines and sections are staged to a
 * StageWindow, and the tests follow its canvas state through trail and section modes.
 * SignedInAsync runs the first two under a fresh account and signs out afterwards even if the body
 * fails.
 */
using Avalonia.Headless.XUnit;
using Microsoft.Extensions.DependencyInjection;
using TelriRix.Application.DTOs;
using TelriRix.Application.Interfaces;
using TelriRix.Desktop;
using TelriRix.Desktop.Services;
using TelriRix.Desktop.ViewModels;
using TelriRix.Desktop.Views;
using TelriRix.Infrastructure.Services;
using static TelriRix.Tests.Desktop.DesktopProgramHost;

namespace TelriRix.Tests.Desktop;

/// <summary>Lyrics in the live view model of a headless main window.</summary>
public class LyricsTests
{
    [AvaloniaFact]
    public async Task Pasted_lyrics_formatted_on_the_desktop_and_saved_are_in_the_library_after_a_restart() => await SignedInAsync(async userId =>
    {
        // A six-character Guid suffix makes the title unique, so Assert.Single matches only this
        // song.
        var title = "Morning Has Broken " + Guid.NewGuid().ToString("N")[..6];
        var (window, vm) = await OpenWindowAsync();
        vm.OpenLyricsModalCommand.Execute(null);
        vm.SetLyricsModalModeCommand.Execute("paste");
        vm.LyricsPasteTitle = title;
        // The paste mixes a bracketed header and a "Chorus:" header. The checks below expect both
        // to become plain labels, "Verse 1" and "Chorus".
        vm.LyricsPasteText = "[Verse 1]\nMorning has broken like the first morning\nBlackbird has spoken like the first bird\n\n"
            + "Chorus:\nPraise for the singing\nPraise for the morning";
        await vm.FormatPastedLyricsCommand.ExecuteAsync(null);
        // UseLyricsPreview with true is the only step before the reopen that can save the song the
        // reopened window must find.
        await vm.UseLyricsPreviewCommand.ExecuteAsync(true);
        DesktopProgramHost.Close(window);

        // A new window has services of its own; the local store is read afresh too.
        var (again, restarted) = await OpenWindowAsync();
        // The reopened window loads the library explicitly before it is searched.
        await restarted.LoadLyricsLibraryCommand.ExecuteAsync(null);
        var song = Assert.Single(restarted.LyricsLibrarySongs, s => s.Title == title);
        Assert.Equal(["Verse 1", "Chorus"], song.Sections.Select(s => s.Label));
        Assert.Equal(["Praise for the singing", "Praise for the morning"], song.Sections[1].Lines);
        await using var scope = DesktopProgramHost.Services.CreateAsyncScope();
        // The saved song's id must also be in the local store for this user, read through a new
        // scope.
        var local = await scope.ServiceProvider.GetRequiredService<DesktopSongLibraryService>().GetLibraryAsync(userId);
        Assert.Contains(local, s => s.Id == song.Id);
        DesktopProgramHost.Close(again);
    });

    [AvaloniaFact]
    public async Task A_song_found_by_its_title_through_the_cloud_comes_back_in_sections() => await SignedInAsync(async _ =>
    {
        var (window, vm) = await OpenWindowAsync();
        vm.OpenLyricsModalCommand.Execute(null);
        // The query is lower case and has no punctuation, yet the draft must carry the exact title
        // and artist. It must also have five sections with the chorus second.
        vm.LyricsQuery = "it is well with my soul";
        await vm.SearchLyricsForPreviewCommand.ExecuteAsync(null);

        var draft = vm.LyricsPreviewDraft!;
        Assert.Equal(("It Is Well with My Soul", "Horatio Spafford"), (draft.Title, draft.Artist));
        Assert.Equal(["Verse 1", "Chorus", "Verse 2", "Verse 3", "Verse 4"], draft.Sections.Select(s => s.Label));
        Assert.Equal(["It is well with my soul,", "It is well, it is well with my soul."], draft.Sections[1].Lines.Select(l => l.Text));
        DesktopProgramHost.Close(window);
    });

    [AvaloniaFact]
    public async Task Staging_a_line_and_then_its_section_puts_them_on_the_stage()
    {
        // Not wrapped in SignedInAsync; the song is loaded straight into the view model, not taken
        // from a library.
        var (window, vm) = await OpenWindowAsync();
        var stage = new StageWindow();
        stage.Show();
        // Changes made in the main window reach the stage's StageCanvasState asynchronously, hence
        // the UntilAsync waits on it.
        var stageVm = Assert.IsType<StageViewModel>(stage.DataContext);
        vm.LoadLyricsSongCommand.Execute(new SongDto
        {
            Id = Guid.NewGuid(),
            Title = "Amazing Grace",
            Sections =
            [
                new() { Label = "Verse 1", Order = 0, Lines = ["Amazing grace! How sweet the sound", "That saved a wretch like me!"] },
                new() { Label = "Verse 2", Order = 1, Lines = ["'Twas grace that taught my heart to fear,", "And grace my fears relieved;"] }
            ]
        });
        var verse2 = vm.LyricsSections.Single(s => s.Label == "Verse 2");

        // Staging the first line of Verse 2 shows only that line's text and marks the line
        // IsOnStage.
        vm.StageLyricsLineCommand.Execute(verse2.Lines[0]);
        await UntilAsync(() => stageVm.StageCanvasState.Text == "'Twas grace that taught my heart to fear," ? stageVm : null);
        Assert.True(verse2.Lines[0].IsOnStage);
        // In trail mode the line is shown between its neighbours; turning the section switch on
        // leaves trail mode, for the song as well, and the stage shows the line on its own again.
        vm.SetLyricsModeCommand.Execute("trail");
        await UntilAsync(() => stageVm.StageCanvasState.LyricsRenderMode == "trail" ? stageVm : null);
        vm.IsLyricsSectionMode = true;
        await UntilAsync(() => stageVm.StageCanvasState.LyricsRenderMode == "default" ? stageVm : null);
        Assert.Equal("section", vm.ActiveLyricsSong?.LyricsDisplayMode);

        vm.StageLyricsSectionCommand.Execute(verse2);
        // Staging the whole section shows its lines joined by a newline, as a lyrics display, with
        // the section label as the staged reference.
        await UntilAsync(() => stageVm.StageCanvasState.Text == "'Twas grace that taught my heart to fear,\nAnd grace my fears relieved;" ? stageVm : null);
        Assert.Equal(("lyrics", "Verse 2"), (stageVm.StageCanvasState.DisplayType, vm.StagedReference));
        // The stage window closes directly; main windows go through DesktopProgramHost.Close,
        // which first discards their unsaved session.
        stage.Close();
        DesktopProgramHost.Close(window);
    }

    /// <summary>Registers a fresh account, signs in through the desktop's auth service, runs the body and signs out.</summary>
    private static async Task SignedInAsync(Func<string, Task> body)
    {
        var userId = await DesktopProgramHost.SignInNewAccountAsync();
        await Program.InitializeDesktopStorageAsync();
        try
        {
            await body(userId);
        }
        finally
        {
            // The logout sits in finally so a failed assertion still signs the shared auth service
            // out before the next test.
            await DesktopProgramHost.Services.GetRequiredService<IAuthGuardService>().ForceLogoutAsync();
        }
    }
}
