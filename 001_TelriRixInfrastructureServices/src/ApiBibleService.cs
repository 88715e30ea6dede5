/*
 * Reads verse text from the API.Bible REST service and returns it as BibleVerse values for a local
 * book id, chapter and verse or verse range. Each public call first checks for an API key, then
 * maps the local book id to the version's API book id through a per-version book map that is
 * loaded under a lock. It then parses the whole chapter into verse or verse-range passages, cached
 * per version, book and chapter, and answers from those. Only when a chapter yields no passages
 * does it fetch single verses, whose results live in a passage cache with a 30-minute lifetime and
 * a 1000-entry cap, evicted in queue order.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TelriRix.Application.Configuration;
using TelriRix.Domain.Entities;

namespace TelriRix.Infrastructure.Services;

/// <summary>
/// Every cache is instance state, so what is cached is shared by all callers of one instance and
/// lost with it.
/// </summary>
public class ApiBibleService
{
    private readonly HttpClient _httpClient;
    private readonly ApiBibleOptions _options;
    private readonly ILogger<ApiBibleService> _logger;
    /// <summary>
    /// Serializes every book-map load across all versions; the plain dictionary below is only read
    /// and written while this lock is held.
    /// </summary>
    private readonly SemaphoreSlim _bookMapLock = new(1, 1);
    /// <summary>
    /// Per-version map from upper-case local book id to API book id, keyed case-insensitively; once
    /// a version's map is stored, this instance never reloads it.
    /// </summary>
    private readonly Dictionary<string, IReadOnlyDictionary<string, string>> _bookMapByVersion = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Verse ranges per "version:apiBookId:chapter", used only to find a range's first verse after
    /// a single-verse 404; failed loads are stored as empty lists, and this class gives the cache
    /// no expiry or size limit.
    /// </summary>
    private readonly ConcurrentDictionary<string, IReadOnlyList<VerseRange>> _chapterVerseRangeCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Parsed chapter passages per "version:apiBookId:chapter"; like the range cache, it keeps the
    /// empty results of failed requests and has no expiry or size limit here.
    /// </summary>
    private readonly ConcurrentDictionary<string, IReadOnlyList<ChapterPassage>> _chapterPassageCache = new(StringComparer.OrdinalIgnoreCase);
    private static readonly TimeSpan PassageCacheTtl = TimeSpan.FromMinutes(30);
    private const int PassageCacheLimit = 1000;
    /// <summary>
    /// Single passages keyed by version, API book, chapter and anchor verse; entries older than
    /// PassageCacheTtl count as missing, and the count is trimmed toward PassageCacheLimit.
    /// </summary>
    private readonly ConcurrentDictionary<string, CachedPassage> _passageCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keys in the order they entered the passage cache, read from the front for size eviction and
    /// for expiry sweeps.
    /// </summary>
    private readonly ConcurrentQueue<string> _passageCacheOrder = new();

    public ApiBibleService(HttpClient httpClient, IOptions<ApiBibleOptions> options, ILogger<ApiBibleService> logger)
    {
        _httpClient = httpClient;
        // The options value is read once here, so the key and base URL stay fixed for this
        // instance's lifetime.
        _options = options.Value;
        _logger = logger;
    }

    public async Task<BibleVerse?> GetVerseAsync(
        string versionId,
        string bookId,
        int chapter,
        int verse,
        CancellationToken ct = default)
    {
        // Throws before any request is sent when no API key is set.
        EnsureConfigured();
        var apiBookId = await ResolveApiBookIdAsync(versionId, bookId, ct);
        var passages = await GetChapterPassagesAsync(versionId, bookId, apiBookId, chapter, ct);
        // An empty list means the chapter request failed or nothing in it parsed; because that
        // empty list is cached, later calls for the same chapter skip the request.
        if (passages.Count > 0)
        {
            // A passage can span several verses, so the match is by containment; FirstOrDefault
            // returns the default struct when no passage contains the verse, which the next check
            // detects.
            var anchoredPassage = passages.FirstOrDefault(p => p.Contains(verse));
            if (anchoredPassage != default)
            {
                // The passage is cached under its first verse, so a request for verse 5 inside
                // passage 4-5 stores a key ending in ":4".
                CachePassage(versionId, apiBookId, chapter, anchoredPassage.AnchorVerse, anchoredPassage.Reference, anchoredPassage.Text);
                // The result carries the requested verse number even when its text and reference
                // cover a wider range.
                return CreateBibleVerse(bookId, chapter, verse, new CachedPassage(anchoredPassage.Reference, anchoredPassage.Text, DateTime.UtcNow));
            }
        }
        // The requested verse is both the logical verse and the one fetched; fallback is allowed
        // on this first attempt only.
        return await GetVerseInternalAsync(versionId, bookId, apiBookId, chapter, verse, verse, allowFallback: true, ct: ct);
    }

    private async Task<BibleVerse?> GetVerseInternalAsync(
        string versionId,
        string bookId,
        string apiBookId,
        int chapter,
        int logicalVerse,
        int fetchVerse,
        bool allowFallback,
        CancellationToken ct)
    {
        // Keyed by the verse actually fetched, which after a retry is the range's first verse
        // rather than the requested one.
        var cacheKey = GetPassageCacheKey(versionId, apiBookId, chapter, fetchVerse);
        if (TryGetCachedPassage(cacheKey, out var cached))
        {
            _logger.LogInformation("[ApiBible] Cache hit {CacheKey}", cacheKey);
            return CreateBibleVerse(bookId, chapter, logicalVerse, cached);
        }

        _logger.LogInformation("[ApiBible] Cache miss {CacheKey}, fetching", cacheKey);
        // For example, API book "GEN", chapter 1 and verse 4 give the verse id "GEN.1.4".
        var verseId = $"{apiBookId}.{chapter}.{fetchVerse}";
        var url = $"{GetApiBaseUrl()}/bibles/{versionId}/verses/{verseId}?content-type=text&include-verse-numbers=false&include-notes=false&include-titles=false";
        using var request = BuildRequest(url);
        using var response = await _httpClient.SendAsync(request, ct);
        // A 404 returns null rather than throwing, since the verse may exist in this version only
        // as part of a combined range.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            var notFoundDetail = await response.Content.ReadAsStringAsync(ct);
            _logger.LogDebug(
                "[ApiBible] Verse not found status=404 version={Version} verseId={VerseId} body_length={BodyLength}",
                versionId,
                verseId,
                notFoundDetail.Length);
            if (allowFallback)
            {
                // Finds the chapter range that contains the requested verse; for a range 4-5,
                // asking for verse 5 yields anchor 4.
                var anchorVerse = await TryResolveVerseRangeStartAsync(versionId, apiBookId, chapter, logicalVerse, ct);
                // Retrying only when the anchor differs avoids repeating the same failed request,
                // and passing allowFallback false limits the chain to one retry.
                if (anchorVerse.HasValue && anchorVerse.Value != fetchVerse)
                {
                    _logger.LogDebug(
                        "[ApiBible] Retrying verse {VerseId} using anchor {AnchorVerse}",
                        verseId,
                        anchorVerse.Value);
                    return await GetVerseInternalAsync(versionId, bookId, apiBookId, chapter, logicalVerse, anchorVerse.Value, allowFallback: false, ct);
                }
            }
            return null;
        }
        // Any other failure status throws, with the status code and the response body in the
        // message.
        if (!response.IsSuccessStatusCode)
        {
            var errorDetail = await response.Content.ReadAsStringAsync(ct);
            _logger.LogDebug(
                "[ApiBible] Verse request failed status={Status} version={Version} verseId={VerseId} body_length={BodyLength}",
                (int)response.StatusCode,
                versionId,
                verseId,
                errorDetail.Length);
            throw new InvalidOperationException(
                $"Bible version '{versionId}' unavailable ({(int)response.StatusCode}). {errorDetail}");
        }

        var content = await response.Content.ReadAsStringAsync(ct);
        using var doc = JsonDocument.Parse(content);
        // A missing "data" property leaves a default element whose kind is Undefined, so the
        // object check below covers that case too.
        var data = doc.RootElement.TryGetProperty("data", out var dataElement) ? dataElement : default;
        if (data.ValueKind != JsonValueKind.Object)
            return null;

        var reference = data.TryGetProperty("reference", out var refElement)
            ? refElement.GetString() ?? $"{bookId} {chapter}:{logicalVerse}"
            : $"{bookId} {chapter}:{logicalVerse}";

        var text = data.TryGetProperty("content", out var contentElement)
            ? ScriptureTextSanitizer.CleanVerseText(contentElement.GetString() ?? "")
            : "";

        // Blank text after cleaning is treated as not found, and nothing is cached.
        if (string.IsNullOrWhiteSpace(text))
            return null;

        // With a one-verse range the normalized reference is the display name, chapter and logical
        // verse, such as "<name> 1:4"; the source reference is consulted only for multi-verse
        // ranges.
        var normalizedReference = NormalizePassageReference(
            bookId,
            chapter,
            new VerseRange(logicalVerse, logicalVerse),
            reference);

        var resolvedPassage = new CachedPassage(normalizedReference, text, DateTime.UtcNow);
        // The indexer overwrites any existing entry and the key is enqueued every time, unlike
        // CachePassage, which enqueues only new keys.
        _passageCache[cacheKey] = resolvedPassage;
        _passageCacheOrder.Enqueue(cacheKey);
        // Size and expiry trimming runs after each insert.
        TrimPassageCacheIfNeeded();

        return CreateBibleVerse(bookId, chapter, logicalVerse, resolvedPassage);
    }

    public async Task<IReadOnlyList<BibleVerse>> GetVersesAsync(
        string versionId,
        string bookId,
        int chapter,
        int startVerse,
        int endVerse,
        CancellationToken ct = default)
    {
        EnsureConfigured();
        var apiBookId = await ResolveApiBookIdAsync(versionId, bookId, ct);
        var passages = await GetChapterPassagesAsync(versionId, bookId, apiBookId, chapter, ct);
        if (passages.Count > 0)
        {
            // Sorting by first verse makes the earliest-starting passage win when passages
            // overlap.
            var orderedPassages = passages.OrderBy(p => p.StartVerse).ToList();
            var orderedResults = new List<BibleVerse>();
            // The walk is inclusive at both ends and runs backwards when startVerse is greater
            // than endVerse; for 5 to 3 it visits 5, 4 and 3.
            var step = startVerse <= endVerse ? 1 : -1;
            for (var current = startVerse; ; current += step)
            {
                // Each verse number is looked up on its own, so passage 4-5 requested for verses 3
                // to 6 gives separate results for 4 and 5 with the same text, and skips 3 and 6 if
                // no passage contains them.
                var passage = orderedPassages.FirstOrDefault(p => p.Contains(current));
                if (passage != default)
                {
                    CachePassage(versionId, apiBookId, chapter, passage.AnchorVerse, passage.Reference, passage.Text);
                    orderedResults.Add(CreateBibleVerse(bookId, chapter, current, new CachedPassage(passage.Reference, passage.Text, DateTime.UtcNow)));
                }

                // The exit test comes at the end of the body, so the end verse is processed before
                // stopping, including when start equals end.
                if (current == endVerse)
                    break;
            }

            return orderedResults;
        }

        // Reaching here means the chapter gave no passages; that empty result stays cached, so
        // each GetVerseAsync call below goes straight to the single-verse fetch.
        _logger.LogWarning(
            "[ApiBible] Chapter payload yielded no structured passages, falling back to per-verse fetch. version={Version} book={Book} chapter={Chapter}",
            versionId,
            bookId,
            chapter);

        var fallbackResults = new List<BibleVerse>();
        var fallbackStep = startVerse <= endVerse ? 1 : -1;
        for (var current = startVerse; ; current += fallbackStep)
        {
            // Each call repeats the key check and the book-map lookup, and a verse that is not
            // found is left out of the list.
            var verse = await GetVerseAsync(versionId, bookId, chapter, current, ct);
            if (verse != null)
                fallbackResults.Add(verse);

            if (current == endVerse)
                break;
        }

        return fallbackResults;
    }

    /// <summary>
    /// A new message is built for every request because an HttpRequestMessage cannot be sent twice;
    /// the key travels in the "api-key" header.
    /// </summary>
    private HttpRequestMessage BuildRequest(string url)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, url)
        {
            Headers = { { "api-key", _options.ApiKey } }
        };
        request.Headers.Accept.ParseAdd("application/json");
        return request;
    }

    private void EnsureConfigured()
    {
        if (string.IsNullOrWhiteSpace(_options.ApiKey))
        {
            _logger.LogWarning("[ApiBible] API key is missing");
            throw new InvalidOperationException("API.Bible is not configured. Missing API key.");
        }
    }

    private string GetApiBaseUrl()
    {
        // Trailing slashes are removed before the check, so "base/" becomes "base/v1" and
        // "base/v1/" stays "base/v1".
        var trimmed = _options.BaseUrl.TrimEnd('/');
        return trimmed.EndsWith("/v1", StringComparison.OrdinalIgnoreCase)
            ? trimmed
            : $"{trimmed}/v1";
    }

    private async Task<string> ResolveApiBookIdAsync(string versionId, string localBookId, CancellationToken ct)
    {
        // Blank ids are returned unchanged, without loading the book map.
        if (string.IsNullOrWhiteSpace(localBookId))
            return localBookId;

        var map = await GetBookMapAsync(versionId, ct);
        // Map keys are upper-case local ids, and the lookup is also case-insensitive.
        if (map.TryGetValue(localBookId.ToUpperInvariant(), out var apiBookId) && !string.IsNullOrWhiteSpace(apiBookId))
            return apiBookId;

        // Books missing from the map, or mapped to a blank id, are sent to the API as the
        // upper-cased local id.
        return localBookId.ToUpperInvariant();
    }

    private async Task<int?> TryResolveVerseRangeStartAsync(
        string versionId,
        string apiBookId,
        int chapter,
        int verse,
        CancellationToken ct)
    {
        var ranges = await GetChapterVerseRangesAsync(versionId, apiBookId, chapter, ct);
        // The first range in response order that contains the verse wins; null means no range
        // covers it.
        foreach (var range in ranges)
        {
            if (range.Contains(verse))
                return range.Anchor;
        }

        return null;
    }

    private async Task<IReadOnlyList<VerseRange>> GetChapterVerseRangesAsync(
        string versionId,
        string apiBookId,
        int chapter,
        CancellationToken ct)
    {
        // Same key shape as the chapter passage cache, but the two caches are filled by separate
        // requests.
        var cacheKey = $"{versionId}:{apiBookId}:{chapter}";
        if (_chapterVerseRangeCache.TryGetValue(cacheKey, out var cached))
            return cached;

        var chapterId = $"{apiBookId}.{chapter}";
        var url = $"{GetApiBaseUrl()}/bibles/{versionId}/chapters/{chapterId}?content-type=text&include-verse-numbers=true&include-chapter-numbers=false&include-notes=false&include-titles=false";
        using var request = BuildRequest(url);
        using var response = await _httpClient.SendAsync(request, ct);
        if (!response.IsSuccessStatusCode)
        {
            var errorDetail = await response.Content.ReadAsStringAsync(ct);
            _logger.LogDebug(
                "[ApiBible] Chapter verse map failed status={Status} version={Version} chapterId={ChapterId} body_length={BodyLength}",
                (int)response.StatusCode,
                versionId,
                chapterId,
                errorDetail.Length);
            // A failure is cached as an empty list, so this instance does not request that
            // chapter's ranges again, and later lookups return no anchor.
            _chapterVerseRangeCache[cacheKey] = Array.Empty<VerseRange>();
            return Array.Empty<VerseRange>();
        }

        var content = await response.Content.ReadAsStringAsync(ct);
        using var doc = JsonDocument.Parse(content);
        var results = new List<VerseRange>();
        if (doc.RootElement.TryGetProperty("data", out var dataElement) &&
            dataElement.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in dataElement.EnumerateArray())
            {
                // "orgId" is preferred over "id" when both are present; items with neither are
                // skipped.
                var compoundId = item.TryGetProperty("orgId", out var orgIdElement)
                    ? orgIdElement.GetString()
                    : item.TryGetProperty("id", out var idElement)
                        ? idElement.GetString()
                        : null;
                if (string.IsNullOrWhiteSpace(compoundId))
                    continue;

                var range = ParseVerseRange(compoundId);
                if (range.HasValue)
                    results.Add(range.Value);
            }
        }

        // An empty result is stored too, so a chapter that parsed to nothing is not requested
        // again.
        IReadOnlyList<VerseRange> resolvedRanges = results.Count > 0 ? results : Array.Empty<VerseRange>();
        _chapterVerseRangeCache[cacheKey] = resolvedRanges;
        return resolvedRanges;
    }

    private static VerseRange? ParseVerseRange(string? compoundId)
    {
        if (string.IsNullOrWhiteSpace(compoundId))
            return null;

        // Splits at the first hyphen only; "GEN.1.4-GEN.1.5" gives the parts "GEN.1.4" and
        // "GEN.1.5", parsed as verses 4 and 5.
        var parts = compoundId.Split('-', 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var start = ExtractVerseNumber(parts[0]);
        if (start == null)
            return null;

        // A single id such as "GEN.1.4" gives the range 4-4, and an end that does not parse also
        // collapses the range to its start.
        var end = parts.Length > 1 ? ExtractVerseNumber(parts[1]) : start;
        if (end == null)
            end = start;

        return new VerseRange(start.Value, end.Value);
    }

    private static int? ExtractVerseNumber(string token)
    {
        if (string.IsNullOrWhiteSpace(token))
            return null;

        var trimmed = token.Trim();
        // Only the text after the last dot is parsed, so "GEN.1.4" yields 4; a token ending in a
        // dot or without a dot is parsed whole, so "GEN.1." yields null.
        var lastDot = trimmed.LastIndexOf('.');
        if (lastDot >= 0 && lastDot < trimmed.Length - 1)
            trimmed = trimmed[(lastDot + 1)..];

        return int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out var verse) ? verse : null;
    }

    /// <summary>
    /// Inclusive verse range; Anchor is its first verse, the number the API is asked for when a
    /// later verse of the range is not found on its own.
    /// </summary>
    private readonly record struct VerseRange(int Start, int End)
    {
        public bool Contains(int verse) => verse >= Start && verse <= End;
        public int Anchor => Start;
    }

    private async Task<IReadOnlyDictionary<string, string>> GetBookMapAsync(string versionId, CancellationToken ct)
    {
        // Waiting honours the token, and because the wait sits outside the try block, the lock is
        // released only after it was acquired.
        await _bookMapLock.WaitAsync(ct);
        try
        {
            // Checked under the lock, so concurrent first calls for a version load the book list
            // once.
            if (_bookMapByVersion.TryGetValue(versionId, out var cached))
                return cached;

            var url = GetApiBaseUrl() + "/bibles/" + versionId + "/books";
            using var request = BuildRequest(url);
            using var response = await _httpClient.SendAsync(request, ct);
            if (!response.IsSuccessStatusCode)
            {
                var errorDetail = await response.Content.ReadAsStringAsync(ct);
                _logger.LogDebug(
                    "[ApiBible] Book map load failed status={Status} version={Version} body_length={BodyLength}",
                    (int)response.StatusCode,
                    versionId,
                    errorDetail.Length);
                // When the book list fails, each local book maps to its own upper-case id, and
                // this fallback map is cached like a loaded one.
                var defaultMap = TelriRix.Application.Scripture.BibleBookIndex.AllBooks
                    .ToDictionary(
                        b => b.Id.ToUpperInvariant(),
                        b => b.Id.ToUpperInvariant(),
                        StringComparer.OrdinalIgnoreCase);
                _bookMapByVersion[versionId] = defaultMap;
                return defaultMap;
            }

            var content = await response.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(content);
            var rows = new List<(string ApiId, string Name, string Abbreviation)>();
            if (doc.RootElement.TryGetProperty("data", out var dataElement) && dataElement.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in dataElement.EnumerateArray())
                {
                    var id = item.TryGetProperty("id", out var idElement) ? idElement.GetString() ?? "" : "";
                    var name = item.TryGetProperty("name", out var nameElement) ? nameElement.GetString() ?? "" : "";
                    var abbreviation = item.TryGetProperty("abbreviation", out var abbreviationElement) ? abbreviationElement.GetString() ?? "" : "";
                    // Rows without an id are dropped; ids are upper-cased so they match local ids.
                    if (!string.IsNullOrWhiteSpace(id))
                        rows.Add((id.ToUpperInvariant(), name, abbreviation));
                }
            }

            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Holds the API ids for exact-id matches; ToDictionary throws if the response lists
            // the same id twice, and the finally block still releases the lock.
            var apiByOrderedId = rows.ToDictionary(
                row => row.ApiId,
                row => row.ApiId,
                StringComparer.OrdinalIgnoreCase);
            var aliasIndex = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var row in rows)
            {
                // For each row the name is added before the abbreviation, and AddBookToken keeps
                // the first book that claims a token.
                AddBookToken(aliasIndex, row.Name, row.ApiId);
                AddBookToken(aliasIndex, row.Abbreviation, row.ApiId);
            }

            // The map's keys come only from the local book list, whatever the API returns.
            foreach (var ordered in TelriRix.Application.Scripture.BibleBookIndex.AllBooks)
            {
                var orderedId = ordered.Id.ToUpperInvariant();
                // An API id equal to the local id wins before any name matching.
                if (apiByOrderedId.TryGetValue(orderedId, out var matchedApiId))
                {
                    map[orderedId] = matchedApiId;
                    continue;
                }

                // Tries the local name first and then each alias in order, stopping at the first
                // normalized token that some API book name or abbreviation produced.
                var candidates = new List<string> { ordered.Name };
                candidates.AddRange(ordered.Aliases);
                // With no match the local upper-case id is kept, so the API is still asked with
                // that id.
                var resolved = orderedId;
                foreach (var candidate in candidates)
                {
                    var token = NormalizeBookToken(candidate);
                    if (string.IsNullOrWhiteSpace(token))
                        continue;

                    if (aliasIndex.TryGetValue(token, out var aliasApiId))
                    {
                        resolved = aliasApiId;
                        break;
                    }
                }

                map[orderedId] = resolved;
            }

            _bookMapByVersion[versionId] = map;
            return map;
        }
        finally
        {
            _bookMapLock.Release();
        }
    }

    private static string NormalizeBookToken(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return "";
        // Keeps letters and digits only and upper-cases them, so "1 Kings" becomes "1KINGS" and
        // "Song of Songs" becomes "SONGOFSONGS".
        return new string(value.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
    }

    private static void AddBookToken(IDictionary<string, string> index, string? value, string apiBookId)
    {
        var token = NormalizeBookToken(value);
        if (string.IsNullOrWhiteSpace(token))
            return;
        // The first writer wins: a later book whose name normalizes to the same token does not
        // replace it.
        if (!index.ContainsKey(token))
            index[token] = apiBookId;
    }

    private async Task<IReadOnlyList<ChapterPassage>> GetChapterPassagesAsync(
        string versionId,
        string bookId,
        string apiBookId,
        int chapter,
        CancellationToken ct)
    {
        var cacheKey = $"{versionId}:{apiBookId}:{chapter}";
        if (_chapterPassageCache.TryGetValue(cacheKey, out var cached))
            return cached;

        var chapterId = $"{apiBookId}.{chapter}";
        // Asks for plain text with verse numbers and without notes, titles or chapter numbers, so
        // each item can carry its own verse id and text.
        var url = $"{GetApiBaseUrl()}/bibles/{versionId}/chapters/{chapterId}?content-type=text&include-verse-numbers=true&include-verse-spans=false&include-chapter-numbers=false&include-notes=false&include-titles=false";
        using var request = BuildRequest(url);
        using var response = await _httpClient.SendAsync(request, ct);
        if (!response.IsSuccessStatusCode)
        {
            var errorDetail = await response.Content.ReadAsStringAsync(ct);
            _logger.LogDebug(
                "[ApiBible] Chapter verse content failed status={Status} version={Version} chapterId={ChapterId} body_length={BodyLength}",
                (int)response.StatusCode,
                versionId,
                chapterId,
                errorDetail.Length);
            // Failure is cached as an empty list, which callers take as the signal to fall back to
            // single-verse fetches.
            _chapterPassageCache[cacheKey] = Array.Empty<ChapterPassage>();
            return Array.Empty<ChapterPassage>();
        }

        var content = await response.Content.ReadAsStringAsync(ct);
        using var doc = JsonDocument.Parse(content);
        var results = new List<ChapterPassage>();
        // These counters only feed the log entries at the end.
        var totalItems = 0;
        var parsedRanges = 0;
        var parsedNumbers = 0;
        var parsedReferences = 0;
        var skippedMissingRange = 0;
        var skippedEmptyText = 0;
        // Verse number assumed for an item when nothing in it identifies a verse; it moves past
        // the last verse seen after every item.
        var fallbackSequentialVerse = 1;

        foreach (var item in GetChapterVerseItems(doc.RootElement))
        {
            totalItems++;
            // The verse number is taken, in order, from "orgId" or "id", then a "number" field,
            // then the reference text, then the running counter.
            var compoundId = item.TryGetProperty("orgId", out var orgIdElement)
                ? orgIdElement.GetString()
                : item.TryGetProperty("id", out var idElement)
                    ? idElement.GetString()
                    : null;
            var range = ParseVerseRange(compoundId);
            if (range.HasValue)
                parsedRanges++;

            if (!range.HasValue &&
                item.TryGetProperty("number", out var numberElement) &&
                TryParseVerseNumber(numberElement, out var parsedNumber))
            {
                range = new VerseRange(parsedNumber, parsedNumber);
                parsedNumbers++;
            }

            var text = ExtractVerseText(item);
            // The fallback reference uses the range start if one is already known, otherwise the
            // counter value.
            var reference = item.TryGetProperty("reference", out var referenceElement)
                ? referenceElement.GetString() ?? $"{bookId} {chapter}:{(range?.Start ?? fallbackSequentialVerse)}"
                : $"{bookId} {chapter}:{(range?.Start ?? fallbackSequentialVerse)}";

            if (!range.HasValue &&
                TryExtractVerseFromReference(reference, out var parsedReferenceStart))
            {
                range = new VerseRange(parsedReferenceStart, parsedReferenceStart);
                parsedReferences++;
            }

            // Items with no identifiable verse take the counter value, so an unnumbered item after
            // verses 1 and 2-3 becomes verse 4.
            if (!range.HasValue)
                range = new VerseRange(fallbackSequentialVerse, fallbackSequentialVerse);

            // Empty-text items are dropped but still advance the counter, keeping later unnumbered
            // items in step with their position.
            if (string.IsNullOrWhiteSpace(text))
            {
                skippedEmptyText++;
                // Math.Max keeps the counter moving forward even when a parsed range lies behind
                // it; after 2-3 it becomes 4, and after a stray verse 1 at counter 5 it becomes 6.
                fallbackSequentialVerse = Math.Max(fallbackSequentialVerse + 1, range.Value.End + 1);
                continue;
            }

            var normalizedReference = NormalizePassageReference(bookId, chapter, range.Value, reference);
            results.Add(new ChapterPassage(range.Value.Start, range.Value.End, normalizedReference, text));
            fallbackSequentialVerse = Math.Max(fallbackSequentialVerse + 1, range.Value.End + 1);
        }

        // Only when no item produced a passage does the code try the chapter's single content
        // string with bracketed verse markers.
        if (results.Count == 0 &&
            TryGetChapterContentText(doc.RootElement, out var chapterContentText) &&
            TryParseNumberedChapterContent(chapterContentText, bookId, chapter, out var numberedPassages))
        {
            results.AddRange(numberedPassages);
            // The logged item count reflects the bracket-parsed passages when those outnumber the
            // array items.
            totalItems = Math.Max(totalItems, numberedPassages.Count);
        }

        IReadOnlyList<ChapterPassage> resolvedResults = results.Count > 0 ? results : Array.Empty<ChapterPassage>();
        if (results.Count == 0)
        {
            _logger.LogWarning(
                "[ApiBible] Chapter passage parse produced no verses. version={Version} chapterId={ChapterId} totalItems={TotalItems} parsedRange={ParsedRange} parsedNumber={ParsedNumber} parsedReference={ParsedReference} skippedMissingRange={SkippedMissingRange} skippedEmptyText={SkippedEmptyText}",
                versionId,
                chapterId,
                totalItems,
                parsedRanges,
                parsedNumbers,
                parsedReferences,
                skippedMissingRange,
                skippedEmptyText);
        }
        else
        {
            _logger.LogInformation(
                "[ApiBible] Chapter passages parsed. version={Version} chapterId={ChapterId} passages={PassageCount} totalItems={TotalItems}",
                versionId,
                chapterId,
                results.Count,
                totalItems);
        }

        // Cached whether empty or not, so later calls for the same key skip the request.
        _chapterPassageCache[cacheKey] = resolvedResults;
        return resolvedResults;
    }

    /// <summary>
    /// A passage of one verse or an inclusive range; AnchorVerse is its first verse and is the
    /// verse the passage cache key uses.
    /// </summary>
    private readonly record struct ChapterPassage(
        int StartVerse,
        int EndVerse,
        string Reference,
        string Text)
    {
        public int AnchorVerse => StartVerse;
        public bool Contains(int verse) => verse >= StartVerse && verse <= EndVerse;
    }

    private static bool TryParseVerseNumber(JsonElement numberElement, out int value)
    {
        // Accepts a JSON number that fits Int32 or a string holding an integer; anything else sets
        // value to 0 and fails.
        if (numberElement.ValueKind == JsonValueKind.Number && numberElement.TryGetInt32(out value))
            return true;

        if (numberElement.ValueKind == JsonValueKind.String &&
            int.TryParse(numberElement.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
        {
            return true;
        }

        value = 0;
        return false;
    }

    private static bool TryExtractVerseFromReference(string? reference, out int verse)
    {
        verse = 0;
        if (string.IsNullOrWhiteSpace(reference))
            return false;

        // Reads after the last colon, so "Genesis 1:4-5" gives the tail "4-5", whose leading
        // digits yield 4.
        var colonIndex = reference.LastIndexOf(':');
        if (colonIndex < 0 || colonIndex >= reference.Length - 1)
            return false;

        var tail = reference[(colonIndex + 1)..].Trim();
        if (string.IsNullOrWhiteSpace(tail))
            return false;

        // Only leading digits count; a tail such as "a4" gives an empty string, and the parse
        // fails.
        var digits = new string(tail.TakeWhile(char.IsDigit).ToArray());
        return int.TryParse(digits, NumberStyles.Integer, CultureInfo.InvariantCulture, out verse);
    }

    private static string NormalizePassageReference(
        string bookId,
        int chapter,
        VerseRange range,
        string? sourceReference)
    {
        // The display name comes from the local book index and falls back to the id itself when
        // the book is unknown.
        var baseReference = $"{ResolveBookDisplayName(bookId)} {chapter}:{range.Start}";
        // Single verses get the built form whatever the source said.
        if (range.Start == range.End)
            return baseReference;

        var normalizedRangeReference = $"{baseReference}-{range.End}";
        if (string.IsNullOrWhiteSpace(sourceReference))
            return normalizedRangeReference;

        // A source reference that already names this exact range is kept, trimmed; otherwise the
        // built form, such as "<name> 1:4-5", replaces it.
        return ReferenceAlreadyShowsRange(sourceReference, range)
            ? sourceReference.Trim()
            : normalizedRangeReference;
    }

    private static bool ReferenceAlreadyShowsRange(string reference, VerseRange range)
    {
        // Accepts a hyphen, en dash, em dash or the words to, through or thru between the numbers,
        // ignoring case; the word boundaries stop "14-15" from matching the range 4-5.
        var pattern = $@"\b{range.Start}\s*(?:-|–|—|to|through|thru)\s*{range.End}\b";
        return Regex.IsMatch(reference, pattern, RegexOptions.IgnoreCase);
    }

    private static string ResolveBookDisplayName(string bookId)
        => TelriRix.Application.Scripture.BibleBookIndex.FindBookById(bookId)?.Name ?? bookId;

    private static IEnumerable<JsonElement> GetChapterVerseItems(JsonElement root)
    {
        // Looks for the verse array in this order: "data" itself, then its "content", "verses" and
        // "items" arrays, then top-level "verses" and "items"; with no array the sequence is
        // empty.
        if (root.TryGetProperty("data", out var dataElement))
        {
            if (dataElement.ValueKind == JsonValueKind.Array)
                return dataElement.EnumerateArray();
            if (dataElement.ValueKind == JsonValueKind.Object)
            {
                if (TryGetArrayProperty(dataElement, "content", out var nested))
                    return nested.EnumerateArray();
                if (TryGetArrayProperty(dataElement, "verses", out nested))
                    return nested.EnumerateArray();
                if (TryGetArrayProperty(dataElement, "items", out nested))
                    return nested.EnumerateArray();
            }
        }

        if (TryGetArrayProperty(root, "verses", out var verses))
            return verses.EnumerateArray();
        if (TryGetArrayProperty(root, "items", out var items))
            return items.EnumerateArray();

        return Array.Empty<JsonElement>();
    }

    private static bool TryGetArrayProperty(JsonElement element, string name, out JsonElement arrayElement)
    {
        if (element.TryGetProperty(name, out arrayElement) && arrayElement.ValueKind == JsonValueKind.Array)
            return true;

        arrayElement = default;
        return false;
    }

    private static string ExtractVerseText(JsonElement item)
    {
        // A string "content" is used directly; for an array, its string segments and the "text" of
        // its object segments are joined with single spaces, and other segments are skipped.
        if (item.TryGetProperty("content", out var contentElement))
        {
            if (contentElement.ValueKind == JsonValueKind.String)
                return ScriptureTextSanitizer.CleanVerseText(contentElement.GetString() ?? "");

            if (contentElement.ValueKind == JsonValueKind.Array)
            {
                var parts = new List<string>();
                foreach (var segment in contentElement.EnumerateArray())
                {
                    if (segment.ValueKind == JsonValueKind.String)
                    {
                        parts.Add(segment.GetString() ?? "");
                        continue;
                    }

                    if (segment.ValueKind == JsonValueKind.Object &&
                        segment.TryGetProperty("text", out var segmentText) &&
                        segmentText.ValueKind == JsonValueKind.String)
                    {
                        parts.Add(segmentText.GetString() ?? "");
                    }
                }
                return ScriptureTextSanitizer.CleanVerseText(string.Join(" ", parts));
            }
        }

        // "text" is used only when "content" is absent or is neither a string nor an array.
        if (item.TryGetProperty("text", out var textElement) &&
            textElement.ValueKind == JsonValueKind.String)
        {
            return ScriptureTextSanitizer.CleanVerseText(textElement.GetString() ?? "");
        }

        return "";
    }

    private static bool TryGetChapterContentText(JsonElement root, out string text)
    {
        text = "";
        // Applies only when "data" is an object whose "content" is a string, a shape the item
        // search does not turn into items.
        if (!root.TryGetProperty("data", out var dataElement) || dataElement.ValueKind != JsonValueKind.Object)
            return false;

        if (!dataElement.TryGetProperty("content", out var contentElement) ||
            contentElement.ValueKind != JsonValueKind.String)
        {
            return false;
        }

        text = ScriptureTextSanitizer.CleanVerseText(contentElement.GetString() ?? "");
        return !string.IsNullOrWhiteSpace(text);
    }

    private static bool TryParseNumberedChapterContent(
        string content,
        string bookId,
        int chapter,
        out List<ChapterPassage> passages)
    {
        passages = new List<ChapterPassage>();
        if (string.IsNullOrWhiteSpace(content))
            return false;

        // Each marker looks like "[12]" or "[4-5]", with up to three digits per number.
        var matches = BracketVerseSplitRegex.Matches(content);
        if (matches.Count == 0)
            return false;

        for (var index = 0; index < matches.Count; index++)
        {
            if (!int.TryParse(matches[index].Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var startVerse))
                continue;

            var endVerse = startVerse;
            // An end below the start is ignored, so "[5-3]" is treated as verse 5 alone.
            if (matches[index].Groups.Count > 2 &&
                !string.IsNullOrWhiteSpace(matches[index].Groups[2].Value) &&
                int.TryParse(matches[index].Groups[2].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedEnd) &&
                parsedEnd >= startVerse)
            {
                endVerse = parsedEnd;
            }

            var textStart = matches[index].Index + matches[index].Length;
            // A verse's text runs from the end of its marker to the start of the next one or to
            // the end of the content, and text before the first marker is dropped; "[1] A [2-3] B"
            // gives passage 1 "A" and passage 2-3 "B", as cleaned.
            var textEnd = index + 1 < matches.Count ? matches[index + 1].Index : content.Length;
            if (textEnd <= textStart)
                continue;

            var verseText = ScriptureTextSanitizer.CleanVerseText(content[textStart..textEnd]);
            // Markers followed by nothing but whitespace are skipped.
            if (string.IsNullOrWhiteSpace(verseText))
                continue;

            passages.Add(new ChapterPassage(startVerse, endVerse, NormalizePassageReference(bookId, chapter, new VerseRange(startVerse, endVerse), null), verseText));
        }

        return passages.Count > 0;
    }

    private void CachePassage(string versionId, string apiBookId, int chapter, int anchorVerse, string reference, string text)
    {
        // Keyed by the passage's first verse, matching the key GetVerseInternalAsync builds after
        // an anchor retry.
        var cacheKey = GetPassageCacheKey(versionId, apiBookId, chapter, anchorVerse);
        var passage = new CachedPassage(reference, text, DateTime.UtcNow);
        // Only a new key is enqueued; replacing an existing entry refreshes its timestamp but
        // leaves its queue position unchanged.
        if (_passageCache.TryAdd(cacheKey, passage))
            _passageCacheOrder.Enqueue(cacheKey);
        else
            _passageCache[cacheKey] = passage;
        TrimPassageCacheIfNeeded();
    }

    private static string GetPassageCacheKey(string versionId, string apiBookId, int chapter, int anchorVerse)
        => $"{versionId}:{apiBookId}:{chapter}:{anchorVerse}";

    /// <summary>
    /// Confidence is fixed at 1.0 and IsInferred at false for every API result, and Verse is the
    /// logical verse passed in.
    /// </summary>
    private static BibleVerse CreateBibleVerse(string bookId, int chapter, int logicalVerse, CachedPassage passage)
        => new()
        {
            Reference = passage.Reference,
            Text = passage.Text,
            Confidence = 1.0,
            Timestamp = DateTime.UtcNow,
            IsInferred = false,
            BookId = bookId,
            Chapter = chapter,
            Verse = logicalVerse
        };

    private bool TryGetCachedPassage(string cacheKey, out CachedPassage passage)
    {
        if (_passageCache.TryGetValue(cacheKey, out passage))
        {
            // Entries are valid for up to 30 minutes from when they were stored; an expired entry
            // is removed on read and reported as a miss.
            if (DateTime.UtcNow - passage.CachedAt <= PassageCacheTtl)
                return true;

            _passageCache.TryRemove(cacheKey, out _);
        }

        passage = default;
        return false;
    }

    private void TrimPassageCacheIfNeeded()
    {
        // A key can be enqueued again after removal, so the queue can hold it more than once. Eviction
        // follows queue order until the count is at most 1000, and a key stored again later still
        // sits at its earlier queue position.
        while (_passageCache.Count > PassageCacheLimit && _passageCacheOrder.TryDequeue(out var cacheKey))
            _passageCache.TryRemove(cacheKey, out _);

        // Then drops expired entries from the front of the queue; the sweep stops at the first
        // queued key that is missing from the cache or still fresh, so expired entries further
        // back wait until they are read or evicted.
        while (_passageCacheOrder.TryPeek(out var cacheKey) && _passageCache.TryGetValue(cacheKey, out var passage) && DateTime.UtcNow - passage.CachedAt > PassageCacheTtl)
        {
            _passageCache.TryRemove(cacheKey, out _);
            _passageCacheOrder.TryDequeue(out _);
        }
    }

    /// <summary>
    /// Group 1 holds the start verse of a bracketed marker, and the optional group 2 holds its end
    /// verse.
    /// </summary>
    private static readonly Regex BracketVerseSplitRegex = new(
        @"\[(\d{1,3})(?:-(\d{1,3}))?\]",
        RegexOptions.Compiled);

    /// <summary>
    /// Reference and text as returned to callers, with the UTC time of storing used for the
    /// 30-minute expiry.
    /// </summary>
    private readonly record struct CachedPassage(
        string Reference,
        string Text,
        DateTime CachedAt);
}
