/*
 * Serves Bible verses by sending each request either to the local SQLite-backed service, when that
 * service reports it supports the version, or to a cloud API that an auth check guards. Cloud
 * verses get a normalized reference of the form "Book chapter:verse". Whole cloud chapters are
 * kept in an in-memory LRU cache with a capacity of 100 chapters and a ten-minute lifetime. A
 * single-verse request tries the cached chapter first, then the cloud verse endpoint, then loads
 * the whole chapter. Cache reads and writes share one lock, and verses are cloned on the way in
 * and out, so callers receive copies that are separate objects from the cached ones.
 */
using System.Linq;
using System.Text.RegularExpressions;
using TelriRix.Application.Interfaces;
using TelriRix.Application.Scripture;
using TelriRix.Domain.Entities;
using TelriRix.Infrastructure.Services;

namespace TelriRix.Desktop.Services;

public sealed class CloudBackedBibleService : IBibleService
{
    /// <summary>
    /// StoreChapter evicts from the least-recently-used end once the index holds more entries than
    /// this.
    /// </summary>
    private const int ChapterCacheCapacity = 100;
    /// <summary>
    /// The age is measured from the time the chapter was stored. Reading an entry does not reset
    /// it.
    /// </summary>
    private static readonly TimeSpan ChapterCacheTtl = TimeSpan.FromMinutes(10);

    private readonly SqliteBibleService _localBible;
    private readonly ICloudApiClient _cloudApi;
    private readonly IAuthGuardService _authGuard;
    private readonly object _chapterCacheLock = new();
    /// <summary>
    /// The index and the list hold the same nodes. The front of the list is the most recently used
    /// entry, and the back is evicted first. Both must change together under _chapterCacheLock.
    /// </summary>
    private readonly Dictionary<string, LinkedListNode<ChapterCacheItem>> _chapterCacheIndex = new(StringComparer.OrdinalIgnoreCase);
    private readonly LinkedList<ChapterCacheItem> _chapterCacheLru = new();

    public CloudBackedBibleService(
        SqliteBibleService localBible,
        ICloudApiClient cloudApi,
        IAuthGuardService authGuard)
    {
        _localBible = localBible;
        _cloudApi = cloudApi;
        _authGuard = authGuard;
    }

    public Task InitializeAsync()
        => _localBible.InitializeAsync();

    public async Task<BibleVerse?> GetVerseAsync(string book, int chapter, int verse, string? versionId = null)
    {
        if (await IsLocalVersionAsync(versionId))
            return await _localBible.GetVerseAsync(book, chapter, verse, versionId);

        // This throws on a blank or whitespace id before any key is built, which is what the
        // null-forgiving versionId! below relies on.
        EnsureCloudAccess(versionId);
        var cacheKey = BuildChapterCacheKey(versionId!, book, chapter);
        // A miss also happens when the chapter is cached but lacks this verse.
        if (TryGetVerseFromCachedChapter(cacheKey, verse, out var cachedVerse))
            return cachedVerse;

        // If the cloud returns null, the method falls back to loading the whole chapter. That load
        // also fills the cache and throws if the chapter is unavailable.
        var cloudVerse = await _cloudApi.GetCloudBibleVerseAsync(versionId!, book, chapter, verse);
        if (cloudVerse is not null)
            return NormalizeCloudVerse(cloudVerse);

        var chapterVerses = await GetChapterAsync(book, chapter, versionId);
        return chapterVerses.FirstOrDefault(v => v.Verse == verse);
    }

    public async Task<IReadOnlyList<BibleVerse>> GetVersesAsync(string book, int chapter, int startVerse, int endVerse, string? versionId = null)
    {
        if (await IsLocalVersionAsync(versionId))
            return await _localBible.GetVersesAsync(book, chapter, startVerse, endVerse, versionId);

        EnsureCloudAccess(versionId);
        var chapterVerses = await GetChapterAsync(book, chapter, versionId);
        // GetChapterAsync throws rather than returning null, so this only catches a chapter that
        // the cloud returned as an empty list.
        if (chapterVerses.Count == 0)
            return Array.Empty<BibleVerse>();

        // Reversed bounds are accepted. For example, start 5 and end 2 select verses 2 to 5 and
        // return them as 5, 4, 3, 2.
        var min = Math.Min(startVerse, endVerse);
        var max = Math.Max(startVerse, endVerse);
        var filtered = chapterVerses.Where(v => v.Verse >= min && v.Verse <= max).OrderBy(v => v.Verse).ToList();
        if (startVerse > endVerse)
            filtered.Reverse();

        return filtered;
    }

