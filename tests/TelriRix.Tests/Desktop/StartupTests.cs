/*
 * Covers the desktop start-up path on the shared DesktopProgramHost, whose service provider and
 * home folder every test here reuses: storage initialisation and its seeded themes, the main
 * window opened for a new account with its resource-setup check, and the stage canvas drawing a
 * verse. Because the home folder is shared, the model files one test writes are deleted in a
 * finally block, so later tests start from an empty models folder again.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using TelriRix.Desktop;
using TelriRix.Desktop.Controls;
using TelriRix.Desktop.Models;
using TelriRix.Infrastructure.Data;
using TelriRix.Infrastructure.Services;
using TelriRix.Tests.Infrastructure;

namespace TelriRix.Tests.Desktop;

public class StartupTests
{
    [Fact]
    public async Task Desktop_storage_is_created_with_the_built_in_themes()
    {
        var services = DesktopProgramHost.Services;

        // Creates the database file under the shared home folder's .telririx directory and seeds
        // it, which the two asserts below read back.
        await Program.InitializeDesktopStorageAsync();

        Assert.True(File.Exists(Path.Combine(DesktopProgramHost.Home, ".telririx", "telririx.db")));
        // The DbContext factory is resolved inside a scope that is disposed with the test, instead
        // of from the root provider.
        await using var scope = services.CreateAsyncScope();
        var factory = scope.ServiceProvider.GetRequiredService<IDbContextFactory<DesktopDbContext>>();
        await using var db = await factory.CreateDbContextAsync();
        // Only built-in presets are counted, so the expected six does not depend on any presets
        // added outside the seeding.
        Assert.Equal(6, await db.StageThemePresets.CountAsync(p => p.IsBuiltIn));
    }

    [AvaloniaFact]
    public async Task The_main_window_runs_on_the_live_view_model_with_its_three_panels_and_names_the_missing_local_models()
    {
        var (window, vm) = await DesktopProgramHost.OpenWindowForNewAccountAsync();

        // The first setup check runs with an empty models folder, so both missing models should be
        // named.
        await vm.InitializeResourceSetupCommand.ExecuteAsync(null);
        // The models folder is empty, so setup is not complete and names the Whisper and embedding models.
        Assert.False(vm.IsResourceSetupComplete);
        Assert.Contains("Whisper speech model", vm.ResourceSetupDetail);
        Assert.Contains("semantic search model", vm.ResourceSetupDetail);
        Assert.True(window.FindControl<LiveTranscriptPanel>("TranscriptPanel")!.IsVisible);
        Assert.True(window.FindControl<BibleBrowserPanel>("BiblePanel")!.IsVisible);
        Assert.True(window.FindControl<OutputPanel>("OutputPanelControl")!.IsVisible);

        // The window's start-up began building the verse index, which fails without the model;
        // waited for here, so the model put in below starts no build of the whole Bible.
        await Assert.ThrowsAsync<InvalidOperationException>(() => DesktopProgramHost.Services.GetRequiredService<HnswVerseSearchService>().InitializeAsync());
        // Writes the embedding model into the shared models folder and keeps the returned paths
        // for the cleanup below.
        var files = ScriptureSearchTests.WriteEmbeddingModel(Path.Combine(DesktopProgramHost.Home, ".telririx", "models"));
        try
        {
            // Setup is checked again after the files appear; only the embedding model should drop
            // out of the detail text.
            await vm.InitializeResourceSetupCommand.ExecuteAsync(null);
            Assert.DoesNotContain("semantic search model", vm.ResourceSetupDetail);
            Assert.Contains("Whisper speech model", vm.ResourceSetupDetail);
        }
        finally
        {
            // No later test is to build the index of the whole Bible from it.
            foreach (var file in files)
                File.Delete(file);
        }

        // The window is closed through the host helper rather than directly.
        DesktopProgramHost.Close(window);
    }

    [AvaloniaFact]
    public void The_stage_canvas_draws_a_verse_with_its_reference()
    {
        // The state is the default verse state filled with text, reference and version, and
        // ContentTransition "none" is set because the text blocks are read right after Show with
        // nothing waited for.
        var canvas = new StageCanvas
        {
            Width = 480,
            Height = 270,
            State = StageCanvasStateMapper.WithContent(
                StageCanvasStateMapper.DefaultFor(TelriRix.Application.DTOs.StageThemeContentType.Verse),
                "verse", "For God so loved the world", "John 3:16", "KJV") with { ContentTransition = "none" }
        };
        var window = new Window { Content = canvas };
        // Showing the window runs layout, so the named text blocks have their content and
        // visibility before they are read.
        window.Show();

        Assert.Contains("For God so loved the world", canvas.FindControl<TextBlock>("PART_MainText")!.Text);
        // The reference can be drawn above or below the main text, so both blocks are looked up
        // and only the effectively visible ones are kept.
        var references = new[] { "PART_RefAboveText", "PART_RefBelowText" }
            .Select(name => canvas.FindControl<TextBlock>(name)!)
            .Where(t => t.IsEffectivelyVisible)
            .Select(t => t.Text);
        // The null-safe Contains with == true lets a visible block whose Text is null count as no
        // match instead of throwing.
        Assert.Contains(references, r => r?.Contains("John 3:16") == true);
        window.Close();
    }
}
