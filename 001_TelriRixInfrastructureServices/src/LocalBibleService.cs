/*
 * Serves verses from an in-memory BibleVerseStore, awaiting its EnsureLoadedAsync before each read
 * so callers need not initialize first. A single-verse lookup whose stored text is blank is
 * retried against the configured HTTP Bible API. That API returns a whole chapter as JSON, from
 * which the one matching verse entry is extracted, joined and cleaned. Range and chapter lookups
 * filter the full stored verse list by book, chapter and inclusive verse bounds, sorted by verse
 * number.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TelriRix.Application.Configuration;
using TelriRix.Application.Interfaces;
using TelriRix.Application.Scripture;
using TelriRix.Domain.Entities;

namespace TelriRix.Infrastructure.Services;

public class LocalBibleService : IBibleService
{
    private readonly BibleVerseStore _store;
    private readonly ILogger<LocalBibleService> _logger;
    private readonly HttpClient _httpClient;
    private readonly BibleApiOptions _bibleApiOptions;

    public LocalBibleService(BibleVerseStore store, ILogger<LocalBibleService> logger, IHttpClientFactory httpClientFactory, IOptions<BibleApiOptions> bibleApiOptions)
    {
        _store = store;
        _logger = logger;
        // A plain client from the factory, so the full URL is built per request.
        _httpClient = httpClientFactory.CreateClient();
        _bibleApiOptions = bibleApiOptions.Value;
    }

    public Task InitializeAsync() => _store.EnsureLoadedAsync();

    public async Task<BibleVerse?> GetVerseAsync(string bookId, int chapter, int verse, string? versionId = null)
    {
        await _store.EnsureLoadedAsync();
        var raw = _store.GetVerse(bookId, chapter, verse);
        // A verse absent from the store returns null directly; the API is consulted only for
        // verses that exist locally with blank text.
        if (raw is null) return null;

        // If local data has empty text (corrupted/incomplete data), fallback to Bible API
        if (string.IsNullOrWhiteSpace(raw.Text))
        {
            // If the fallback also yields nothing, the local verse with its blank text is still
            // returned.
            var fallback = await FetchFromBibleApiAsync(bookId, chapter, verse);
            if (fallback is not null)
            {
                _logger.LogDebug("[LocalBible] Fallback to Bible API for empty verse {BookId} {Ch}:{V}", bookId, chapter, verse);
                return fallback;
            }
        }

        return raw;
    }

    public async Task<IReadOnlyList<BibleVerse>> GetVersesAsync(string bookId, int chapter, int startVerse, int endVerse, string? versionId = null)
    {
        await _store.EnsureLoadedAsync();
        var all = _store.GetAllVerses();
        // Linear scan over every stored verse on each call; book ids compare case-insensitively
        // and bounds are inclusive, so 3 to 5 returns verses 3, 4 and 5 where present.
        return all.Where(v => string.Equals(v.BookId, bookId, StringComparison.OrdinalIgnoreCase)
            && v.Chapter == chapter && v.Verse >= startVerse && v.Verse <= endVerse)
            .OrderBy(v => v.Verse)
            .ToList();
    }

    public async Task<IReadOnlyList<BibleVerse>> GetChapterAsync(string book, int chapter, string? versionId = null)
    {
        var bookInfo = BibleBookIndex.FindBookById(book);
        // An unknown book or a null verse count falls back to 200 as the upper bound; chapters
        // with more verses would be cut off there.
        var maxVerses = bookInfo is not null ? BibleBookIndex.MaxVerses(bookInfo, chapter) ?? 200 : 200;
        return await GetVersesAsync(book, chapter, 1, maxVerses, versionId);
    }

    public async Task<IReadOnlyList<BibleVerse>> GetAllVersesAsync(string? versionId = null)
    {
        await _store.EnsureLoadedAsync();
        return _store.GetAllVerses();
    }

    /// <summary>
    /// Fallback: fetch a single verse from the configured Bible API.
    /// Used when local data is corrupted (empty text).
    /// </summary>
    private async Task<BibleVerse?> FetchFromBibleApiAsync(string bookId, int chapter, int verse)
    {
        if (_httpClient is null || _bibleApiOptions is null || string.IsNullOrWhiteSpace(_bibleApiOptions.BaseUrl))
            return null;

        // The trailing slash is trimmed so exactly one separator joins the base URL to the
        // translation id, then book id and chapter form the rest of the path.
        var url = $"{_bibleApiOptions.BaseUrl.TrimEnd('/')}/{_bibleApiOptions.TranslationId}/{bookId}/{chapter}.json";
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
            var response = await _httpClient.SendAsync(request);
            // A non-success status returns null without logging.
            if (!response.IsSuccessStatusCode) return null;

            var json = await response.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // Extract book name from API response
            var bookName = root.TryGetProperty("book", out var bookEl)
                && bookEl.TryGetProperty("name", out var nameEl)
                    ? nameEl.GetString() ?? bookId
                    : bookId;

            // Extract chapter content
            if (!root.TryGetProperty("chapter", out var chapterEl)
                || !chapterEl.TryGetProperty("content", out var contentArray))
                return null;

            // Parse content array — find verse entries
            foreach (var element in contentArray.EnumerateArray())
            {
                // Content entries whose type is not "verse" are skipped.
                if (!element.TryGetProperty("type", out var typeEl) || typeEl.GetString() != "verse")
                    continue;

                // GetInt32 throws if "number" is not an integer; the catch below turns that into a
                // null result.
                if (!element.TryGetProperty("number", out var verseNumEl) || verseNumEl.GetInt32() != verse)
                    continue;

                if (!element.TryGetProperty("content", out var verseContent))
                    continue;

                var text = ExtractVerseTextFromApi(verseContent);
                // The first entry matching the verse number decides the outcome; a blank text
                // there stops the search instead of checking later entries.
                if (string.IsNullOrWhiteSpace(text))
                    return null; // No text found

                return new BibleVerse
                {
                    Reference = $"{bookName} {chapter}:{verse}",
                    Text = text,
                    Confidence = 1.0,
                    Timestamp = DateTime.UtcNow,
                    IsInferred = false,
                    BookId = bookId,
                    Chapter = chapter,
                    Verse = verse
                };
            }
        }
        catch (Exception ex)
        {
            // Network, status and JSON parsing failures are all logged at debug level and
            // swallowed, so the method returns null instead of throwing.
            _logger.LogDebug(ex, "[LocalBible] Bible API fallback failed for {BookId} {Ch}:{V}", bookId, chapter, verse);
        }
        return null;
    }

    private static string ExtractVerseTextFromApi(JsonElement contentArray)
    {
        // Non-array content yields an empty string, which the caller treats as no text.
        if (contentArray.ValueKind != JsonValueKind.Array) return "";

        var parts = new List<string>();
        foreach (var item in contentArray.EnumerateArray())
        {
            // Only string items are kept; objects or other value kinds inside the array are
            // dropped.
            if (item.ValueKind == JsonValueKind.String)
            {
                parts.Add(item.GetString() ?? "");
            }
        }
        // Parts are joined with single spaces before the sanitizer cleans the combined text.
        return ScriptureTextSanitizer.CleanVerseText(string.Join(" ", parts));
    }
}
