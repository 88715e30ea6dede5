/*
 * Embeds a batch of texts with one authenticated JSON POST to a remote embeddings endpoint and
 * returns one float vector per text. The model name, API key and reported dimension come from
 * options read once in the constructor.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Options;
using TelriRix.Application.Configuration;
using TelriRix.Application.Interfaces;

namespace TelriRix.Infrastructure.Services;

/// <summary>
/// Text embeddings from OpenRouter's embeddings route, for the cloud's verse search.
/// </summary>
public class OpenRouterEmbeddingService : ITextEmbeddingService
{
    private const string EmbeddingsUrl = "https://openrouter.ai/api/v1/embeddings";

    private readonly HttpClient _httpClient;
    private readonly OpenRouterOptions _options;

    public OpenRouterEmbeddingService(HttpClient httpClient, IOptions<OpenRouterOptions> options)
    {
        _httpClient = httpClient;
        _options = options.Value;
    }

    /// <summary>
    /// Taken from configuration and not checked against the length of the vectors the endpoint
    /// returns.
    /// </summary>
    public int Dimension => _options.EmbeddingDimension;

    public async Task<float[]> EmbedAsync(string text, CancellationToken ct = default) =>
        (await EmbedBatchAsync([text], ct))[0];

    public async Task<IReadOnlyList<float[]>> EmbedBatchAsync(IReadOnlyList<string> texts, CancellationToken ct = default)
    {
        // An empty batch returns before the key check, so it needs no key and sends no request.
        if (texts.Count == 0)
            return [];
        if (string.IsNullOrEmpty(_options.ApiKey))
            throw new InvalidOperationException("OpenRouter embeddings need OpenRouter:ApiKey.");

        using var request = new HttpRequestMessage(HttpMethod.Post, EmbeddingsUrl)
        {
            Content = JsonContent.Create(new { model = _options.EmbeddingModel, input = texts })
        };
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _options.ApiKey);
        using var response = await _httpClient.SendAsync(request, ct);
        // A non-success status throws HttpRequestException before the body is read.
        response.EnsureSuccessStatusCode();

        using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
        // Items are sorted by their index field so that vector k matches input text k even if the
        // response lists them in another order; each embedding array is read as floats.
        return json.RootElement.GetProperty("data").EnumerateArray()
            .OrderBy(item => item.GetProperty("index").GetInt32())
            .Select(item => item.GetProperty("embedding").EnumerateArray().Select(v => v.GetSingle()).ToArray())
            .ToList();
    }
}
