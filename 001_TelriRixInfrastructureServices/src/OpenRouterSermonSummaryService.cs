/*
 * Turns a sermon transcript into a short summary by sending it, with a fixed instruction prompt,
 * to the OpenRouter chat completions endpoint. GenerateAsync checks the input and API key, builds
 * the prompt and tries the configured primary and fallback models in turn, stopping at the first
 * that yields a summary. GenerateWithModelAsync posts the request, retries transient HTTP statuses
 * with a growing delay, and hands successful bodies to ParseSummary, which pulls the JSON object
 * out of the first choice's message and reads its summary field. The bearer header is set once on
 * the injected HttpClient in the constructor, and the request failures that are caught are logged
 * and come back as null.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TelriRix.Application.Configuration;
using TelriRix.Application.Interfaces;

namespace TelriRix.Infrastructure.Services;

public class OpenRouterSermonSummaryService : ISermonSummaryService
{
    private const string ChatUrl = "https://openrouter.ai/api/v1/chat/completions";
    /// <summary>
    /// The prompt asks for a {"summary":"..."} object; ParseSummary reads exactly that key, so
    /// changing the shape here means changing the parser too.
    /// </summary>
    private const string SummaryPrompt =
        """
        You are a sermon assistant. Create a concise sermon summary from the transcript.

        Requirements:
        - Keep only ideas present in the transcript.
        - Do not invent scripture references, quotes, or facts.
        - Keep names and references exactly as spoken when possible.
        - Produce plain-language pastoral output.

        Return ONLY valid JSON in this exact shape:
        {"summary":"..."}

        The summary should include:
        1) Main theme (1 short paragraph)
        2) Key points (3-6 bullets rendered as lines starting with '-')
        3) Practical application (1 short paragraph)
        """;

    private readonly HttpClient _httpClient;
    private readonly OpenRouterOptions _options;
    private readonly ILogger<OpenRouterSermonSummaryService> _logger;

    public OpenRouterSermonSummaryService(
        HttpClient httpClient,
        IOptions<OpenRouterOptions> options,
        ILogger<OpenRouterSermonSummaryService> logger)
    {
        _httpClient = httpClient;
        _options = options.Value;
        _logger = logger;

        // With no API key no header is set, and GenerateAsync returns null before any request is
        // made.
        if (!string.IsNullOrEmpty(_options.ApiKey))
        {
            _httpClient.DefaultRequestHeaders.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _options.ApiKey);
        }
    }

    public async Task<(string Text, string? Model)?> GenerateAsync(string transcriptText, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(transcriptText))
        {
            return null;
        }

        if (string.IsNullOrEmpty(_options.ApiKey))
        {
            _logger.LogWarning("[OpenRouter] Sermon summary skipped: ApiKey not configured");
            return null;
        }

        var prompt = $"{SummaryPrompt}\n\nTranscript:\n{transcriptText.Trim()}";
        // Blank names are dropped and case-insensitive duplicates collapse, e.g. ChatModel "a/x"
        // and fallback "A/X" leave only "a/x"; if both are blank the loop runs zero times and null
        // is returned.
        var models = new[] { _options.ChatModel, _options.ChatFallbackModel }
            .Where(model => !string.IsNullOrWhiteSpace(model))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        foreach (var model in models)
        {
            var result = await GenerateWithModelAsync(model, prompt, ct);
            // A null from one model, whether from a network error, a non-transient status,
            // exhausted retries or unparseable output, moves on to the next model.
            if (result is not null)
            {
                return result;
            }
        }

        return null;
    }

    private async Task<(string summary, string model)?> GenerateWithModelAsync(
        string model,
        string prompt,
        CancellationToken ct)
    {
        // A ChatRetryCount of zero or less still gives one attempt.
        var maxAttempts = Math.Max(1, _options.ChatRetryCount);

        for (var attempt = 1; attempt <= maxAttempts; attempt++)
        {
            var request = new
            {
                model,
                messages = new[]
                {
                    new { role = "user", content = prompt }
                },
                response_format = new { type = "json_object" }
            };

            HttpResponseMessage? response = null;
            string content;
            try
            {
                response = await _httpClient.PostAsJsonAsync(ChatUrl, request, ct);
                content = await response.Content.ReadAsStringAsync(ct);
            }
            catch (Exception ex) when (ex is HttpRequestException
                || (ex is TaskCanceledException && !ct.IsCancellationRequested))
            {
                // A network error or a timeout not caused by the caller ends this model's attempts
                // without retrying; cancellation requested through ct is not caught and
                // propagates.
                response?.Dispose();
                _logger.LogWarning(
                    ex,
                    "[OpenRouter] Sermon summary request failed for model {Model} attempt {Attempt}/{MaxAttempts}",
                    model,
                    attempt,
                    maxAttempts);
                break;
            }

            // Reaching here means the try completed, so response is set; the using disposes it
            // when the iteration ends, including on the returns below.
            using var responseScope = response;

            if (response.IsSuccessStatusCode)
            {
                var summary = ParseSummary(content);
                if (!string.IsNullOrWhiteSpace(summary))
                {
                    return (summary, model);
                }

                _logger.LogWarning("[OpenRouter] Sermon summary model {Model} returned unparseable payload", model);
                // A successful status with unusable content gives up on this model at once rather
                // than retrying it.
                return null;
            }

            var transient = IsTransientFailure(response.StatusCode);
            _logger.Log(
                transient ? LogLevel.Warning : LogLevel.Error,
                "[OpenRouter] Sermon summary API error model {Model} attempt {Attempt}/{MaxAttempts}: {StatusCode} {Response}",
                model,
                attempt,
                maxAttempts,
                response.StatusCode,
                content);

            // Non-transient statuses such as 400 or 401 stop at once; transient ones retry until
            // maxAttempts is reached.
            if (!transient || attempt == maxAttempts)
            {
                break;
            }

            // Backoff grows linearly: 250 ms after attempt 1, 500 ms after attempt 2; the delay
            // observes ct, so cancellation throws here.
            await Task.Delay(TimeSpan.FromMilliseconds(250 * attempt), ct);
        }

        return null;
    }

    private static string? ParseSummary(string content)
    {
        try
        {
            // Malformed JSON, a missing choices, message or content property, or a non-string
            // value all throw and are turned into null by the catch below.
            using var doc = JsonDocument.Parse(content);
            var choices = doc.RootElement.GetProperty("choices");
            if (choices.GetArrayLength() == 0)
            {
                return null;
            }

            var first = choices[0];
            var message = first.GetProperty("message");
            var rawContent = message.GetProperty("content").GetString()?.Trim();
            if (string.IsNullOrWhiteSpace(rawContent))
            {
                return null;
            }

            var normalized = rawContent.Trim();
            // Cutting to the outermost braces tolerates text or code fences around the JSON, e.g.
            // ```json {"summary":"x"} ``` becomes {"summary":"x"}.
            var start = normalized.IndexOf('{');
            var end = normalized.LastIndexOf('}');
            if (start < 0 || end <= start)
            {
                return null;
            }

            normalized = normalized[start..(end + 1)];

            using var summaryDoc = JsonDocument.Parse(normalized);
            var root = summaryDoc.RootElement;
            var summary = root.TryGetProperty("summary", out var summaryValue)
                ? summaryValue.GetString()?.Trim()
                : null;

            return string.IsNullOrWhiteSpace(summary) ? null : summary;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Only these five statuses count as retryable; any other failure, including 500, ends the
    /// attempts for the current model.
    /// </summary>
    private static bool IsTransientFailure(System.Net.HttpStatusCode statusCode) =>
        statusCode is System.Net.HttpStatusCode.RequestTimeout
            or System.Net.HttpStatusCode.TooManyRequests
            or System.Net.HttpStatusCode.BadGateway
            or System.Net.HttpStatusCode.ServiceUnavailable
            or System.Net.HttpStatusCode.GatewayTimeout;
}
