/*
 * Fetches Bible versions for the configured language from the API.Bible HTTP endpoint, filters and
 * de-duplicates them, and caches the resulting list in memory. GetAvailableEnglishVersionsAsync
 * returns the cached list when one exists; otherwise it builds the URL through GetApiBaseUrl,
 * sends the request with the key header and reads the JSON "data" array. A non-success status or
 * an exception other than caller cancellation caches whatever was gathered for two minutes, while
 * a completed fetch, or a call made with no API key, caches for ten minutes. The allowlist set
 * built in the constructor is read-only and shared by every call.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TelriRix.Application.Configuration;
using TelriRix.Application.DTOs;
using TelriRix.Application.Interfaces;

namespace TelriRix.Infrastructure.Services;

public class ApiBibleCatalogService : IBibleCatalogService
{
    /// <summary>
    /// Every cache write uses this one key, so a short-lived failure entry and a ten-minute success
    /// entry replace each other.
    /// </summary>
    private const string CacheKey = "api-bible-catalog-en-v3";

    private readonly HttpClient _httpClient;
    private readonly ApiBibleOptions _apiOptions;
    private readonly IMemoryCache _cache;
    private readonly ILogger<ApiBibleCatalogService> _logger;
    private readonly HashSet<string> _allowedAbbreviations;

    public ApiBibleCatalogService(
        HttpClient httpClient,
        IOptions<ApiBibleOptions> apiOptions,
        IMemoryCache cache,
        ILogger<ApiBibleCatalogService> logger)
    {
        _httpClient = httpClient;
        _apiOptions = apiOptions.Value;
        _cache = cache;
        _logger = logger;
        // A null option yields an empty set, and blank entries are dropped. Matching ignores case,
        // so "kjv" allows "KJV". An empty set means no filtering later.
        _allowedAbbreviations = (_apiOptions.AllowedVersionAbbreviations ?? Array.Empty<string>())
            .Where(a => !string.IsNullOrWhiteSpace(a))
            .Select(a => a.Trim())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    public async Task<IReadOnlyList<BibleVersionDto>> GetAvailableEnglishVersionsAsync(CancellationToken ct = default)
    {
        // Only a null cached value is rejected, so a cached empty list is returned as is until it
        // expires.
        if (_cache.TryGetValue(CacheKey, out IReadOnlyList<BibleVersionDto>? cached) && cached is not null)
            return cached;

        var versions = new List<BibleVersionDto>();
        var seenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var seenDisplayKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // With no API key no request is sent, and an empty list is cached for ten minutes.
        if (!string.IsNullOrWhiteSpace(_apiOptions.ApiKey))
        {
            try
            {
                _logger.LogDebug("[ApiBibleCatalog] Using api-key length={Length}",
                    _apiOptions.ApiKey.Length);

                var url = $"{GetApiBaseUrl()}/bibles?language={Uri.EscapeDataString(_apiOptions.Language)}&include-full-details=true";
                using var req = new HttpRequestMessage(HttpMethod.Get, url);
                req.Headers.Add("api-key", _apiOptions.ApiKey);
                req.Headers.Accept.ParseAdd("application/json");

                using var res = await _httpClient.SendAsync(req, ct);
                if (res.IsSuccessStatusCode)
                {
                    var json = await res.Content.ReadAsStringAsync(ct);
                    using var doc = JsonDocument.Parse(json);
                    if (doc.RootElement.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var item in data.EnumerateArray())
                        {
                            var id = item.TryGetProperty("id", out var idEl) ? idEl.GetString() : null;
                            var name = item.TryGetProperty("name", out var nameEl) ? nameEl.GetString() : null;
                            var abbreviation = item.TryGetProperty("abbreviation", out var abbreviationEl) ? abbreviationEl.GetString() : null;
                            // A missing language object or name falls back to "English". A JSON
                            // null name gives null here, which the later "?? English" replaces.
                            var language = item.TryGetProperty("language", out var langEl)
                                && langEl.TryGetProperty("name", out var langName)
                                    ? langName.GetString()
                                    : "English";

                            if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(abbreviation))
                                continue;

                            // Use abbreviation allowlist when configured; otherwise return API-discovered versions.
                            var allowlistEnabled = _allowedAbbreviations.Count > 0;
                            var isAllowed = !allowlistEnabled || _allowedAbbreviations.Contains(abbreviation);
                            if (!isAllowed)
                                continue;

                            // The id is recorded before the display-key check, so an item dropped
                            // as a display duplicate still claims its id.
                            if (!seenIds.Add(id))
                                continue;

                            // Catches different ids that look identical to users. For example, two
                            // items with abbreviation " KJV", name "King James" and the same
                            // language keep only the first in API order.
                            var displayKey = $"{abbreviation.Trim()}|{name.Trim()}|{(language ?? "English").Trim()}";
                            if (!seenDisplayKeys.Add(displayKey))
                                continue;

                            versions.Add(new BibleVersionDto
                            {
                                Id = id,
                                Name = name,
                                Abbreviation = abbreviation,
                                Language = language ?? "English",
                                License = item.TryGetProperty("type", out var licEl) ? licEl.GetString() : null,
                                IsLocal = false
                            });
                        }
                    }
                }
                else
                {
                    // The body is read only so its length can be logged.
                    var body = await res.Content.ReadAsStringAsync(ct);
                    _logger.LogDebug("[ApiBibleCatalog] Failed to load versions status={Status} body_length={BodyLength}",
                        (int)res.StatusCode,
                        body.Length);
                    var fallback = versions
                        .OrderByDescending(v => v.IsLocal)
                        .ThenBy(v => v.Name)
                        .ToList();
                    // The two-minute lifetime lets the next call retry soon after a failed
                    // response.
                    _cache.Set(CacheKey, fallback, TimeSpan.FromMinutes(2));
                    return fallback;
                }
            }
            catch (Exception ex) when (!(ex is OperationCanceledException && ct.IsCancellationRequested))
            {
                // The filter lets cancellation by the caller's token propagate, while other
                // errors, including timeouts, end here. Items parsed before the failure are cached
                // and returned unsorted.
                _logger.LogDebug(ex, "[ApiBibleCatalog] Exception loading API.Bible versions");
                _cache.Set(CacheKey, versions, TimeSpan.FromMinutes(2));
                return versions;
            }
        }

        // IsLocal is always false for API items, so the order comes from Name alone.
        var result = versions
            .OrderByDescending(v => v.IsLocal)
            .ThenBy(v => v.Name)
            .ToList();
        _cache.Set(CacheKey, result, TimeSpan.FromMinutes(10));
        return result;
    }

    private string GetApiBaseUrl()
    {
        // For example, "base/v1/" trims to "base/v1" and is kept, while "base" becomes "base/v1".
        var baseUrl = _apiOptions.BaseUrl.TrimEnd('/');
        return baseUrl.EndsWith("/v1", StringComparison.OrdinalIgnoreCase)
            ? baseUrl
            : $"{baseUrl}/v1";
    }
}
