/*
 * Takes a free-text song query and returns raw lyrics with a title and artist, or null when
 * nothing is found. FetchAsync tries the Genius search API first and scrapes the page of its top
 * hit. If that yields nothing, it runs a Google search limited to genius.com and scrapes the first
 * Genius lyrics URL found in the result HTML. Both paths share ScrapeGeniusPageAsync, and each
 * strategy logs its own exceptions and turns them into null, so a failure simply moves on to the
 * next step. The constructor gives the injected HttpClient a browser User-Agent and a 10-second
 * timeout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AngleSharp;
using AngleSharp.Dom;
using Microsoft.Extensions.Logging;
using TelriRix.Application.DTOs;
using TelriRix.Application.Interfaces;

namespace TelriRix.Infrastructure.Services;

/// <summary>
/// Fetches song lyrics via Genius API search or Google web search fallback,
/// returning raw lyrics with section headers for further parsing.
/// </summary>
public partial class LyricsFetchService : ILyricsFetchService
{
    /// <summary>
    /// Every request in this class goes through this client, so the header and timeout set in the
    /// constructor apply to all of them.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly ILogger<LyricsFetchService> _logger;

    public LyricsFetchService(HttpClient httpClient, ILogger<LyricsFetchService> logger)
    {
        _httpClient = httpClient;
        _logger = logger;

        // The header is added only when absent, so a User-Agent the caller already configured is
        // kept rather than joined by a second value.
        if (!_httpClient.DefaultRequestHeaders.Contains("User-Agent"))
        {
            _httpClient.DefaultRequestHeaders.Add("User-Agent",
                "Mozilla/5.0 (Macintosh; Intel Mac OS X 10_15_7) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/131.0.0.0 Safari/537.36");
        }
        // HttpClient throws if Timeout is changed after it has sent its first request, so the
        // instance passed in must not have been used yet.
        _httpClient.Timeout = TimeSpan.FromSeconds(10);
    }

    public async Task<RawLyricsDto?> FetchAsync(string query, CancellationToken ct = default)
    {
        // Null, empty or whitespace queries return null without any network call.
        if (string.IsNullOrWhiteSpace(query))
            return null;

        // Only the trimmed length is logged here and in each strategy, never the query text
        // itself.
        var queryLength = query.Trim().Length;
        _logger.LogInformation("[LyricsFetch] Starting lyrics fetch. QueryLength={QueryLength}", queryLength);

        // Strategy 1: Genius API search (fast, structured)
        _logger.LogInformation("[LyricsFetch] Strategy 1: Trying Genius API search...");
        // Google is reached only when this returns null, whether from an HTTP error, zero hits, an
        // empty scrape or a caught exception.
        var result = await TryGeniusAsync(query, ct);
        if (result != null)
        {
            _logger.LogInformation("[LyricsFetch] ✓ Found lyrics via Genius — Title: {Title}, Artist: {Artist}, Length: {Len} chars",
                result.Title, result.Artist, result.RawLyrics.Length);
            return result;
        }
        _logger.LogInformation("[LyricsFetch] ✗ Genius API returned no results");

        // Strategy 2: Google web search → extract Genius URL
        _logger.LogInformation("[LyricsFetch] Strategy 2: Trying Google→Genius fallback...");
        result = await TryGoogleGeniusAsync(query, ct);
        if (result != null)
        {
            _logger.LogInformation("[LyricsFetch] ✓ Found lyrics via Google→Genius — Title: {Title}, Length: {Len} chars",
                result.Title, result.RawLyrics.Length);
            return result;
        }
        _logger.LogInformation("[LyricsFetch] ✗ Google→Genius returned no results");

        _logger.LogWarning("[LyricsFetch] All strategies exhausted, no lyrics found. QueryLength={QueryLength}", queryLength);
        return null;
    }

    private async Task<RawLyricsDto?> TryGeniusAsync(string query, CancellationToken ct)
    {
        try
        {
            var searchUrl = $"https://genius.com/api/search/song?q={Uri.EscapeDataString(query)}&per_page=5";
            _logger.LogInformation("[LyricsFetch] Genius API request prepared. QueryLength={QueryLength}", query.Trim().Length);

            using var request = new HttpRequestMessage(HttpMethod.Get, searchUrl);
            request.Headers.Add("Accept", "application/json");

            using var response = await _httpClient.SendAsync(request, ct);
            _logger.LogInformation("[LyricsFetch] Genius API response: {StatusCode}", response.StatusCode);

            if (!response.IsSuccessStatusCode)
                return null;

            var content = await response.Content.ReadAsStringAsync(ct);
            // The JsonDocument is disposed because it holds pooled buffers.
            using var doc = JsonDocument.Parse(content);

            // This expects response.sections[0].hits; a missing property or an empty sections
            // array throws, and the catch below turns that into null.
            var hits = doc.RootElement
                .GetProperty("response")
                .GetProperty("sections")[0]
                .GetProperty("hits");

            _logger.LogInformation("[LyricsFetch] Genius returned {Count} hits", hits.GetArrayLength());

            if (hits.GetArrayLength() == 0)
                return null;

            // Only the top hit is used, even though up to five are requested.
            var firstResult = hits[0].GetProperty("result");
            // A null title becomes an empty string, while a null artist name stays null in the
            // result.
            var title = firstResult.GetProperty("title").GetString() ?? "";
            var artist = firstResult.GetProperty("primary_artist").GetProperty("name").GetString();
            var url = firstResult.GetProperty("url").GetString();

            _logger.LogInformation("[LyricsFetch] Top hit: \"{Title}\" by {Artist} → {Url}", title, artist, url);

            if (string.IsNullOrEmpty(url))
                return null;

            _logger.LogInformation("[LyricsFetch] Scraping Genius page...");
            // The search response holds only metadata, so the lyrics text has to come from the
            // song page's HTML.
            var rawLyrics = await ScrapeGeniusPageAsync(url, ct);

            if (string.IsNullOrWhiteSpace(rawLyrics))
            {
                _logger.LogWarning("[LyricsFetch] Genius page scrape returned empty lyrics");
                return null;
            }

            _logger.LogInformation("[LyricsFetch] Scraped {Len} chars of lyrics from Genius page", rawLyrics.Length);
            return new RawLyricsDto { Title = title, Artist = artist, RawLyrics = rawLyrics };
        }
        catch (Exception ex)
        {
            // HTTP errors, JSON shape errors, timeouts and cancellation all end here as null,
            // which sends FetchAsync on to the Google step.
            _logger.LogWarning(ex, "[LyricsFetch] Genius search failed. QueryLength={QueryLength}", query.Trim().Length);
            return null;
        }
    }

    private async Task<string?> ScrapeGeniusPageAsync(string url, CancellationToken ct)
    {
        try
        {
            // GetAsync sends only the client's default headers, unlike the search requests, which
            // add an Accept header.
            using var response = await _httpClient.GetAsync(url, ct);
            _logger.LogInformation("[LyricsFetch] Page fetch {Url}: {StatusCode}", url, response.StatusCode);

            if (!response.IsSuccessStatusCode)
                return null;

            var html = await response.Content.ReadAsStringAsync(ct);
            _logger.LogInformation("[LyricsFetch] Page HTML length: {Len} chars", html.Length);

            var config = AngleSharp.Configuration.Default;
            using var context = BrowsingContext.New(config);
            // AngleSharp parses the already downloaded HTML string in memory.
            using var doc = await context.OpenAsync(req => req.Content(html), ct);

            // A single song's lyrics can be split across several marked containers, and all of
            // them are collected in document order.
            var containers = doc.QuerySelectorAll("[data-lyrics-container='true']");
            _logger.LogInformation("[LyricsFetch] Found {Count} lyrics containers on page", containers.Length);

            if (containers.Length == 0)
                return null;

            var sb = new System.Collections.Generic.List<string>();
            foreach (var container in containers)
            {
                // TextContent drops elements, so each br is first swapped for a newline text node;
                // otherwise the lines of a block would run together.
                foreach (var br in container.QuerySelectorAll("br"))
                    br.Replace(doc.CreateTextNode("\n"));

                var text = container.TextContent.Trim();
                if (!string.IsNullOrEmpty(text))
                    sb.Add(text);
            }

            // Blocks are separated by a blank line; for example, containers holding "A\nB" and "C"
            // give "A\nB\n\nC".
            var combined = string.Join("\n\n", sb).Trim();
            // An all-whitespace result becomes null so that both callers' IsNullOrWhiteSpace
            // checks treat it as no lyrics.
            return string.IsNullOrWhiteSpace(combined) ? null : combined;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[LyricsFetch] Failed to scrape Genius page: {Url}", url);
            return null;
        }
    }

    private async Task<RawLyricsDto?> TryGoogleGeniusAsync(string query, CancellationToken ct)
    {
        try
        {
            // The query is limited to the site and padded with "lyrics", then escaped as one
            // parameter; "amazing grace" becomes "site:genius.com amazing grace lyrics".
            var searchQuery = $"site:genius.com {query} lyrics";
            var googleUrl = $"https://www.google.com/search?q={Uri.EscapeDataString(searchQuery)}";
            _logger.LogInformation("[LyricsFetch] Google search prepared. QueryLength={QueryLength}", query.Trim().Length);

            using var request = new HttpRequestMessage(HttpMethod.Get, googleUrl);
            request.Headers.Add("Accept", "text/html");

            using var response = await _httpClient.SendAsync(request, ct);
            _logger.LogInformation("[LyricsFetch] Google response: {StatusCode}", response.StatusCode);

            if (!response.IsSuccessStatusCode)
                return null;

            var content = await response.Content.ReadAsStringAsync(ct);

            // The first regex match anywhere in the raw result HTML is taken, with no need to
            // parse the page.
            var geniusMatch = GeniusUrlPattern().Match(content);
            if (!geniusMatch.Success)
            {
                _logger.LogInformation("[LyricsFetch] No Genius URL found in Google results");
                return null;
            }

            // HTML entities in the matched text are decoded before it is used as a URL.
            var geniusUrl = System.Net.WebUtility.HtmlDecode(geniusMatch.Value);
            _logger.LogInformation("[LyricsFetch] Extracted Genius URL from Google: {Url}", geniusUrl);

            if (!geniusUrl.Contains("-lyrics", StringComparison.OrdinalIgnoreCase))
                return null;

            var rawLyrics = await ScrapeGeniusPageAsync(geniusUrl, ct);
            if (string.IsNullOrWhiteSpace(rawLyrics))
                return null;

            // This path has no structured metadata, so the title comes from the URL slug and the
            // artist is null.
            var (title, artist) = ParseGeniusUrl(geniusUrl);

            return new RawLyricsDto { Title = title, Artist = artist, RawLyrics = rawLyrics };
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[LyricsFetch] Google→Genius fallback failed. QueryLength={QueryLength}", query.Trim().Length);
            return null;
        }
    }

    private static (string title, string? artist) ParseGeniusUrl(string url)
    {
        var uri = new Uri(url);
        var parts = uri.AbsolutePath.TrimStart('/').Replace("-lyrics", "", StringComparison.OrdinalIgnoreCase).Split('-');
        return (string.Join(" ", parts), null);
    }

    /// <summary>
    /// The match is case-insensitive and covers only an https genius.com path made of letters,
    /// digits and hyphens that ends in "-lyrics"; any query string or further path segment is left
    /// out.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"https://genius\.com/[A-Za-z0-9\-]+-lyrics", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
    private static partial System.Text.RegularExpressions.Regex GeniusUrlPattern();
}
