/*
 * Tests the stage output of the desktop app on the shared headless host. A verse sent from the
 * main window's view model must reach a separately opened stage window, and clearing must empty
 * it. The NDI output, using a runtime library loaded from the repository, must write frames of the
 * chosen resolution. A standalone StageCanvas must keep its background image when moved between
 * panels and refit its text when resized. The first two tests open their main window through
 * OpenMainWindowAsync, and each test closes the windows it opened.
 */
using System.Runtime.InteropServices;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using TelriRix.Desktop;
using TelriRix.Desktop.Controls;
using TelriRix.Desktop.Models;
using TelriRix.Desktop.Services;
using TelriRix.Desktop.ViewModels;
using TelriRix.Desktop.Views;
using TelriRix.Domain.Entities;

namespace TelriRix.Tests.Desktop;

public class StageTests
{
    private static BibleVerse John316() => new()
    {
        Reference = "John 3:16",
        Text = "For God so loved the world, that he gave his only begotten Son",
        BookId = "JHN",
        Chapter = 3,
        Verse = 16,
        VersionId = "eng_kjv"
    };

    /// <summary>
    /// Opens a main window signed out, so its start-up stops at the sign-in gate instead of waiting
    /// for a user's settings.
    /// </summary>
    private static async Task<(MainWindow Window, LiveCastViewModel Vm)> OpenMainWindowAsync()
    {
        // Reading Services builds the shared host on first use, before the guard is resolved from
        // it.
        var services = DesktopProgramHost.Services;
        // Signed out, the stage window still reads the empty-stage background of the last user the
        // auth guard validated, which a main window stopped at the sign-in gate doesn't: these
        // tests run with no user, as on a fresh install, whichever tests signed in before them.
        await services.GetRequiredService<IAuthGuardService>().ForceLogoutAsync();
        File.Delete(Path.Combine(DesktopProgramHost.Home, ".telririx", "auth-guard-state.json"));
        return await DesktopProgramHost.OpenWindowAsync();
    }

    [AvaloniaFact]
    public async Task A_verse_sent_to_the_stage_shows_in_the_stage_window_and_clearing_empties_it()
    {
        var (window, vm) = await OpenMainWindowAsync();
        var stage = new StageWindow();
        stage.Show();
        var stageVm = Assert.IsType<StageViewModel>(stage.DataContext);

        // The verse goes through the main view model's command, so the test covers the path
        // between the two windows; RunJobs lets the dispatched update reach the stage before it is
        // read.
        vm.SendToStageCommand.Execute(John316());
        Dispatcher.UIThread.RunJobs();

        var shown = stageVm.StageCanvasState;
        Assert.Equal("verse", shown.DisplayType);
        Assert.Equal(John316().Text, shown.Text);
        Assert.Equal("John 3:16", shown.Reference);
        // The stage window takes the empty-stage background from the settings it loads itself (a
        // test before may have left a signed-in user whose settings the main window has not loaded).
        Assert.Equal(vm.CurrentStageCanvasState with
        {
            ContentTransition = shown.ContentTransition,
            BaseBackgroundMode = shown.BaseBackgroundMode,
            BaseBackgroundPrimaryHex = shown.BaseBackgroundPrimaryHex,
            BaseBackgroundSecondaryHex = shown.BaseBackgroundSecondaryHex,
            BaseBackgroundGradientType = shown.BaseBackgroundGradientType,
            BaseBackgroundGradientDirection = shown.BaseBackgroundGradientDirection,
            BaseBackgroundImageUrl = shown.BaseBackgroundImageUrl,
            BaseBackgroundImageBlur = shown.BaseBackgroundImageBlur
        }, shown);

        // Clearing must empty both the stage window's state and the main view model's own state.
        vm.ClearStageCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();

        Assert.Equal("empty", stageVm.StageCanvasState.DisplayType);
        Assert.Null(stageVm.StageCanvasState.Text);
        Assert.Null(vm.CurrentStageCanvasState.Text);
        stage.Close();
        DesktopProgramHost.Close(window);
    }