    public async Task<IReadOnlyList<BibleVerse>> GetChapterAsync(string book, int chapter, string? versionId = null)
    {
        if (await IsLocalVersionAsync(versionId))
            return await _localBible.GetChapterAsync(book, chapter, versionId);

        EnsureCloudAccess(versionId);
        var cacheKey = BuildChapterCacheKey(versionId!, book, chapter);
        if (TryGetCachedChapter(cacheKey, out var cachedChapter))
            return cachedChapter;

        var verses = await _cloudApi.GetCloudBibleChapterAsync(versionId!, book, chapter);
        if (verses is null)
            throw new InvalidOperationException($"Cloud Bible chapter unavailable for version '{versionId}' ({book} {chapter}).");

        var normalized = verses.Select(NormalizeCloudVerse).ToList();
        StoreChapter(cacheKey, normalized);
        // The cache keeps its own snapshot, and the caller gets a separate set of clones.
        return normalized.Select(CloneVerse).ToList();
    }

    public async Task<IReadOnlyList<BibleVerse>> GetAllVersesAsync(string? versionId = null)
    {
        if (await IsLocalVersionAsync(versionId))
            return await _localBible.GetAllVersesAsync(versionId);

        // Cloud versions cannot be enumerated in full.
        throw new InvalidOperationException("GetAllVerses is only available for local Bible versions.");
    }

    private async Task<bool> IsLocalVersionAsync(string? versionId)
        => await _localBible.SupportsVersionAsync(versionId);

    private void EnsureCloudAccess(string? versionId)
    {
        if (string.IsNullOrWhiteSpace(versionId))
            throw new InvalidOperationException("Cloud Bible lookup requires a non-local version id.");
        if (!_authGuard.IsCloudAllowed)
            throw new InvalidOperationException($"Cloud Bible version '{versionId}' requires an authenticated online session.");
    }

    private static string BuildChapterCacheKey(string versionId, string bookId, int chapter)
        => $"{versionId.Trim()}|{bookId.Trim().ToUpperInvariant()}|{chapter}";

    private bool TryGetCachedChapter(string cacheKey, out IReadOnlyList<BibleVerse> verses)
    {
        lock (_chapterCacheLock)
        {
            if (!_chapterCacheIndex.TryGetValue(cacheKey, out var node))
            {
                verses = Array.Empty<BibleVerse>();
                return false;
            }

            // Expired entries are removed only when read here. Otherwise they stay until LRU
            // eviction pushes them out.
            if (DateTime.UtcNow - node.Value.CachedAtUtc > ChapterCacheTtl)
            {
                RemoveNode(node);
                verses = Array.Empty<BibleVerse>();
                return false;
            }

            // A hit moves the node to the front, which marks it as most recently used.
            _chapterCacheLru.Remove(node);
            _chapterCacheLru.AddFirst(node);
            verses = node.Value.Verses.Select(CloneVerse).ToList();
            return true;
        }
    }

    private bool TryGetVerseFromCachedChapter(string cacheKey, int verse, out BibleVerse? result)
    {
        result = null;
        if (!TryGetCachedChapter(cacheKey, out var chapterVerses))
            return false;

        result = chapterVerses.FirstOrDefault(v => v.Verse == verse);
        // If the verse is missing from a cached chapter, this returns false so the caller goes on
        // to the cloud.
        return result is not null;
    }

    private void StoreChapter(string cacheKey, IReadOnlyList<BibleVerse> verses)
    {
        // The snapshot is taken before the lock, so the stored list does not share the caller's
        // list object.
        var snapshot = verses.Select(CloneVerse).ToList();
        var item = new ChapterCacheItem(cacheKey, DateTime.UtcNow, snapshot);
        lock (_chapterCacheLock)
        {
            // Storing the same key again replaces the item, which resets its timestamp, and moves
            // it to the front. The count stays the same, so nothing is evicted.
            if (_chapterCacheIndex.TryGetValue(cacheKey, out var existing))
            {
                existing.Value = item;
                _chapterCacheLru.Remove(existing);
                _chapterCacheLru.AddFirst(existing);
                return;
            }

            var node = new LinkedListNode<ChapterCacheItem>(item);
            _chapterCacheLru.AddFirst(node);
            _chapterCacheIndex[cacheKey] = node;

            // A new insert can exceed capacity by one, so this loop normally removes a single node
            // from the back.
            while (_chapterCacheIndex.Count > ChapterCacheCapacity)
            {
                var lastNode = _chapterCacheLru.Last;
                if (lastNode is null)
                    break;

                RemoveNode(lastNode);
            }
        }
    }

