/*
 * Starts the desktop app. Main first runs Velopack's startup hook. It then builds a generic .NET
 * host that holds configuration, logging and every service registration, publishes the host's
 * provider through the static Services property, and runs the Avalonia desktop lifetime until the
 * last window closes. InitializeDesktopStorageAsync dereferences Services, so it only works after
 * BuildHost; it creates the SQLite database, seeds themes and starts stale-session cleanup in the
 * background. The log folder and the database share one per-user data root, and resolving that
 * root also moves log files out of older folder names. ShutdownServicesSafely stops audio capture,
 * speech-to-text and NDI output, then disposes the host, and its body runs at most once.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using TelriRix.Application.Configuration;
using TelriRix.Application.Interfaces;
using TelriRix.Desktop.Services;
using TelriRix.Infrastructure;
using TelriRix.Infrastructure.Data;
using TelriRix.Infrastructure.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Velopack;

namespace TelriRix.Desktop;

internal class Program
{
    /// <summary>
    /// Null until BuildHost runs; kept so shutdown can dispose the host and everything it owns.
    /// </summary>
    private static IHost? _host;
    /// <summary>
    /// Set once by BuildHost and read without null checks elsewhere in this class.
    /// </summary>
    public static IServiceProvider? Services { get; private set; }
    /// <summary>
    /// Stays 0 until shutdown begins. It is an int so Interlocked.Exchange can flip it atomically.
    /// </summary>
    private static int _shutdownStarted;
    /// <summary>
    /// Both spellings are checked because on a case-sensitive file system they are separate
    /// folders. Where they resolve to the same folder, the second pass finds only what the first
    /// left behind.
    /// </summary>
    private static readonly string[] LegacyAppDataFolders = [".verserelay", ".VerseRelay"];

    [STAThread]
    public static void Main(string[] args)
    {
        // Runs before the host or any window exists, so Velopack's startup handling comes first.
        VelopackApp.Build().Run();

        // Build the DI host synchronously — this only registers services.
        BuildHost(args);

        // Blocks from here until the last window closes.
        Services.GetService<StartupStatusService>()?.Report("Preparing application services...");
        // The finally block makes sure services are stopped even if the Avalonia lifetime throws.
        try
        {
            BuildAvaloniaApp()
                .StartWithClassicDesktopLifetime(args);
        }
        finally
        {
            // If shutdown already ran elsewhere, the once-only flag turns this call into a no-op.
            ShutdownServicesSafely();
        }
    }

    /// <summary>Builds the host with every service the program registers and makes it the app's.</summary>
    internal static void BuildHost(string[] args)
    {
        // Only Build is called, never Run or StartAsync. The host supplies configuration, logging
        // and DI, while Avalonia owns the process lifetime.
        _host = CreateHostBuilder(args).Build();
        Services = _host.Services;
    }

    /// <summary>
    /// Avalonia's conventional builder method: platform detection picks the windowing backend, the
    /// Inter font is registered and Avalonia's own logs go to Trace.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();

    /// <summary>
    /// Runs the one-time desktop startup work (database creation, theme seeding,
    /// stale session cleanup).
    /// </summary>
    public static async Task InitializeDesktopStorageAsync(CancellationToken ct = default)
    {
        // GetService returns null for an unregistered type, which is why each report below uses ?.
        var startup = Services.GetService<StartupStatusService>();

        // The DbContext resolved here is disposed when the method returns. For that reason the
        // background cleanup creates its own scope rather than capturing this one.
        await using var scope = Services.CreateAsyncScope();
        var provider = scope.ServiceProvider;

        startup?.Report("Preparing local database...");
        // EnsureCreatedAsync builds the schema only when the database does not exist yet. It does
        // nothing to an existing file and applies no migrations.
        await provider.GetRequiredService<DesktopDbContext>().Database.EnsureCreatedAsync(ct);

        startup?.Report("Loading default themes...");
        // Awaited only after the schema step completes, so seeding runs against a database that
        // already exists.
        await StageThemeSeeder.SeedAsync(
            provider.GetRequiredService<IDbContextFactory<DesktopDbContext>>());

        // Close stale sessions on a background thread so it never blocks
        // the UI thread. Failures are logged and otherwise ignored.
        _ = Task.Run(async () =>
        {
            // Because the task is discarded and uses CancellationToken.None, the caller's token
            // cannot cancel it. This catch is what keeps its failures observed.
            try
            {
                using var cleanupScope = Services.CreateScope();
                var sessionService = cleanupScope.ServiceProvider
                    .GetRequiredService<ISessionService>();
                // The hours value is turned into a TimeSpan cutoff; for example, 6 becomes
                // TimeSpan.FromHours(6).
                var sessionOptions = cleanupScope.ServiceProvider
                    .GetRequiredService<IOptions<SessionOptions>>().Value;
                await sessionService.CloseStaleSessionsAsync(
                    TimeSpan.FromHours(sessionOptions.StaleSessionCleanupHours));
            }
            catch (Exception ex)
            {
                // The logger is resolved lazily here, so if it cannot be resolved the failure is
                // simply dropped.
                Services.GetService<ILogger<Program>>()?.LogWarning(ex,
                    "Failed to close stale sessions during background startup cleanup.");
            }
        }, CancellationToken.None);

        // Reported without waiting for the cleanup task, which may still be running.
        startup?.Report("Opening workspace...");
    }

    /// <summary>
    /// Content root and base path are pinned to the executable's directory, so the JSON files are
    /// found whatever the working directory is.
    /// </summary>
    private static IHostBuilder CreateHostBuilder(string[] args) =>
        Host.CreateDefaultBuilder(args)
            .UseContentRoot(AppContext.BaseDirectory)
            .ConfigureAppConfiguration((context, config) =>
            {
                config.SetBasePath(AppContext.BaseDirectory);
                config.AddJsonFile("appsettings.json", optional: true, reloadOnChange: false);
                // The environment name comes from the host. For example, with Development,
                // appsettings.Development.json loads after appsettings.json and overrides it.
                config.AddJsonFile($"appsettings.{context.HostingEnvironment.EnvironmentName}.json",
                    optional: true, reloadOnChange: false);
                // Added again after the files, so the environment and the command line still
                // override them as in the default builder.
                config.AddEnvironmentVariables();
                // Added last, so command-line arguments win over every other source.
                config.AddCommandLine(args);
            })
            .ConfigureLogging((context, logging) =>
            {
                // Default every category to Warning for the file logger.
                logging.AddFilter<DesktopFileLoggerProvider>((string?)null, LogLevel.Warning);
                // A named category rule is more specific than the null default, so these two
                // categories stay at Warning even if a broader prefix rule allows more.
                logging.AddFilter<DesktopFileLoggerProvider>("System.Net.Http.HttpClient",
                    LogLevel.Warning);
                logging.AddFilter<DesktopFileLoggerProvider>(
                    "Microsoft.EntityFrameworkCore.Database.Command", LogLevel.Warning);
                // Allow Information+ for STT so DesktopFileLoggerProvider captures essential events.
                logging.AddFilter<DesktopFileLoggerProvider>(
                    "TelriRix.Desktop.Services.ResilientDesktopSttService",
                    LogLevel.Information);
                logging.AddFilter<DesktopFileLoggerProvider>(
                    "TelriRix.Infrastructure.Services.AssemblyAiRealtimeSttService",
                    LogLevel.Information);
                logging.AddFilter<DesktopFileLoggerProvider>(
                    "TelriRix.Infrastructure.Services.WhisperSttService",
                    LogLevel.Information);
                // Categories are full type names, matching what ILogger<T> uses.
                logging.AddFilter<DesktopFileLoggerProvider>(
                    "TelriRix.Desktop.Services.ModelDownloadService",
                    LogLevel.Information);
                logging.AddFilter<DesktopFileLoggerProvider>(
                    "TelriRix.Desktop.Services.WhatsNewService",
                    LogLevel.Information);
                // Keep live-cast view model logs visible in the desktop log folder.
                logging.AddFilter<DesktopFileLoggerProvider>(
                    "TelriRix.Desktop.ViewModels.LiveCastViewModel",
                    LogLevel.Information);
                // Resolving the root also runs the legacy log migration, so old files are moved
                // before this provider writes to the folder.
                var logsDir = Path.Combine(ResolveDesktopAppDataRoot(), "logs");
                logging.AddProvider(new DesktopFileLoggerProvider(logsDir,
                    // Minimum = Trace; the per-category filters above decide
                    // what reaches the provider.
                    minimumLevel: LogLevel.Trace));
                // The in-app log viewer shows what the program logs at Information and above.
                logging.AddFilter<LogCaptureLoggerProvider>((string?)null, LogLevel.Information);
                // This instance is created directly, not resolved from DI.
                logging.AddProvider(new LogCaptureLoggerProvider());
            })
            .ConfigureServices((context, services) =>
            {
                var config = context.Configuration;
                services.AddTelriRixCore(config);
                services.AddMemoryCache();
                services.AddTelriRixLocal(config);
                // Each Configure binds a configuration section to an options type read through
                // IOptions<T>; for example, the "Stt" section fills SttOptions.
                services.Configure<SttOptions>(config.GetSection("Stt"));
                services.Configure<AzureSpeechOptions>(config.GetSection("AzureSpeech"));
                services.Configure<OpenRouterOptions>(config.GetSection("OpenRouter"));
                services.Configure<LocalQuoteRefinementOptions>(config.GetSection("LocalQuoteRefinement"));
                services.Configure<DesktopCloudOptions>(config.GetSection("DesktopCloud"));
                services.Configure<DesktopFeatureFlagsOptions>(config.GetSection("DesktopFeatures"));
                services.Configure<DesktopUpdateOptions>(config.GetSection("Updates"));

                services.AddHttpClient();
                services.AddSingleton<DesktopTokenStore>();
                services.AddSingleton<ITokenSecureStore, PlatformTokenSecureStore>();
                // Named clients, fetched by these exact names in the factory lambdas below.
                services.AddHttpClient("DesktopAuthHttpClient");
                services.AddHttpClient("DesktopCloudApiHttpClient");
                // A factory lambda is needed because the constructor takes a plain HttpClient from
                // the named client. As a singleton, the service keeps that one client for the
                // app's lifetime.
                services.AddSingleton<IDesktopAuthService>(sp => new DesktopAuthService(
                    sp.GetRequiredService<IHttpClientFactory>().CreateClient("DesktopAuthHttpClient"),
                    sp.GetRequiredService<IOptions<DesktopCloudOptions>>(),
                    sp.GetRequiredService<ITokenSecureStore>(),
                    sp.GetRequiredService<DesktopTokenStore>(),
                    sp.GetRequiredService<ILogger<DesktopAuthService>>()));
                services.AddSingleton<ICloudApiClient>(sp => new DesktopCloudApiClient(
                    sp.GetRequiredService<IHttpClientFactory>().CreateClient("DesktopCloudApiHttpClient"),
                    sp.GetRequiredService<IDesktopAuthService>(),
                    sp.GetRequiredService<IOptions<DesktopCloudOptions>>(),
                    sp.GetRequiredService<ILogger<DesktopCloudApiClient>>()));
                services.AddSingleton<IAuthGuardService, AuthGuardService>();
                services.AddScoped<CloudBackedBibleService>();
                // A forwarding registration: within a scope, IBibleService returns the same
                // instance as CloudBackedBibleService.
                services.AddScoped<IBibleService>(sp => sp.GetRequiredService<CloudBackedBibleService>());
                services.AddSingleton<ICurrentUserService, DesktopCurrentUserService>();
                services.AddSingleton<IStageSync, InProcessStageSync>();
                services.AddSingleton<IRemoteControlService, RemoteControlService>();
                services.AddSingleton<WhisperSttService>();
                services.AddSingleton<IAssemblyAiSpeechConfigProvider, DesktopAssemblyAiSpeechConfigProvider>();
                services.AddSingleton<AssemblyAiRealtimeSttService>();
                services.AddSingleton<ResilientDesktopSttService>();
                // Both interfaces forward to one singleton, so status queries and STT calls reach
                // the same object.
                services.AddSingleton<ISttRuntimeStatusSource>(sp => sp.GetRequiredService<ResilientDesktopSttService>());
                services.AddSingleton<ISttService>(sp =>
                    sp.GetRequiredService<ResilientDesktopSttService>());
                // Resolved lazily on first request. If the STT service does not implement
                // IRealtimeAudioSink, that request throws InvalidOperationException naming the
                // service type.
                services.AddSingleton<IRealtimeAudioSink>(sp =>
                {
                    var sttService = sp.GetRequiredService<ISttService>();
                    if (sttService is IRealtimeAudioSink sink)
                    {
                        return sink;
                    }

                    throw new InvalidOperationException(
                        "Resolved STT service '" +
                        sttService.GetType().Name +
                        "' does not support realtime audio ingestion.");
                });
                services.AddSingleton<NativeAudioCaptureService>();
                services.AddSingleton<NdiOutputService>();
                services.AddSingleton<ModelDownloadService>();
                services.AddSingleton<DesktopToastService>();
                services.AddSingleton<StartupStatusService>();
                services.AddScoped<LocalQuoteRefinementService>();
                // The typed-client overload also registers OpenRouterQuoteRefinementService, as
                // transient, with its own configured HttpClient.
                services.AddHttpClient<OpenRouterQuoteRefinementService>();
                services.AddScoped<OfflineQuoteRefinementService>();
                services.AddScoped<ChainedQuoteRefinementService>();
                services.AddScoped<IQuoteRefinementService, CloudFirstQuoteRefinementService>();
                services.AddScoped<OfflineSermonSummaryService>();
                services.AddScoped<ISermonSummaryService, CloudFirstSermonSummaryService>();
                services.AddScoped<OfflineLyricsService>();
                services.AddScoped<ILyricsService, CloudFirstLyricsService>();
                var desktopAppDataRoot = ResolveDesktopAppDataRoot();
                var dbPath = Path.Combine(desktopAppDataRoot, "telririx.db");
                // Creates the data root before SQLite opens the file; the call does nothing if the
                // folder exists.
                Directory.CreateDirectory(Path.GetDirectoryName(dbPath)!);

                // AddDbContextFactory also registers DesktopDbContext itself, which is how
                // InitializeDesktopStorageAsync resolves it directly.
                services.AddDbContextFactory<DesktopDbContext>(options =>
                    options.UseSqlite($"Data Source={dbPath}"),
                    ServiceLifetime.Scoped);
                services.AddScoped<DesktopSessionService>();
                services.AddScoped<DesktopUserSettingsService>();
                services.AddScoped<DesktopStageThemeService>();
                services.AddScoped<DesktopSongLibraryService>();
                services.AddScoped<DesktopCloudMediaMaterializer>();
                services.AddScoped<DesktopUsageService>();
                services.AddScoped<CloudBackedUsageService>();
                // One scoped instance backs both usage interfaces; the session registrations below
                // follow the same pattern.
                services.AddScoped<IUsageService>(sp => sp.GetRequiredService<CloudBackedUsageService>());
                services.AddScoped<ICloudUsageSyncService>(sp => sp.GetRequiredService<CloudBackedUsageService>());
                services.AddScoped<IImprovementTelemetryService, DesktopImprovementTelemetryService>();
                services.AddScoped<DesktopUsageSummaryQueryService>();
                services.AddScoped<IUsageSummaryQueryService, CloudCanonicalUsageSummaryQueryService>();
                services.AddScoped<CloudBackedSessionService>();
                services.AddScoped<ISessionService>(sp => sp.GetRequiredService<CloudBackedSessionService>());
                services.AddScoped<ICloudSessionSyncService>(sp => sp.GetRequiredService<CloudBackedSessionService>());
                services.AddScoped<IUserSettingsService, CloudBackedUserSettingsService>();
                services.AddScoped<IStageThemeService, CloudBackedStageThemeService>();
                services.AddScoped<ISongLibraryService, CloudBackedSongLibraryService>();
                services.AddScoped<ICreativeDataBackupService, CreativeDataBackupService>();
                // The options value is read once, when the singleton is first built, so later
                // configuration changes are not seen.
                services.AddSingleton<UpdateService>(sp => new UpdateService(
                    sp.GetRequiredService<ILogger<UpdateService>>(),
                    sp.GetRequiredService<IOptions<DesktopUpdateOptions>>().Value));
                services.AddSingleton<IDesktopUpdateService>(sp => sp.GetRequiredService<UpdateService>());
                services.AddScoped<IDesktopUpdatePreferencesService, DesktopUpdatePreferencesService>();
                services.AddSingleton<WhatsNewService>();
            });

    /// <summary>
    /// Every call also runs the legacy migration, so the database path lookup repeats it. The
    /// second run finds files already moved, or names already present.
    /// </summary>
    private static string ResolveDesktopAppDataRoot()
    {
        var userHome = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var canonicalRoot = Path.Combine(userHome, AppConstants.AppDataFolderNameWithDot);
        foreach (var legacyFolder in LegacyAppDataFolders)
        {
            TryMigrateLegacyLogs(userHome, canonicalRoot, legacyFolder);
        }

        return canonicalRoot;
    }

    /// <summary>
    /// Moves files from the legacy folder's logs subfolder into the current root's logs, then
    /// removes the old folders once they are effectively empty. All errors are swallowed.
    /// </summary>
    private static void TryMigrateLegacyLogs(
        string userHome,
        string canonicalRoot,
        string legacyFolderName)
    {
        try
        {
            var legacyRoot = Path.Combine(userHome, legacyFolderName);
            if (!Directory.Exists(legacyRoot)) return;

            var legacyLogs = Path.Combine(legacyRoot, "logs");
            if (!Directory.Exists(legacyLogs)) return;

            var targetLogs = Path.Combine(canonicalRoot, "logs");
            Directory.CreateDirectory(targetLogs);
            foreach (var file in Directory.GetFiles(legacyLogs))
            {
                var target = Path.Combine(targetLogs, Path.GetFileName(file));
                // An existing target file wins, and its legacy namesake stays behind. That leaves
                // the legacy folder non-empty, so it is kept.
                if (!File.Exists(target)) File.Move(file, target);
            }

            // GetFiles lists files only, so a subdirectory also keeps the legacy logs folder from
            // being deleted.
            if (!Directory.EnumerateFileSystemEntries(legacyLogs).Any())
                Directory.Delete(legacyLogs);
            // Any exception from this step, as anywhere in the method, ends in the catch below.
            if (IsDirectoryOnlyMetadata(legacyRoot))
                Directory.Delete(legacyRoot);
        }
        catch
        {
            // Never fail startup for non-critical legacy diagnostics migration.
        }
    }

    /// <summary>
    /// Returns false for a missing path and true for an empty folder. .DS_Store and .localized are
    /// ignored case-insensitively, and any other file or directory gives false.
    /// </summary>
    private static bool IsDirectoryOnlyMetadata(string path)
    {
        if (!Directory.Exists(path)) return false;

        foreach (var entry in Directory.EnumerateFileSystemEntries(path))
        {
            var name = Path.GetFileName(entry);
            if (!name.Equals(".DS_Store", StringComparison.OrdinalIgnoreCase) &&
                !name.Equals(".localized", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        return true;
    }

    public static void ShutdownServicesSafely()
    {
        // Exchange stores 1 and returns the old value: the first caller sees 0 and continues,
        // while any later or concurrent caller sees 1 and returns.
        if (Interlocked.Exchange(ref _shutdownStarted, 1) == 1) return;

        var services = Services;
        if (services is not null)
        {
            try
            {
                // Capture stops before the STT service, so the audio source goes down ahead of its
                // consumer. Each step has its own try, so one failure does not skip the rest.
                services.GetService<NativeAudioCaptureService>()?.Stop();
            }
            catch
            {
                // Best effort during shutdown; errors must not block exit.
            }

            try
            {
                var sttService = services.GetService<ISttService>();
                // Wait returns false after 2 seconds and shutdown moves on. A faulted task throws
                // AggregateException, which the catch absorbs.
                sttService?.StopAsync().Wait(TimeSpan.FromSeconds(2));
            }
            catch
            {
                // Best effort during shutdown; errors must not block exit.
            }

            try
            {
                services.GetService<NdiOutputService>()?.Dispose();
            }
            catch
            {
                // Best effort during shutdown; errors must not block exit.
            }
        }

        try
        {
            // Disposing the host disposes its root provider and the disposable singletons it
            // created.
            _host?.Dispose();
        }
        catch
        {
            // Host disposal must never crash application shutdown.
        }
    }
}
