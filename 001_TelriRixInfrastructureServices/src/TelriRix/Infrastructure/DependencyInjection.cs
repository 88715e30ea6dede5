/*
 * Registers the application's services with the dependency injection container in groups that the
 * host combines. There is a core group of configuration bindings and scripture search, a cloud
 * group backed by HTTP clients, a local group using ONNX embeddings and an HNSW index, and a
 * desktop persistence group. Each method returns the same collection so the calls can be chained.
 */
using System.Net.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;
using TelriRix.Application.Configuration;
using TelriRix.Application.Interfaces;
using TelriRix.Infrastructure.Data;
using TelriRix.Infrastructure.Services;

namespace TelriRix.Infrastructure;

/// <summary>
/// Core registers LocalVerseSearchService, which the local fallback resolves, so AddTelriRixLocal
/// only works together with AddTelriRixCore.
/// </summary>
public static class DependencyInjection
{
    // Shared services — needed in both local and cloud mode
    public static IServiceCollection AddTelriRixCore(this IServiceCollection services, IConfiguration configuration)
    {
        // Each options type binds to its named configuration section; a section that is absent
        // leaves that options object at its defaults.
        services.Configure<SessionOptions>(configuration.GetSection("Session"));
        services.Configure<SttOptions>(configuration.GetSection("Stt"));
        services.Configure<BibleDatabaseOptions>(configuration.GetSection("BibleDatabase"));
        services.Configure<PublicWebOptions>(configuration.GetSection("PublicWeb"));

        // The verse store, SQLite service and local verse search are singletons shared for the
        // container's lifetime, while detection and search are created once per scope.
        services.AddSingleton<BibleVerseStore>();
        services.AddSingleton<SqliteBibleService>();
        services.AddScoped<IScriptureDetectionService, ScriptureDetectionService>();
        services.AddSingleton<LocalVerseSearchService>();
        services.AddScoped<ISearchService, TelriRix.Application.Services.SearchService>();

        return services;
    }

    // Cloud mode: Qdrant + OpenRouter + AssemblyAI
    public static IServiceCollection AddTelriRixCloud(this IServiceCollection services, IConfiguration configuration)
    {
        services.Configure<QdrantOptions>(configuration.GetSection("Qdrant"));
        services.Configure<OpenRouterOptions>(configuration.GetSection("OpenRouter"));
        services.Configure<AssemblyAiOptions>(configuration.GetSection("AssemblyAI"));
        services.Configure<AzureSpeechOptions>(configuration.GetSection("AzureSpeech"));

        // HttpClient factories
        services.AddHttpClient<OpenRouterEmbeddingService>();
        services.AddHttpClient<OpenRouterQuoteRefinementService>();
        services.AddHttpClient<OpenRouterSermonSummaryService>();
        services.AddHttpClient<OpenRouterLyricsService>();
        services.AddHttpClient<LyricsFetchService>();

        // Each interface maps to its concrete type with scoped lifetime, so one instance serves a
        // whole scope.
        services.AddScoped<ITextEmbeddingService, OpenRouterEmbeddingService>();
        services.AddScoped<IQuoteRefinementService, OpenRouterQuoteRefinementService>();
        services.AddScoped<ISermonSummaryService, OpenRouterSermonSummaryService>();
        services.AddScoped<ILyricsService, OpenRouterLyricsService>();
        services.AddScoped<ILyricsFetchService, LyricsFetchService>();
        services.AddScoped<ISongLibraryService, SongLibraryService>();

        return services;
    }

    // Local mode: ONNX embeddings + HNSW index
    public static IServiceCollection AddTelriRixLocal(this IServiceCollection services, IConfiguration configuration)
    {
        // If both cloud and local groups are added, the later ITextEmbeddingService registration
        // is the one a single resolution returns.
        services.AddSingleton<ITextEmbeddingService, OnnxEmbeddingService>();
        services.AddSingleton<HnswVerseSearchService>();

        // IVerseEmbeddingService: HNSW index with local verse search as fallback
        services.AddScoped<IVerseEmbeddingService>(sp =>
        {
            // Runs once per scope, wrapping the singleton HNSW index and the singleton local
            // search in a new fallback service; GetRequiredService throws if the core group was
            // not added.
            var hnsw = sp.GetRequiredService<HnswVerseSearchService>();
            var fallback = sp.GetRequiredService<LocalVerseSearchService>();
            var logger = sp.GetRequiredService<ILogger<LocalFallbackVerseSearchService>>();
            return new LocalFallbackVerseSearchService(hnsw, fallback, logger);
        });

        return services;
    }

    public static IServiceCollection AddDesktopPersistence(this IServiceCollection services)
    {
        // A singleton context factory lets the scoped desktop services create short-lived
        // DesktopDbContext instances on demand instead of holding one shared context.
        services.AddDbContextFactory<DesktopDbContext>(lifetime: ServiceLifetime.Singleton);
        services.AddScoped<ISessionService, DesktopSessionService>();
        services.AddScoped<IUsageService, DesktopUsageService>();
        services.AddScoped<IUserSettingsService, DesktopUserSettingsService>();
        services.AddScoped<IStageThemeService, DesktopStageThemeService>();
        return services;
    }
}
