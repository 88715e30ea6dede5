/*
 * Routes verse searches to a primary service when it reports ready, and to a fallback otherwise.
 * Initialization awaits the fallback, then starts the primary's setup on a background task that is
 * never awaited, so callers can search once the fallback is up. Each search checks the primary's
 * readiness at call time, so results switch over once its background setup finishes. A primary
 * search that throws is answered by the fallback instead.
 */
using Microsoft.Extensions.Logging;
using TelriRix.Application.Interfaces;
using TelriRix.Domain.Entities;

namespace TelriRix.Infrastructure.Services;

public class FallbackVerseSearchService : IVerseEmbeddingService
{
    private readonly IVerseEmbeddingService _primary;
    private readonly IVerseEmbeddingService _fallback;
    private readonly ILogger<FallbackVerseSearchService> _logger;

    public FallbackVerseSearchService(
        QdrantVerseSearchService primary,
        LocalVerseSearchService fallback,
        ILogger<FallbackVerseSearchService> logger)
    {
        _primary = primary;
        _fallback = fallback;
        _logger = logger;
    }

    /// <summary>
    /// Readiness follows the fallback alone, since searches can be served by it while the primary
    /// is still starting or has failed.
    /// </summary>
    public bool IsReady => _fallback.IsReady;

    public async Task InitializeAsync(IProgress<EmbeddingProgress>? progress = null)
    {
        await _fallback.InitializeAsync(progress);
        // The same progress object goes to the background task, so it may receive the primary's
        // reports after this method has returned.
        _ = Task.Run(async () =>
        {
            try
            {
                await _primary.InitializeAsync(progress);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[FallbackVerseSearchService] Background Qdrant init failed; keyword fallback remains active");
            }
        });
    }

    public async Task<IReadOnlyList<VerseMatch>> SearchAsync(string query, int maxResults = 5, float minScore = 0.3f)
    {
        if (!_primary.IsReady)
        {
            _logger.LogDebug("[FallbackVerseSearchService] Qdrant not ready, using keyword fallback");
            return await _fallback.SearchAsync(query, maxResults, minScore);
        }

        try
        {
            return await _primary.SearchAsync(query, maxResults, minScore);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "[FallbackVerseSearchService] Qdrant search failed, using keyword fallback");
            return await _fallback.SearchAsync(query, maxResults, minScore);
        }
    }
}
