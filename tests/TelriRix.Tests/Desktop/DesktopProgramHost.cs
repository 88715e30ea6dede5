using System.Diagnostics;
using System.Reflection;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Threading;
using TelriRix.Desktop;
using TelriRix.Desktop.Services;
using Xunit.v3;

[assembly: AvaloniaTestApplication(typeof(TelriRix.Tests.Desktop.DesktopProgramHost))]
// The desktop tests share one program host and its one SQLite file, which two tests creating the
// storage at once would both try to create.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TelriRix.Tests.Desktop.SettleAuthGuard]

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

    internal static bool IsBuilt => _built;

    public static string Home { get; } = Directory.CreateTempSubdirectory("telririx-home-").FullName;

    /// <summary>The program's own cloud for this test run (a stand-in started with the host).</summary>
    public static CloudStandInProcess Cloud { get; private set; } = null!;

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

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

/// <summary>
/// After each test, waits (up to 20 s) for a sign-in check still in flight to finish. The headless
/// session drops the UI-thread work still queued when a test ends, and a check cut off there would
/// keep the auth guard's lock from every later test.
/// </summary>
[AttributeUsage(AttributeTargets.Assembly)]
public sealed class SettleAuthGuardAttribute : BeforeAfterTestAttribute
{
    public override void After(MethodInfo methodUnderTest, IXunitTest test)
    {
        if (!DesktopProgramHost.IsBuilt || Program.Services?.GetService(typeof(IAuthGuardService)) is not AuthGuardService guard)
            return;
        var gate = (SemaphoreSlim)typeof(AuthGuardService)
            .GetField("_lock", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(guard)!;
        var clock = Stopwatch.StartNew();
        while (gate.CurrentCount == 0 && clock.ElapsedMilliseconds < 20000)
        {
            if (Dispatcher.UIThread.CheckAccess())
                Dispatcher.UIThread.RunJobs();
            Thread.Sleep(20);
        }
    }
}
