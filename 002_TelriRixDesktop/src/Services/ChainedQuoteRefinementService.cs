/*
 * Sends a transcript to one quote-refinement backend, chosen on each call by configuration. The
 * local service is used when it is enabled with a CLI or model path. Otherwise OpenRouter is used
 * when an API key is set, with the offline service as its fallback. If neither is configured, the
 * offline service is used. A null result from the local service is returned unchanged, because
 * local-only mode never falls back.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TelriRix.Application.Configuration;
using TelriRix.Application.Interfaces;
using TelriRix.Infrastructure.Services;

namespace TelriRix.Desktop.Services;

public sealed class ChainedQuoteRefinementService : IQuoteRefinementService
{
    private readonly LocalQuoteRefinementService _local;
    private readonly OpenRouterQuoteRefinementService _openRouter;
    private readonly OfflineQuoteRefinementService _offline;
    private readonly LocalQuoteRefinementOptions _localOptions;
    private readonly OpenRouterOptions _openRouterOptions;
    private readonly ILogger<ChainedQuoteRefinementService> _logger;

    public ChainedQuoteRefinementService(
        LocalQuoteRefinementService local,
        OpenRouterQuoteRefinementService openRouter,
        OfflineQuoteRefinementService offline,
        IOptions<LocalQuoteRefinementOptions> localOptions,
        IOptions<OpenRouterOptions> openRouterOptions,
        ILogger<ChainedQuoteRefinementService> logger)
    {
        _local = local;
        _openRouter = openRouter;
        _offline = offline;
        _localOptions = localOptions.Value;
        _openRouterOptions = openRouterOptions.Value;
        _logger = logger;
    }

    /// <summary>
    /// A blank transcript returns null before any backend is called.
    /// </summary>
    public async Task<(string Title, string Text)?> RefineAsync(string transcriptText, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(transcriptText))
            return null;

        if (IsLocalConfigured())
        {
            var localResult = await _local.RefineAsync(transcriptText, ct);
            if (localResult is not null)
                return localResult;

            _logger.LogWarning("[QuoteRefinement] Local refinement unavailable or returned no result; skipping fallback because local-only mode is active");
            return null;
        }

        // An empty or whitespace API key skips OpenRouter and goes straight to offline refinement.
        if (!string.IsNullOrWhiteSpace(_openRouterOptions.ApiKey))
        {
            var openRouterResult = await _openRouter.RefineAsync(transcriptText, ct);
            if (openRouterResult is not null)
                return openRouterResult;

            _logger.LogInformation("[QuoteRefinement] OpenRouter refinement unavailable or returned no result; falling back to offline mode");
        }

        return await _offline.RefineAsync(transcriptText, ct);
    }

    /// <summary>
    /// Enabled alone is not enough; at least one of CliPath or ModelPath must also be non-blank.
    /// </summary>
    private bool IsLocalConfigured()
        => _localOptions.Enabled && (!string.IsNullOrWhiteSpace(_localOptions.CliPath) || !string.IsNullOrWhiteSpace(_localOptions.ModelPath));
}