    private void RemoveNode(LinkedListNode<ChapterCacheItem> node)
    {
        _chapterCacheLru.Remove(node);
        // The key stored in the item is what lets a list node find its dictionary entry.
        _chapterCacheIndex.Remove(node.Value.Key);
    }

    private static BibleVerse CloneVerse(BibleVerse v)
        => new()
        {
            Reference = v.Reference,
            Text = v.Text,
            BookId = v.BookId,
            Chapter = v.Chapter,
            Verse = v.Verse,
            VersionId = v.VersionId,
            VersionLabel = v.VersionLabel,
            Timestamp = v.Timestamp,
            Confidence = v.Confidence,
            IsInferred = v.IsInferred
        };

    private static BibleVerse NormalizeCloudVerse(BibleVerse v)
    {
        var normalizedReference = NormalizeCloudReference(v);
        // When the reference is unchanged, a plain clone is returned. Both paths return a new
        // object.
        if (string.Equals(normalizedReference, v.Reference, StringComparison.Ordinal))
            return CloneVerse(v);

        return new BibleVerse
        {
            Reference = normalizedReference,
            Text = v.Text,
            BookId = v.BookId,
            Chapter = v.Chapter,
            Verse = v.Verse,
            VersionId = v.VersionId,
            VersionLabel = v.VersionLabel,
            Timestamp = v.Timestamp,
            Confidence = v.Confidence,
            IsInferred = v.IsInferred
        };
    }

    private static string NormalizeCloudReference(BibleVerse v)
    {
        // Without a usable book, chapter and verse, the method keeps the original reference,
        // trimmed.
        if (string.IsNullOrWhiteSpace(v.BookId) || v.Chapter <= 0 || v.Verse <= 0)
            return v.Reference.Trim();

        // The book name comes from BibleBookIndex, with the trimmed BookId as the fallback.
        var bookName = BibleBookIndex.FindBookById(v.BookId)?.Name ?? v.BookId.Trim();
        var versePart = TryExtractVersePart(v.Reference, out var extracted)
            ? extracted
            : v.Verse.ToString(System.Globalization.CultureInfo.InvariantCulture);

        // The chapter comes from v.Chapter, not from the reference. For example, chapter 3 with
        // reference "John 3:16-18" gives "<name> 3:16-18".
        return $"{bookName} {v.Chapter}:{versePart}";
    }

    private static bool TryExtractVersePart(string reference, out string versePart)
    {
        versePart = string.Empty;
        if (string.IsNullOrWhiteSpace(reference))
            return false;

        // This matches a chapter:verse pair of one to three digits each. An optional range
        // separator (hyphen, en dash, em dash, to, through or thru) and an end verse may follow.
        // For example, "Gen 1:1 through 3" yields start 1 and end 3.
        var match = Regex.Match(reference, @"\b\d{1,3}\s*:\s*(?<start>\d{1,3})(?:\s*(?:-|–|—|to|through|thru)\s*(?<end>\d{1,3}))?", RegexOptions.IgnoreCase);
        if (!match.Success)
            return false;

        var start = match.Groups["start"].Value;
        var end = match.Groups["end"].Success ? match.Groups["end"].Value : string.Empty;
        // Every separator is written as a hyphen, so "1:1 thru 3" becomes "1-3".
        versePart = string.IsNullOrWhiteSpace(end)
            ? start
            : $"{start}-{end}";
        return true;
    }

    /// <summary>
    /// The key is repeated here so that RemoveNode can reach the index entry from a list node.
    /// </summary>
    private sealed record ChapterCacheItem(
        string Key,
        DateTime CachedAtUtc,
        IReadOnlyList<BibleVerse> Verses);
}
