// Stand-in for the program's own cloud API (DesktopCloud:BaseUrl, the desktop's api/desktop/v1/*
// routes), for local runs and tests. The real server is not served here; this one hands each route
// the desktop calls to the first-commit cloud service that does that work, on PostgreSQL. Sign-in
// is a plain stand-in of its own (DesktopTokenService). It listens on localhost only:
// http://localhost:5000 unless --urls or ASPNETCORE_URLS names another loopback address.
// ai/quote-refine hands the quote to OpenRouterQuoteRefinementService, ai/summary and
// sessions/{id}/summary the transcript to OpenRouterSermonSummaryService, and ai/lyrics* the song
// to OpenRouterLyricsService, whose LLM is the OpenRouter stand-in (OpenRouterStandIn.cs, routes in
// this process); the lyrics site and web search its LyricsFetchService reads are stood in for by
// LyricsSiteStandIn (routes in this process too, on a folder of song files). The speech routes
// stand in for the streaming speech service too (SpeechRoutes), and the remote-control hub and
// session e-mail are RemoteControlRoutes. API.Bible is stood in for by routes of its own
// (ApiBibleStandInRoutes), which ApiBible:BaseUrl points at unless it names another address.
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using TelriRix.Application.Configuration;
using TelriRix.Application.DTOs;
using TelriRix.Application.Interfaces;
using TelriRix.CloudStandIn;
using TelriRix.Infrastructure.Data;
using TelriRix.Infrastructure.Services;

var builder = WebApplication.CreateBuilder(args);

var urls = builder.Configuration["urls"];
if (string.IsNullOrWhiteSpace(urls))
{
    urls = "http://localhost:5000";
    builder.WebHost.UseUrls(urls);
}
var openRouterUrl = builder.Configuration["OpenRouterStandIn:BaseUrl"]
    ?? urls.Split(';', StringSplitOptions.TrimEntries)[0].TrimEnd('/') + "/openrouter";
var lyricsSiteUrl = builder.Configuration["LyricsSiteStandIn:BaseUrl"]
    ?? urls.Split(';', StringSplitOptions.TrimEntries)[0].TrimEnd('/') + "/lyrics-site";
foreach (var url in urls.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Append(openRouterUrl).Append(lyricsSiteUrl))
{
    if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || !(uri.IsLoopback || uri.Host == "localhost"))
    {
        Console.Error.WriteLine($"The cloud stand-in listens on localhost only; '{url}' is not a loopback address.");
        return 1;
    }
}

var connectionString = builder.Configuration.GetConnectionString("TelriRix")
    ?? "Host=localhost;Username=telririx;Password=telririx;Database=telririx_cloud";
var dataFolder = builder.Configuration["CloudStandIn:DataFolder"]
    ?? Path.Combine(Path.GetTempPath(), "telririx-cloud-standin");
Directory.CreateDirectory(dataFolder);

builder.Services.AddDbContextFactory<TelriRixDbContext>(o => o.UseNpgsql(connectionString));
builder.Services.AddDataProtection()
    .PersistKeysToFileSystem(new DirectoryInfo(Path.Combine(dataFolder, "keys")));
builder.Services.AddIdentityCore<ApplicationUser>(o => o.User.RequireUniqueEmail = true)
    .AddEntityFrameworkStores<TelriRixDbContext>()
    .AddDefaultTokenProviders();

// Deliberately not bound to configuration: the plan is always enforced, and nothing here can grant
// a plan or create a subscription, so every account is on the unpaid plan.
builder.Services.AddSingleton<IOptions<BillingOptions>>(Options.Create(new BillingOptions()));
builder.Services.AddSingleton<IEntitlementService, EntitlementService>();
builder.Services.AddSingleton<MaintenanceModeService>();
builder.Services.AddScoped<ISessionService, SessionService>();
builder.Services.AddScoped<IUserSettingsService, UserSettingsService>();
builder.Services.AddScoped<IStageThemeService, StageThemeService>();
builder.Services.AddScoped<ISongLibraryService, SongLibraryService>();
builder.Services.AddScoped<IUsageSummaryQueryService, CloudUsageSummaryQueryService>();
builder.Services.AddScoped<IUsageService, UsageService>();
builder.Services.Configure<OpenRouterOptions>(builder.Configuration.GetSection("OpenRouter"));
builder.Services.AddTransient(_ => new OpenRouterRedirectHandler(new Uri(openRouterUrl)));
builder.Services.AddHttpClient<OpenRouterQuoteRefinementService>().AddHttpMessageHandler<OpenRouterRedirectHandler>();
builder.Services.AddHttpClient<ISermonSummaryService, OpenRouterSermonSummaryService>().AddHttpMessageHandler<OpenRouterRedirectHandler>();
builder.Services.AddHttpClient<OpenRouterLyricsService>().AddHttpMessageHandler<OpenRouterRedirectHandler>();
builder.Services.AddTransient(_ => new LyricsSiteRedirectHandler(new Uri(lyricsSiteUrl)));
builder.Services.AddHttpClient<ILyricsFetchService, LyricsFetchService>().AddHttpMessageHandler<LyricsSiteRedirectHandler>();
builder.Services.AddSingleton<IBackgroundStorageService>(
    new FolderBackgroundStorageService(Path.Combine(dataFolder, "backgrounds")));