    [AvaloniaFact]
    public async Task Ndi_output_sends_frames_of_the_chosen_size_to_the_runtime()
    {
        // Loaded by its path, so the resolver's "libndi.so.5" finds it without LD_LIBRARY_PATH too.
        NativeLibrary.Load(Path.Combine(CloudStandInProcess.RepositoryRoot(), "stubs", "NdiRuntime", "bin", "libndi.so.5"));
        var (window, vm) = await OpenMainWindowAsync();
        // Detection is retried after the library is loaded so the view model sees the runtime.
        vm.RetryNdiDetectionCommand.Execute(null);
        Assert.True(vm.IsNdiRuntimeInstalled);

        // A unique stream name keeps this run's frame file apart from any left by earlier runs.
        var name = "telririx-test-" + Guid.NewGuid().ToString("N");
        vm.NdiStreamName = name;
        vm.NdiResolutionPreset = "720p";
        vm.SendToStageCommand.Execute(John316());
        vm.ToggleNdiCommand.Execute(true);

        // Takes the first non-empty of TELRIRIX_NDI_FRAME_DIR and TMPDIR, else /tmp; with neither
        // set, stream "telririx-test-abc" is looked for at /tmp/ndi-telririx-test-abc.ppm.
        var folder = new[] { "TELRIRIX_NDI_FRAME_DIR", "TMPDIR" }
            .Select(Environment.GetEnvironmentVariable)
            .FirstOrDefault(v => !string.IsNullOrEmpty(v)) ?? "/tmp";
        var file = Path.Combine(folder, $"ndi-{name}.ppm");
        // Polls up to 100 times at 100 ms, about ten seconds, for the first frame; if none
        // appears, ReadLines below throws.
        for (var i = 0; i < 100 && !File.Exists(file); i++)
            await Task.Delay(100);
        vm.ToggleNdiCommand.Execute(false);
        await Task.Delay(500); // the sender is destroyed, and writes its last frame, once its loop ends

        // The PPM header: P6 magic, the stream-name comment, a line whose third field must be
        // positive, and on the fifth line width and height, which the 720p preset makes 1280 by
        // 720.
        var header = File.ReadLines(file).Take(5).ToArray();
        // Deleted before the assertions so a failing one still leaves no file behind.
        File.Delete(file);
        Assert.Equal("P6", header[0]);
        Assert.Equal($"# ndi-stream {name}", header[1]);
        Assert.True(int.Parse(header[2].Split(' ')[2]) > 0);
        Assert.Equal("1280 720", header[4]);
        DesktopProgramHost.Close(window);
    }

    [AvaloniaFact]
    public async Task A_stage_canvas_moved_to_another_panel_keeps_its_background_image_and_fits_its_text_to_a_new_size()
    {
        // A 1x1 PNG as the theme's background image.
        var imagePath = Path.Combine(DesktopProgramHost.Home, "stage-background.png");
        File.WriteAllBytes(imagePath, Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg=="));
        // A fixed 1920 by 1080 size gives a known starting font size to compare after shrinking.
        var canvas = new StageCanvas { Width = 1920, Height = 1080 };
        var first = new Border { Child = canvas };
        var second = new Border();
        var window = new Window { Content = new StackPanel { Children = { first, second } } };
        window.Show();
        canvas.State = StageCanvasState.Empty with
        {
            DisplayType = "scripture",
            Text = John316().Text,
            ContentTransition = "none",
            BackgroundMode = "Image",
            BackgroundImageUrl = imagePath
        };
        var image = canvas.FindControl<Image>("PART_ThemeBgImage")!;
        var mainText = canvas.FindControl<TextBlock>("PART_MainText")!;
        // Waits for the image to load before the move, so the check after it shows the move kept
        // the image.
        await DesktopProgramHost.UntilAsync(() => image.Source);

        // An Avalonia control has one parent at a time, so it is detached from the first border
        // before going into the second.
        first.Child = null;
        second.Child = canvas;
        Assert.NotNull(await DesktopProgramHost.UntilAsync(() => image.IsVisible ? image.Source : null));

        var fontSize = mainText.FontSize;
        // Shrinking the width from 1920 to 480 should make the text fit at a smaller size; the
        // wait needs only a size below the one read before.
        canvas.Width = 480;
        await DesktopProgramHost.UntilAsync(() => mainText.FontSize < fontSize ? "fitted" : null);
        window.Close();
    }
}
