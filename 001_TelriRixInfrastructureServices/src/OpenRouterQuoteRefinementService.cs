/*
 * Cleans a speech transcript into a titled quote by sending a refinement prompt to a chain of chat
 * models. RefineAsync builds the prompt and the model list and stops at the first model that
 * returns a usable pair. RefineWithModelAsync posts to one model, retrying on transient HTTP
 * statuses. ParseChatResponse extracts the reply text and first tries the JSON shape the prompt
 * asks for, then a plain-text reading that looks for a "Title:" line. Failures are logged and
 * return null instead of throwing.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TelriRix.Application.Configuration;
using TelriRix.Application.Interfaces;

namespace TelriRix.Infrastructure.Services;

public class OpenRouterQuoteRefinementService : IQuoteRefinementService
{
    private const string ChatUrl = "https://openrouter.ai/api/v1/chat/completions";
    /// <summary>
    /// The JSON object it requests, with title and text, is the shape ParseJsonResponse reads
    /// first.
    /// </summary>
    private const string RefinementPrompt = """
        Refine this transcript into a clean, shareable quote. Fix grammar and punctuation, remove filler words (um, uh, like), and incomplete fragments. Keep the speaker's meaning and tone.

        CRITICAL: Do NOT add, invent, or embellish content. Only refine what is in the transcript.

        Make the quote assertive and declarative. Strip soft openings such as "So", "Well", "I think", "You know", "Basically", "Actually", and similar hedges. Start directly with the core statement.

        The content is often from sermons, Bible readings, or faith-related discussions. Correct common biblical terms when speech-to-text errors are likely (e.g., "faith" not "fate", "grace" not "grease", "Lord" not "lord" when referring to God).

        Respond with ONLY valid JSON in this exact structure, no other text:
        {"title":"A short title, 3-8 words","text":"The refined quote as plain text"}
        """;

    private readonly HttpClient _httpClient;
    private readonly OpenRouterOptions _options;
    private readonly ILogger<OpenRouterQuoteRefinementService> _logger;

    public OpenRouterQuoteRefinementService(
        HttpClient httpClient,
        IOptions<OpenRouterOptions> options,
        ILogger<OpenRouterQuoteRefinementService> logger)
    {
        _httpClient = httpClient;
        _options = options.Value;
        _logger = logger;

        // Sets the bearer header on the injected client's defaults; when no key is set,
        // RefineAsync returns before any request is made.
        if (!string.IsNullOrEmpty(_options.ApiKey))
        {
            _httpClient.DefaultRequestHeaders.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _options.ApiKey);
        }
    }

    /// <summary>
    /// Returns null for a blank transcript or a missing key. Otherwise it returns the first
    /// non-null (title, text) pair from the model chain.
    /// </summary>
    public async Task<(string? Title, string? Text)?> RefineAsync(string transcriptText, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(transcriptText)) return null;
        if (string.IsNullOrEmpty(_options.ApiKey))
        {
            _logger.LogWarning("[OpenRouter] Quote refinement skipped: ApiKey not configured");
            return null;
        }

        var prompt = $"{RefinementPrompt}\n\nTranscript:\n{transcriptText.Trim()}";
        // Up to four models, tried in this order, with blanks skipped and case-insensitive repeats
        // merged. For example, setting only QuoteRefinementModel gives a single model.
        var models = new[]
            {
                _options.QuoteRefinementModel,
                _options.QuoteRefinementFallbackModel,
                _options.ChatModel,
                _options.ChatFallbackModel
            }
            .Where(model => !string.IsNullOrWhiteSpace(model))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // Any exception, such as a JSON error from ParseChatResponse or a cancellation, ends the
        // whole chain with null rather than trying the next model.
        try
        {
            foreach (var model in models)
            {
                var result = await RefineWithModelAsync(model, prompt, ct);
                if (result != null) return result;
            }

            _logger.LogWarning("[OpenRouter] Quote refinement failed for all configured models");
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[OpenRouter] Quote refinement failed");
            return null;
        }
    }

    /// <summary>
    /// Posts to one model up to max(1, ChatRetryCount) times. A successful reply is never retried,
    /// even when it is unparseable, and any non-transient status stops at once.
    /// </summary>
    private async Task<(string? Title, string? Text)?> RefineWithModelAsync(string model, string prompt, CancellationToken ct)
    {
        var maxAttempts = Math.Max(1, _options.ChatRetryCount);
        for (var attempt = 1; attempt <= maxAttempts; attempt++)
        {
            var request = new
            {
                model,
                messages = new[] { new { role = "user", content = prompt } },
                response_format = new { type = "json_object" }
            };

            using var response = await _httpClient.PostAsJsonAsync(ChatUrl, request, ct);
            var content = await response.Content.ReadAsStringAsync(ct);

            if (response.IsSuccessStatusCode)
            {
                var parsed = ParseChatResponse(content);
                if (parsed != null) return parsed;

                _logger.LogWarning("[OpenRouter] Model {Model} returned an unparseable success payload", model);
                return null;
            }

            var transient = IsTransientFailure(response.StatusCode);
            var logLevel = transient ? LogLevel.Warning : LogLevel.Error;
            _logger.Log(
                logLevel,
                "[OpenRouter] Chat API error for model {Model} attempt {Attempt}/{MaxAttempts}: {StatusCode} {Response}",
                model,
                attempt,
                maxAttempts,
                response.StatusCode,
                content);

            if (!transient || attempt == maxAttempts) break;
            // Waits 250 ms times the attempt number, for example 250 ms and then 500 ms with three
            // attempts.
            await Task.Delay(TimeSpan.FromMilliseconds(250 * attempt), ct);
        }

        return null;
    }

    /// <summary>
    /// Invalid JSON or missing choices, message or content properties throw out to RefineAsync.
    /// Only an empty choices array or empty content returns null from here.
    /// </summary>
    private (string? Title, string? Text)? ParseChatResponse(string content)
    {
        using var doc = JsonDocument.Parse(content);
        var root = doc.RootElement;

        var choices = root.GetProperty("choices");
        if (choices.GetArrayLength() == 0)
        {
            _logger.LogWarning("[OpenRouter] Chat API returned no choices");
            return null;
        }

        var message = choices[0].GetProperty("message");
        var rawContent = message.GetProperty("content").GetString()?.Trim();
        if (string.IsNullOrEmpty(rawContent))
        {
            _logger.LogWarning("[OpenRouter] Chat API returned empty content");
            return null;
        }

        // Try JSON parsing first
        var jsonResult = ParseJsonResponse(rawContent);
        // A reply without a usable JSON text field, or one that is not JSON at all, falls through
        // to the line-based parser, so free-form replies can still yield a quote.
        if (jsonResult != null) return jsonResult;

        // Fallback: legacy Title:/first-line parsing for robustness
        return ParseLegacyResponse(rawContent);
    }

    private static bool IsTransientFailure(HttpStatusCode statusCode) =>
        statusCode is HttpStatusCode.TooManyRequests
            or HttpStatusCode.RequestTimeout
            or HttpStatusCode.BadGateway
            or HttpStatusCode.ServiceUnavailable
            or HttpStatusCode.GatewayTimeout;

    /// <summary>
    /// The title may be missing or JSON null, in which case it is derived from the text; the text
    /// must be a non-empty string.
    /// </summary>
    private static (string? Title, string? Text)? ParseJsonResponse(string raw)
    {
        try
        {
            // Handle markdown code fences that LLMs sometimes add despite instructions
            var trimmed = raw.Trim();
            // Keeps only the span from the first '{' to the last '}'; if there is no such span,
            // the method returns null.
            var first = trimmed.IndexOf('{');
            var last = trimmed.LastIndexOf('}');
            if (first < 0 || last <= first) return null;

            trimmed = trimmed[first..(last + 1)];
            using var doc = JsonDocument.Parse(trimmed);
            var root = doc.RootElement;

            var title = root.TryGetProperty("title", out var t) ? t.GetString()?.Trim() : null;
            var text = root.TryGetProperty("text", out var x) ? x.GetString()?.Trim() : null;

            if (string.IsNullOrEmpty(text)) return null;
            // Texts of up to 60 characters become the title unchanged. A 100-character text gives
            // its first 57 characters plus "...", 60 characters in all.
            if (title == null)
            {
                // Auto-generate a concise title from the text if missing
                title = text.Length <= 60 ? text : text[..57] + "...";
            }

            return (title, text);
        }
        catch
        {
            // Any parse or type error, such as a non-string title, is treated as no JSON result,
            // so the legacy parser runs next.
            return null;
        }
    }

    /// <summary>
    /// Takes the first "Title:" line (case-insensitive) as the title and joins every other
    /// non-blank line with spaces to form the text. For example, "Title: Grace\n\nWe are saved.\nBy
    /// faith." gives ("Grace", "We are saved. By faith.").
    /// </summary>
    private static (string? Title, string? Text)? ParseLegacyResponse(string raw)
    {
        var lines = raw.Split('\n').Select(l => l.Trim()).ToList();
        if (lines.Count == 0) return null;

        string? title = null;
        var bodyLines = new List<string>();
        var pastHeaders = false;

        foreach (var line in lines)
        {
            if (string.IsNullOrEmpty(line))
            {
                // A blank line once a title is known ends header parsing, so a later "Title:" line
                // is kept as body text. Blank lines before any title change nothing.
                if (title != null) pastHeaders = true;
                continue;
            }

            if (!pastHeaders && line.StartsWith("Title:", StringComparison.OrdinalIgnoreCase))
            {
                title = line["Title:".Length..].Trim();
                // Once set, header parsing is over, so only the first "Title:" line becomes the
                // title.
                pastHeaders = true;
                continue;
            }

            bodyLines.Add(line);
        }

        var text = string.Join(" ", bodyLines).Trim();
        if (string.IsNullOrEmpty(text)) return null;

        if (title == null)
        {
            // Uses the same 60-character derived title as the JSON path when no "Title:" line was
            // found.
            title = text.Length <= 60 ? text : text[..57] + "...";
        }

        return (title, text);
    }
}
