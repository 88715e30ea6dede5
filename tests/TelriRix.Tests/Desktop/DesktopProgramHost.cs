using System.Diagnostics;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using TelriRix.Application.DTOs;
using TelriRix.Desktop;
using TelriRix.Desktop.Services;
using TelriRix.Desktop.ViewModels;

[assembly: AvaloniaTestApplication(typeof(TelriRix.Tests.Desktop.DesktopProgramHost))]
// One application and dispatcher for the whole run, which every test runs on, as the program host
// is one for the whole run: work a window left running (its start-up holding the auth guard, say)
// goes on in the next test instead of being dropped with a per-test dispatcher.
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerAssembly)]
[assembly: Avalonia.Headless.XUnit.AvaloniaTestFramework]
// The desktop tests share one program host and its one SQLite file, which two tests creating the
// storage at once would both try to create.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TelriRix.Tests.Desktop;

/// <summary>
/// The desktop app as its Program builds it, headless, with a fresh home folder for the whole
/// test run (its database, logs and caches go to ~/.telririx there), talking to a cloud stand-in
/// of its own.
/// </summary>
public static class DesktopProgramHost
{
    private static readonly object Gate = new();
    private static bool _built;

    public static string Home { get; } = Directory.CreateTempSubdirectory("telririx-home-").FullName;

    /// <summary>The program's own cloud for this test run (a stand-in started with the host).</summary>
    public static CloudStandInProcess Cloud { get; private set; } = null!;

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>
    /// Closes a main window for good. Its unsaved session is discarded first: the prompt for it
    /// would keep the window, and its view model acting on whoever signs in next, open.
    /// </summary>
    public static void Close(MainWindow window)
    {
        (window.DataContext as LiveCastViewModel)?.DiscardDirtySessionChangesOnShutdown();
        window.Close();
    }

    /// <summary>
    /// Runs the dispatcher's jobs until the probe gives a value, and returns it; fails after the
    /// timeout.
    /// </summary>
    public static async Task<T> UntilAsync<T>(Func<T?> probe, int timeoutMs = 20000) where T : class
    {
        var clock = Stopwatch.StartNew();
        while (true)
        {
            Dispatcher.UIThread.RunJobs();
            if (probe() is { } value)
                return value;
            Assert.True(clock.ElapsedMilliseconds < timeoutMs, "Timed out waiting.");
            await Task.Delay(50);
        }
    }

    /// <summary>
    /// Whether a main window's start-up has loaded and applied the user's settings (until then its
    /// live view model runs on its own defaults, auto-present on among them).
    /// </summary>
    public static bool HasAppliedSettings(LiveCastViewModel vm) =>
        vm.AppLoadingDetail is "Preparing remote controls..." or "Loading lyrics library..." or "Preparing session..."
            or "Checking local resources...";

    /// <summary>
    /// Registers a new account on the cloud stand-in and signs the desktop in with it, which the
    /// auth guard then lets use the cloud; returns its user id.
    /// </summary>
    public static async Task<string> SignInNewAccountAsync()
    {
        var auth = Services.GetRequiredService<IDesktopAuthService>();
        var email = $"new-{Guid.NewGuid():N}@example.com";
        Assert.True((await auth.RegisterAsync(new DesktopRegisterRequestDto { Email = email, Password = "New-account-1" })).Success);
        Assert.True((await auth.LoginAsync(email, "New-account-1")).Success);
        var guard = Services.GetRequiredService<IAuthGuardService>();
        await guard.ValidateNowAsync();
        Assert.True(guard.IsCloudAllowed);
        return auth.UserId!;
    }

    /// <summary>
    /// Registers a new account on the cloud stand-in, signs the desktop in with it and opens a main
    /// window for it.
    /// </summary>
    public static async Task<(MainWindow Window, LiveCastViewModel Vm)> OpenWindowForNewAccountAsync()
    {
        await SignInNewAccountAsync();
        return await OpenWindowAsync();
    }

    /// <summary>
    /// Opens a main window and waits until its start-up has applied the user's settings or, signed
    /// out, stopped at the sign-in gate.
    /// </summary>
    public static async Task<(MainWindow Window, LiveCastViewModel Vm)> OpenWindowAsync()
    {
        var signedIn = Services.GetRequiredService<IDesktopAuthService>().IsAuthenticated;
        await Program.InitializeDesktopStorageAsync();
        var window = new MainWindow();
        window.Show();
        var vm = Assert.IsType<LiveCastViewModel>(window.DataContext);
        await UntilAsync(() => (signedIn ? HasAppliedSettings(vm) : !vm.IsBootstrapping) ? vm : null);
        return (window, vm);
    }

    /// <summary>Builds the program's host once, the way Program.Main does.</summary>
    public static IServiceProvider Services
    {
        get
        {
            lock (Gate)
            {
                if (!_built)
                {
                    Environment.SetEnvironmentVariable("HOME", Home);
                    Cloud = new CloudStandInProcess();
                    AppDomain.CurrentDomain.ProcessExit += (_, _) => Cloud.Dispose();
                    Velopack.VelopackApp.Build().Run();
                    Program.BuildHost([$"--DesktopCloud:BaseUrl={Cloud.BaseUrl}", $"--PublicWeb:BaseUrl={Cloud.BaseUrl}",
                        $"--PublicWeb:UpdatesFeedUrl={Cloud.BaseUrl}/updates/feed.json"]);
                    _built = true;
                }

                return Program.Services!;
            }
        }
    }
}
