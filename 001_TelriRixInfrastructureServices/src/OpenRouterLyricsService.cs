/*
 * Turns a free-text song query or pasted lyrics into a title, an optional artist and an ordered
 * list of labeled sections of short lines. SearchAsync first asks the injected fetch service for
 * raw lyrics and hands them to FormatAsync. If scraping finds nothing, throws, or formatting
 * fails, it sends a search prompt asking the model to supply the song itself. Both paths build a
 * prompt and go through CallWithModelsAsync, which tries each configured model in turn;
 * CallModelAsync retries transient HTTP failures, and ParseChatResponse and ParseJsonResponse turn
 * the reply into DTOs. Failures are logged and surface as null rather than as exceptions.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TelriRix.Application.Configuration;
using TelriRix.Application.DTOs;
using TelriRix.Application.Interfaces;

namespace TelriRix.Infrastructure.Services;

public class OpenRouterLyricsService : ILyricsService
{
    private const string ChatUrl = "https://openrouter.ai/api/v1/chat/completions";
    /// <summary>
    /// Used only by the AI-only search. It tells the model to answer with the literal null when it
    /// does not know the song, and ParseChatResponse checks for that answer.
    /// </summary>
    private const string SearchPrompt = """
        You are a lyrics assistant for a church/worship presentation app. Given a song title, artist, or description, return the FULL lyrics of the song structured into labeled sections.

        Rules:
        - Return ALL verses, choruses, bridges, and other sections of the song.
        - Label each section clearly: "Verse 1", "Verse 2", "Chorus", "Bridge", "Pre-Chorus", "Outro", etc.
        - Each section's lines should be individual lines as they would appear on a worship slide.
        - Keep lines short and displayable (roughly 6-12 words per line).
        - If a line is too long, split it at natural phrase boundaries.
        - Preserve the original lyrics accurately. Do not paraphrase or invent content.
        - If you do not know the song or cannot provide accurate lyrics, return null.

        Respond with ONLY valid JSON in this exact structure, no other text:
        {"title":"Song Title","artist":"Artist Name","sections":[{"label":"Verse 1","lines":["Line 1","Line 2"]},{"label":"Chorus","lines":["Line 1","Line 2"]}]}

        If you cannot identify the song, respond with: null
        """;

    /// <summary>
    /// Used for scraped or pasted text. Unlike the search prompt, its example allows "Artist Name
    /// or null", which is why ParseJsonResponse turns the string "null" into a real null.
    /// </summary>
    private const string FormatPrompt = """
        You are a lyrics formatter for a church/worship presentation app. Given raw lyrics text, structure them into labeled sections with individual lines.

        Rules:
        - Identify sections (Verse 1, Verse 2, Chorus, Bridge, Pre-Chorus, Outro, etc.) from context clues like repeated blocks, blank lines, or existing labels.
        - If sections are not clearly identifiable, group lines into logical paragraphs labeled "Verse 1", "Verse 2", etc.
        - Each section's lines should be individual lines as they would appear on a worship slide.
        - Keep lines short and displayable (roughly 6-12 words per line).
        - If a line is too long, split it at natural phrase boundaries.
        - Preserve the original lyrics. Do not paraphrase or add content.

        Respond with ONLY valid JSON in this exact structure, no other text:
        {"title":"Song Title","artist":"Artist Name or null","sections":[{"label":"Verse 1","lines":["Line 1","Line 2"]},{"label":"Chorus","lines":["Line 1","Line 2"]}]}
        """;

    private readonly HttpClient _httpClient;
    private readonly OpenRouterOptions _options;
    /// <summary>
    /// Source of raw lyrics for Phase 1; SearchAsync reads RawLyrics, Title and Artist from its
    /// result.
    /// </summary>
    private readonly ILyricsFetchService _fetchService;
    private readonly ILogger<OpenRouterLyricsService> _logger;

    public OpenRouterLyricsService(
        HttpClient httpClient,
        IOptions<OpenRouterOptions> options,
        ILyricsFetchService fetchService,
        ILogger<OpenRouterLyricsService> logger)
    {
        _httpClient = httpClient;
        _options = options.Value;
        _fetchService = fetchService;
        _logger = logger;

        // The bearer header is set once on the injected client's defaults, so every later post
        // carries it. With no key it stays unset, and FormatAsync and the search fallback both
        // return null before any request is sent.
        if (!string.IsNullOrEmpty(_options.ApiKey))
        {
            _httpClient.DefaultRequestHeaders.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _options.ApiKey);
        }
    }

    /// <summary>
    /// Returns null for a blank query. Otherwise it returns the first non-null result from
    /// scrape-then-format or, failing that, from the AI-only search. Only the query length is
    /// logged, never its text.
    /// </summary>
    public async Task<LyricsSearchResultDto?> SearchAsync(string query, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(query)) return null;

        var queryLength = query.Trim().Length;
        _logger.LogInformation(
            "[Lyrics] Search started. QueryLength={QueryLength}",
            queryLength);

        // Phase 1: Attempt web scraping first
        _logger.LogInformation("[Lyrics] Phase 1: Attempting web scrape...");
        try
        {
            // The untrimmed query goes to the fetch service. A result whose RawLyrics is blank
            // counts as not found.
            var scraped = await _fetchService.FetchAsync(query, ct);
            if (scraped != null && !string.IsNullOrWhiteSpace(scraped.RawLyrics))
            {
                _logger.LogInformation(
                    "[Lyrics] Phase 1 success: Got {Len} chars of raw lyrics for \"{Title}\" by {Artist}",
                    scraped.RawLyrics.Length, scraped.Title, scraped.Artist);

                // Phase 2: Send scraped raw lyrics through AI for formatting into sections
                _logger.LogInformation("[Lyrics] Phase 2: Sending scraped lyrics to AI for formatting...");
                // The scraped title and artist are appended to the format prompt as extra context
                // lines.
                var formatted = await FormatAsync(scraped.RawLyrics, scraped.Title, scraped.Artist, ct);
                if (formatted != null)
                {
                    _logger.LogInformation(
                        "[Lyrics] Phase 2 success: AI formatted into {SectionCount} sections for \"{Title}\"",
                        formatted.Sections.Count, formatted.Title);
                    return formatted;
                }

                _logger.LogWarning(
                    "[Lyrics] Phase 2 failed: AI formatting returned null, falling back to AI-only search");
            }
            else
            {
                _logger.LogInformation("[Lyrics] Phase 1: No lyrics found via web scrape");
            }
        }
        catch (Exception ex)
        {
            // Any exception from this block, including a cancellation from the fetch service, is
            // swallowed here, so the search still moves on to Phase 3.
            _logger.LogWarning(ex,
                "[Lyrics] Phase 1 exception: Web scraping failed. QueryLength={QueryLength}",
                queryLength);
        }

        // Fallback: AI-only search (AI knows lyrics from training data)
        _logger.LogInformation("[Lyrics] Phase 3: Falling back to AI-only search...");
        // Checked here because the fallback calls CallWithModelsAsync directly, and that method
        // does not check the key itself.
        if (string.IsNullOrEmpty(_options.ApiKey))
        {
            _logger.LogWarning("[Lyrics] Phase 3 aborted: OpenRouter ApiKey not configured");
            return null;
        }

        var searchPrompt = $"{SearchPrompt}\n\nSong query:\n{query.Trim()}";
        var fallbackResult = await CallWithModelsAsync(searchPrompt, ct);
        if (fallbackResult != null)
        {
            _logger.LogInformation(
                "[Lyrics] Phase 3 success: AI returned \"{Title}\" with {SectionCount} sections",
                fallbackResult.Title, fallbackResult.Sections.Count);
        }
        else
        {
            _logger.LogWarning(
                "[Lyrics] Phase 3 failed: AI returned no result. QueryLength={QueryLength}",
                queryLength);
        }

        return fallbackResult;
    }

    /// <summary>
    /// Also the Phase 2 step of SearchAsync. Title and artist are optional context lines inserted
    /// between the prompt and the lyrics; for example, title " Hymn " with a blank artist adds only
    /// "\nSong title: Hymn".
    /// </summary>
    public async Task<LyricsSearchResultDto?> FormatAsync(
        string rawLyrics, string? title = null, string? artist = null, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(rawLyrics)) return null;
        if (string.IsNullOrEmpty(_options.ApiKey))
        {
            _logger.LogWarning("[OpenRouter] Lyrics format skipped: ApiKey not configured");
            return null;
        }

        var titleContext = "";
        if (!string.IsNullOrWhiteSpace(title))
            titleContext = $"\nSong title: {title.Trim()}";
        if (!string.IsNullOrWhiteSpace(artist))
            titleContext += $"\nArtist: {artist.Trim()}";

        var prompt = $"{FormatPrompt}{titleContext}\n\nRaw lyrics:\n{rawLyrics.Trim()}";
        return await CallWithModelsAsync(prompt, ct);
    }

    /// <summary>
    /// Model order is LyricsModel (or ChatModel when LyricsModel is blank), then ChatFallbackModel.
    /// Blanks are removed and case-insensitive duplicates merged, so an empty LyricsModel with
    /// ChatModel equal to ChatFallbackModel gives a single model. The first non-null result wins.
    /// </summary>
    private async Task<LyricsSearchResultDto?> CallWithModelsAsync(string prompt, CancellationToken ct)
    {
        var primaryModel = !string.IsNullOrWhiteSpace(_options.LyricsModel)
            ? _options.LyricsModel
            : _options.ChatModel;

        var models = new[] { primaryModel, _options.ChatFallbackModel }
            .Where(model => !string.IsNullOrWhiteSpace(model))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // An exception from any model stops the loop, so later models are not tried, and the
        // method returns null. Examples are invalid reply JSON, a missing choices property, or
        // cancellation.
        try
        {
            foreach (var model in models)
            {
                var result = await CallModelAsync(model, prompt, ct);
                if (result != null) return result;
            }

            _logger.LogWarning("[OpenRouter] Lyrics request failed for all configured models");
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[OpenRouter] Lyrics request failed");
            return null;
        }
    }

    /// <summary>
    /// Posts to one model up to ChatRetryCount times, and at least once when that setting is zero
    /// or negative. A successful reply is parsed once and never retried, even when it is
    /// unparseable, so the caller moves on to the next model.
    /// </summary>
    private async Task<LyricsSearchResultDto?> CallModelAsync(string model, string prompt, CancellationToken ct)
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

                _logger.LogWarning("[OpenRouter] Model {Model} returned an unparseable lyrics payload", model);
                return null;
            }

            // Only statuses listed in IsTransientFailure are retried. Any other error ends this
            // model immediately and is logged at error level, with the response body included.
            var transient = IsTransientFailure(response.StatusCode);
            _logger.Log(
                transient ? LogLevel.Warning : LogLevel.Error,
                "[OpenRouter] Lyrics API error for model {Model} attempt {Attempt}/{MaxAttempts}: {StatusCode} {Response}",
                model, attempt, maxAttempts, response.StatusCode, content);

            if (!transient || attempt == maxAttempts) break;
            // Backoff grows linearly. With ChatRetryCount 3 the waits are 250 ms after attempt 1
            // and 500 ms after attempt 2, with none after the last; cancelling ct during the wait
            // throws.
            await Task.Delay(TimeSpan.FromMilliseconds(250 * attempt), ct);
        }

        return null;
    }

    /// <summary>
    /// Reads choices[0].message.content from the chat reply. Invalid JSON or a missing property
    /// throws here rather than returning null, and CallWithModelsAsync handles it. The literal
    /// reply null, which the search prompt asks for when the song is unknown, returns null without
    /// further parsing.
    /// </summary>
    private LyricsSearchResultDto? ParseChatResponse(string content)
    {
        using var doc = JsonDocument.Parse(content);
        var root = doc.RootElement;

        var choices = root.GetProperty("choices");
        if (choices.GetArrayLength() == 0)
        {
            _logger.LogWarning("[OpenRouter] Lyrics API returned no choices");
            return null;
        }

        var message = choices[0].GetProperty("message");
        var rawContent = message.GetProperty("content").GetString()?.Trim();
        if (string.IsNullOrEmpty(rawContent) || rawContent == "null") return null;

        return ParseJsonResponse(rawContent);
    }

    private LyricsSearchResultDto? ParseJsonResponse(string raw)
    {
        try
        {
            var trimmed = raw.Trim();
            // Cuts from the first '{' to the last '}', so text or code fences around the object
            // are dropped; for example, "```json {...} ```" leaves just the braces. A reply with
            // no '{', or with the last '}' before the first '{', returns null.
            var first = trimmed.IndexOf('{');
            var last = trimmed.LastIndexOf('}');
            if (first < 0 || last <= first) return null;

            trimmed = trimmed[first..(last + 1)];
            using var doc = JsonDocument.Parse(trimmed);
            var root = doc.RootElement;

            // Title and artist are optional. A non-string value, however, makes GetString throw,
            // and the catch then turns the whole result into null.
            var title = root.TryGetProperty("title", out var t) ? t.GetString()?.Trim() : null;
            var artist = root.TryGetProperty("artist", out var a) ? a.GetString()?.Trim() : null;

            if (!root.TryGetProperty("sections", out var sections) || sections.ValueKind != JsonValueKind.Array)
                return null;

            var parsedSections = new List<SongSectionDto>();
            // Order counts only the sections that are kept. For sections [empty, Verse 1, Chorus]
            // the result has Verse 1 at 0 and Chorus at 1.
            var order = 0;
            foreach (var section in sections.EnumerateArray())
            {
                // A missing or null label becomes an empty string instead of dropping the section.
                var label = section.TryGetProperty("label", out var l) ? l.GetString()?.Trim() ?? "" : "";
                var lines = new List<string>();

                if (section.TryGetProperty("lines", out var linesEl) && linesEl.ValueKind == JsonValueKind.Array)
                {
                    foreach (var line in linesEl.EnumerateArray())
                    {
                        var lineStr = line.GetString()?.Trim();
                        // Lines are trimmed and blanks are dropped; a section left with no lines
                        // is skipped entirely.
                        if (!string.IsNullOrEmpty(lineStr)) lines.Add(lineStr);
                    }
                }

                if (lines.Count > 0)
                {
                    parsedSections.Add(new SongSectionDto
                    {
                        Label = label,
                        Lines = lines,
                        Order = order++
                    });
                }
            }

            // A reply with no usable lines counts as a failure, so CallModelAsync returns null and
            // the next model is tried.
            if (parsedSections.Count == 0) return null;

            // A missing title becomes an empty string. An artist that is blank or the string
            // "null" becomes a real null.
            return new LyricsSearchResultDto
            {
                Title = title ?? "",
                Artist = string.IsNullOrWhiteSpace(artist) || artist == "null" ? null : artist,
                Sections = parsedSections
            };
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[OpenRouter] Failed to parse lyrics JSON response");
            return null;
        }
    }

    /// <summary>
    /// Too many requests, request timeout, bad gateway, service unavailable and gateway timeout are
    /// treated as temporary and worth retrying.
    /// </summary>
    private static bool IsTransientFailure(HttpStatusCode statusCode) =>
        statusCode is HttpStatusCode.TooManyRequests
            or HttpStatusCode.RequestTimeout
            or HttpStatusCode.BadGateway
            or HttpStatusCode.ServiceUnavailable
            or HttpStatusCode.GatewayTimeout;
}
