/*
 * Builds connection settings for a streaming speech-to-text websocket. GetSpeechConfigAsync uses
 * the configured API key to fetch a short-lived token over HTTP, resolves each option into a
 * bounded value, and puts the token and settings into the websocket URL's query string.
 * Out-of-range or unsupported settings are replaced and logged as warnings. The class implements
 * the config-provider interface that the realtime service consumes. Its ISttService members do no
 * streaming: IsActive is false, and start and stop complete at once.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TelriRix.Application.Configuration;
using TelriRix.Application.DTOs;
using TelriRix.Application.Interfaces;
using TelriRix.Domain.Entities;

namespace TelriRix.Infrastructure.Services;

public class AssemblyAiSttService : ISttService, IAssemblyAiSpeechConfigProvider
{
    private const string DefaultSpeechModel = "universal-streaming-english";
    private const string DefaultEncoding = "pcm_s16le";
    /// <summary>
    /// Used when the configured threshold is NaN or outside the range 0 to 1.
    /// </summary>
    private const double DefaultEndOfTurnConfidenceThreshold = 0.4;
    private const double DefaultVadThreshold = 0.4;

    private readonly AssemblyAiOptions _options;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<AssemblyAiSttService> _logger;

    public AssemblyAiSttService(
        IOptions<AssemblyAiOptions> options,
        IHttpClientFactory httpClientFactory,
        ILogger<AssemblyAiSttService> logger)
    {
        _options = options.Value;
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    public bool IsActive => false;
    public event EventHandler<TranscriptSegment>? TranscriptReceived;

    public Task StartAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
    public Task StopAsync() => Task.CompletedTask;

    public async Task<SpeechConfigDto> GetSpeechConfigAsync(CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(_options.ApiKey))
        {
            throw new InvalidOperationException("AssemblyAI ApiKey must be configured.");
        }

        var httpClient = _httpClientFactory.CreateClient();

        // Generate temporary token for client-side WebSocket connection.
        var tokenUrl = $"https://streaming.assemblyai.com/v3/token?expires_in_seconds={Math.Clamp(_options.TokenExpirySeconds, 1, 600)}";
        var request = new HttpRequestMessage(HttpMethod.Get, tokenUrl);
        // The key is sent as the whole header value, with no scheme prefix.
        request.Headers.TryAddWithoutValidation("Authorization", _options.ApiKey);

        var response = await httpClient.SendAsync(request, cancellationToken);
        // A non-success status throws here. A missing "token" property makes GetProperty throw,
        // and a null token throws InvalidOperationException.
        response.EnsureSuccessStatusCode();

        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        using var json = JsonDocument.Parse(body);
        var token = json.RootElement.GetProperty("token").GetString()
            ?? throw new InvalidOperationException("AssemblyAI token response missing 'token'.");

        // Clamped to 8000–48000; for example 96000 becomes 48000. The clamped rate is also
        // returned in the DTO so the caller can match it.
        var sampleRate = Math.Clamp(_options.SampleRate, 8000, 48000);
        var speechModel = ResolveSpeechModel(_options.SpeechModel);
        var encoding = ResolveEncoding(_options.Encoding);
        var endOfTurnConfidenceThreshold = ResolveThreshold(
            _options.EndOfTurnConfidenceThreshold,
            DefaultEndOfTurnConfidenceThreshold,
            nameof(_options.EndOfTurnConfidenceThreshold));
        var vadThreshold = ResolveThreshold(
            _options.VadThreshold,
            DefaultVadThreshold,
            nameof(_options.VadThreshold));
        // Silence window: min is raised to at least 100 ms, max is raised to min if it is lower,
        // and both are capped at 5000. For example, min 50 and max 80 become 100 and 100 with two
        // warnings; min 6000 and max 7000 become 5000 and 5000.
        var minTurnSilence = _options.MinTurnSilenceMs;
        var maxTurnSilence = _options.MaxTurnSilenceMs;
        const int minTurnSilenceFloor = 100;
        if (minTurnSilence < minTurnSilenceFloor)
        {
            _logger.LogWarning(
                "Clamping AssemblyAI MinTurnSilenceMs from {ConfiguredMinTurnSilenceMs} to {MinTurnSilenceFloor}ms for streaming model {SpeechModel}.",
                minTurnSilence,
                minTurnSilenceFloor,
                speechModel);
            minTurnSilence = minTurnSilenceFloor;
        }

        if (maxTurnSilence < minTurnSilence)
        {
            _logger.LogWarning(
                "Clamping AssemblyAI MaxTurnSilenceMs from {ConfiguredMaxTurnSilenceMs} to {MinTurnSilenceMs}ms for streaming model {SpeechModel}.",
                maxTurnSilence,
                minTurnSilence,
                speechModel);
            maxTurnSilence = minTurnSilence;
        }
        minTurnSilence = Math.Clamp(minTurnSilence, minTurnSilenceFloor, 5000);
        // The lower bound here is the already-clamped min, so max ≥ min still holds after capping.
        maxTurnSilence = Math.Clamp(maxTurnSilence, minTurnSilence, 5000);

        var queryParams = BuildQueryString(
            token,
            sampleRate,
            speechModel,
            encoding,
            endOfTurnConfidenceThreshold,
            vadThreshold,
            keyterm: null,
            keyterms: SanitizeTerms(_options.KeytermsPrompt),
            languageCodes: Array.Empty<string>(),
            minTurnSilenceMs: minTurnSilence,
            maxTurnSilenceMs: maxTurnSilence);

        var uriBuilder = new UriBuilder("wss://streaming.assemblyai.com/v3/ws")
        {
            Query = queryParams
        };

        return new SpeechConfigDto
        {
            Provider = "AssemblyAI",
            WebSocketUrl = uriBuilder.Uri.ToString(),
            SampleRate = sampleRate
        };
    }

    /// <summary>
    /// Returns the default model in every case. A blank value maps to it silently; any other value
    /// that doesn't match it, ignoring case, is logged as a warning.
    /// </summary>
    private string ResolveSpeechModel(string configuredSpeechModel)
    {
        var configured = string.IsNullOrWhiteSpace(configuredSpeechModel)
            ? DefaultSpeechModel
            : configuredSpeechModel.Trim();

        if (string.Equals(configured, DefaultSpeechModel, StringComparison.OrdinalIgnoreCase))
        {
            return DefaultSpeechModel;
        }

        _logger.LogWarning(
            "Ignoring unsupported AssemblyAI speech model '{ConfiguredModel}'. Using admin policy model '{SpeechModel}'.",
            configured,
            DefaultSpeechModel);

        return DefaultSpeechModel;
    }

    private static string ResolveEncoding(string configuredEncoding)
    {
        return string.Equals(configuredEncoding?.Trim(), DefaultEncoding, StringComparison.OrdinalIgnoreCase)
            ? DefaultEncoding
            : DefaultEncoding;
    }

    /// <summary>
    /// Accepts values from 0 to 1 inclusive; for example, 1.2 falls back to the default with a
    /// warning. The IsNaN check is needed because both comparisons are false for NaN, which would
    /// otherwise pass through.
    /// </summary>
    private double ResolveThreshold(double configuredValue, double fallback, string settingName)
    {
        if (double.IsNaN(configuredValue) || configuredValue < 0 || configuredValue > 1)
        {
            _logger.LogWarning(
                "Ignoring out-of-range AssemblyAI {SettingName} value {ConfiguredValue}. Using policy default {Fallback}.",
                settingName,
                configuredValue,
                fallback);
            return fallback;
        }

        return configuredValue;
    }

    private static string BuildQueryString(
        string token,
        int sampleRate,
        string speechModel,
        string encoding,
        double endOfTurnConfidenceThreshold,
        double vadThreshold,
        string? keyterm,
        IReadOnlyList<string> keyterms,
        IReadOnlyList<string> languageCodes,
        int minTurnSilenceMs,
        int maxTurnSilenceMs)
    {
        // Each value is escaped with Uri.EscapeDataString. Doubles are formatted with the
        // invariant culture, so 0.4 is written as "0.4" and never "0,4".
        var queryParams = new List<string>
        {
            $"token={Uri.EscapeDataString(token)}",
            $"sample_rate={sampleRate}",
            $"encoding={Uri.EscapeDataString(DefaultEncoding)}",
            $"speech_model={Uri.EscapeDataString(DefaultSpeechModel)}"
        };

        // Always present. The realtime receiver marks a segment final only when turn_is_formatted
        // is true.
        queryParams.Add("format_turns=true");
        queryParams.Add($"end_of_turn_confidence_threshold={endOfTurnConfidenceThreshold.ToString(CultureInfo.InvariantCulture)}");
        queryParams.Add($"min_turn_silence={minTurnSilenceMs}");
        queryParams.Add($"max_turn_silence={maxTurnSilenceMs}");
        queryParams.Add($"vad_threshold={vadThreshold.ToString(CultureInfo.InvariantCulture)}");

        // Key terms are serialized as a JSON array and then escaped, for example ["alpha","beta"].
        // The parameter is left out when the list is empty.
        if (keyterms.Count > 0)
        {
            var serialized = JsonSerializer.Serialize(keyterms);
            queryParams.Add($"keyterms_prompt={Uri.EscapeDataString(serialized)}");
        }

        return string.Join("&", queryParams);
    }

    /// <summary>
    /// Drops blank terms, trims the rest, drops terms over 50 characters, removes case-insensitive
    /// duplicates keeping the first, and keeps at most 100. For example, [" Foo ", "foo", ""]
    /// becomes ["Foo"]. Null or empty input gives an empty array.
    /// </summary>
    private static IReadOnlyList<string> SanitizeTerms(string[]? terms)
    {
        if (terms is null || terms.Length == 0)
        {
            return Array.Empty<string>();
        }

        return terms
            .Where(t => !string.IsNullOrWhiteSpace(t))
            .Select(t => t.Trim())
            .Where(t => t.Length <= 50)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(100)
            .ToArray();
    }
}
