using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using TelriRix.Desktop;
using TelriRix.Desktop.Controls;
using TelriRix.Desktop.Models;
using TelriRix.Infrastructure.Data;

namespace TelriRix.Tests.Desktop;

public class StartupTests
{
    [Fact]
    public async Task Desktop_storage_is_created_with_the_built_in_themes()
    {
        var services = DesktopProgramHost.Services;

        await Program.InitializeDesktopStorageAsync();

        Assert.True(File.Exists(Path.Combine(DesktopProgramHost.Home, ".telririx", "telririx.db")));
        await using var scope = services.CreateAsyncScope();
        var factory = scope.ServiceProvider.GetRequiredService<IDbContextFactory<DesktopDbContext>>();
        await using var db = await factory.CreateDbContextAsync();
        Assert.Equal(6, await db.StageThemePresets.CountAsync(p => p.IsBuiltIn));
    }

    [AvaloniaFact]
    public async Task The_main_window_runs_on_the_live_view_model_with_its_three_panels_and_checks_the_local_models()
    {
        var (window, vm) = await DesktopProgramHost.OpenWindowForNewAccountAsync();

        await vm.InitializeResourceSetupCommand.ExecuteAsync(null);
        // There is no Whisper model in the models folder, so setup is not complete and names it.
        Assert.False(vm.IsResourceSetupComplete);
        Assert.Contains("Whisper speech model", vm.ResourceSetupDetail);
        Assert.True(window.FindControl<LiveTranscriptPanel>("TranscriptPanel")!.IsVisible);
        Assert.True(window.FindControl<BibleBrowserPanel>("BiblePanel")!.IsVisible);
        Assert.True(window.FindControl<OutputPanel>("OutputPanelControl")!.IsVisible);
        DesktopProgramHost.Close(window);
    }

    [AvaloniaFact]
    public void The_stage_canvas_draws_a_verse_with_its_reference()
    {
        var canvas = new StageCanvas
        {
            Width = 480,
            Height = 270,
            State = StageCanvasStateMapper.WithContent(
                StageCanvasStateMapper.DefaultFor(TelriRix.Application.DTOs.StageThemeContentType.Verse),
                "verse", "For God so loved the world", "John 3:16", "KJV") with { ContentTransition = "none" }
        };
        var window = new Window { Content = canvas };
        window.Show();

        Assert.Contains("For God so loved the world", canvas.FindControl<TextBlock>("PART_MainText")!.Text);
        var references = new[] { "PART_RefAboveText", "PART_RefBelowText" }
            .Select(name => canvas.FindControl<TextBlock>(name)!)
            .Where(t => t.IsEffectivelyVisible)
            .Select(t => t.Text);
        Assert.Contains(references, r => r?.Contains("John 3:16") == true);
        window.Close();
    }
}