builder.Services.AddSingleton(sp => new DesktopTokenService(
    sp.GetRequiredService<IDbContextFactory<TelriRixDbContext>>(),
    sp.GetRequiredService<IEntitlementService>(),
    DesktopTokenService.LoadOrCreateKey(Path.Combine(dataFolder, "token-signing.key"))));

builder.Services.Configure<BibleDatabaseOptions>(builder.Configuration.GetSection("BibleDatabase"));
builder.Services.Configure<ApiBibleOptions>(builder.Configuration.GetSection("ApiBible"));
builder.Services.PostConfigure<ApiBibleOptions>(o =>
{
    if (string.IsNullOrWhiteSpace(o.BaseUrl))
        o.BaseUrl = urls.Split(';')[0];
});
builder.Services.AddMemoryCache();
builder.Services.AddSingleton<BibleVerseStore>();
builder.Services.AddSingleton<SqliteBibleService>();
builder.Services.AddHttpClient<ApiBibleService>();
builder.Services.AddHttpClient<IBibleCatalogService, ApiBibleCatalogService>();
builder.Services.AddScoped<CompositeBibleService>();

// The desktop's state snapshots can pass 512 KB.
builder.Services.AddSignalR(o => o.MaximumReceiveMessageSize = 8 * 1024 * 1024);
builder.Services.AddSingleton<RemoteSessionRegistry>();

builder.Services.AddAuthentication(DesktopBearerHandler.SchemeName)
    .AddScheme<AuthenticationSchemeOptions, DesktopBearerHandler>(DesktopBearerHandler.SchemeName, null);
builder.Services.AddAuthorization();

var app = builder.Build();

var dbFactory = app.Services.GetRequiredService<IDbContextFactory<TelriRixDbContext>>();
await using (var db = await dbFactory.CreateDbContextAsync())
{
    await db.Database.EnsureCreatedAsync();
}
await StageThemeSeeder.SeedAsync(dbFactory);
await app.Services.GetRequiredService<MaintenanceModeService>().InitializeAsync();

app.UseWebSockets();
app.UseAuthentication();
app.UseAuthorization();

app.MapGet("/health", () => Results.Text("ok"));

var api = app.MapGroup("api/desktop/v1");
var authorized = app.MapGroup("api/desktop/v1").RequireAuthorization();
// The routes that spend the plan (speech, AI, a session's summary) refuse an account that
// EntitlementService.EnsureUsableAsync denies, with its code, message and entitlement, as the
// sign-in and device routes refuse a seat.
var planned = authorized.MapGroup("").AddEndpointFilter(async (context, next) =>
{
    var http = context.HttpContext;
    var decision = await http.RequestServices.GetRequiredService<IEntitlementService>()
        .EnsureUsableAsync(http.Caller().UserId, http.RequestAborted);
    if (decision.IsAllowed)
        return await next(context);
    var denial = DesktopOperationResponseDto.Fail(decision.FailureCode!, decision.Message!);
    denial.Entitlement = decision.Status;
    return Results.Json(denial, statusCode: 403);
});

AuthRoutes.Map(api, authorized);
BrowserSignInRoutes.Map(app, api);
AccountRoutes.Map(authorized);
DeviceRoutes.Map(authorized);
SettingsRoutes.Map(authorized);
ThemeRoutes.Map(authorized);
SongRoutes.Map(authorized);
SessionRoutes.Map(authorized, planned);
UsageRoutes.Map(authorized);
BackgroundRoutes.Map(app, authorized);
AiRoutes.Map(planned);
OpenRouterStandIn.Map(app);
LyricsSiteStandIn.Map(app, Path.Combine(app.Environment.ContentRootPath,
    app.Configuration["LyricsSiteStandIn:SongsFolder"] ?? "Songs"));
SpeechRoutes.Map(app, planned);
BibleRoutes.Map(authorized);
RemoteControlRoutes.Map(app, authorized);
ApiBibleStandInRoutes.Map(app, Path.Combine(app.Environment.ContentRootPath,
    app.Services.GetRequiredService<IOptions<BibleDatabaseOptions>>().Value.DatabasePath));
UpdatesRoutes.Map(app, Path.Combine(app.Environment.ContentRootPath, "updates", "feed.json"));

await app.RunAsync();
return 0;
