using Avalonia;
using Avalonia.Headless;
using TelriRix.Desktop;

[assembly: AvaloniaTestApplication(typeof(TelriRix.Tests.Desktop.DesktopProgramHost))]

namespace TelriRix.Tests.Desktop;

/// <summary>
/// The desktop app as its Program builds it, headless, with a fresh home folder for the whole
/// test run (its database, logs and caches go to ~/.telririx there).
/// </summary>
public static class DesktopProgramHost
{
    private static readonly object Gate = new();
    private static bool _built;

    public static string Home { get; } = Directory.CreateTempSubdirectory("telririx-home-").FullName;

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
                    Velopack.VelopackApp.Build().Run();
                    Program.BuildHost([]);
                    _built = true;
                }

                return Program.Services!;
            }
        }
    }
}
