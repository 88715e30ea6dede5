/*
 * Serves Bible verses from a read-only SQLite database, and uses the in-memory BibleVerseStore for
 * the default version when that store is loaded. The first public call runs InitializeAsync once,
 * under a lock. It checks that the database file exists and caches the Versions table as a list
 * and a case-insensitive id set. Requests for other versions, and every GetAllVersesAsync call,
 * open a new read-only connection and query the Verses table with Dapper. A version id that is
 * null or blank resolves to the configured default, which is "eng_kjv" if none is set.
 */
using System.Data;
using System.Linq;
using Dapper;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TelriRix.Application.Configuration;
using TelriRix.Application.Interfaces;
using TelriRix.Domain.Entities;

namespace TelriRix.Infrastructure.Services;

public sealed class SqliteBibleService : IBibleService
{
    private readonly ILogger<SqliteBibleService> _logger;
    private readonly string _databasePath;
    private readonly string _defaultVersionId;
    private readonly BibleVerseStore _verseStore;
    /// <summary>
    /// Set only after the version list is loaded, and read without the lock as a fast path in
    /// InitializeAsync and EnsureInitializedAsync.
    /// </summary>
    private bool _initialized;
    private readonly SemaphoreSlim _initLock = new(1, 1);
    private IReadOnlyList<LocalBibleVersionInfo> _localVersions = Array.Empty<LocalBibleVersionInfo>();
    /// <summary>
    /// Holds the same ids as _localVersions, so SupportsVersionAsync can check membership without
    /// regard to case.
    /// </summary>
    private HashSet<string> _localVersionIds = new(StringComparer.OrdinalIgnoreCase);

    public SqliteBibleService(
        IHostEnvironment env,
        IOptions<BibleDatabaseOptions> dbOptions,
        BibleVerseStore verseStore,
        ILogger<SqliteBibleService> logger)
    {
        _logger = logger;
        _verseStore = verseStore;

        var options = dbOptions.Value;
        // A blank configured default falls back to "eng_kjv"; otherwise the value is trimmed.
        _defaultVersionId = string.IsNullOrWhiteSpace(options.DefaultVersionId)
            ? "eng_kjv"
            : options.DefaultVersionId.Trim();

        // A relative path is resolved against the content root, e.g. "data/bible.db" becomes
        // ContentRootPath/data/bible.db; a rooted path is used as is.
        _databasePath = Path.IsPathRooted(options.DatabasePath)
            ? options.DatabasePath
            : Path.Combine(env.ContentRootPath, options.DatabasePath);
    }

    public async Task InitializeAsync()
    {
        if (_initialized)
        {
            return;
        }

        await _initLock.WaitAsync();
        try
        {
            // Checked again after taking the lock, because another caller may have finished
            // initialization while this one waited.
            if (_initialized)
            {
                return;
            }

            // When this throws, finally still releases the lock and _initialized stays false, so a
            // later call tries again.
            if (!File.Exists(_databasePath))
            {
                throw new FileNotFoundException($"Bible database not found at '{_databasePath}'.");
            }

            await using var conn = CreateConnection();
            await conn.OpenAsync();
            await LoadLocalVersionsAsync(conn);
            _initialized = true;
            _logger.LogInformation("SqliteBibleService connected to {Path}", _databasePath);
        }
        finally
        {
            _initLock.Release();
        }
    }

    public async Task<IReadOnlyList<LocalBibleVersionInfo>> GetLocalVersionsAsync()
    {
        await EnsureInitializedAsync();
        return _localVersions;
    }

    public async Task<bool> SupportsVersionAsync(string? versionId)
    {
        await EnsureInitializedAsync();
        if (string.IsNullOrWhiteSpace(versionId))
        {
            // With no id given, the answer is whether any version is known; because
            // LoadLocalVersionsAsync never leaves the list empty, this is true once initialization
            // succeeds.
            return _localVersionIds.Count > 0;
        }

        return _localVersionIds.Contains(versionId.Trim());
    }

    public async Task<BibleVerse?> GetVerseAsync(string book, int chapter, int verse, string? versionId = null)
    {
        await EnsureInitializedAsync();

        // The default version, whether named in any letter case or left blank, is answered from
        // memory when the store is loaded, and no connection is opened.
        if (_verseStore.IsLoaded && IsDefaultVersion(versionId))
        {
            return _verseStore.GetVerse(book, chapter, verse);
        }

        // Fall back to SQLite for non-default translations
        await using var conn = CreateConnection();
        // The id is only trimmed, not checked against _localVersionIds, so an unknown version
        // simply finds no row and null is returned.
        var resolvedVersion = ResolveVersion(versionId);
        var row = await conn.QueryFirstOrDefaultAsync<VerseRow>(
            "SELECT reference, text, book_id AS BookId, chapter, verse FROM Verses " +
            "WHERE version_id=@VersionId AND book_id=@BookId AND chapter=@Chapter AND verse=@Verse LIMIT 1",
            new { VersionId = resolvedVersion, BookId = book, Chapter = chapter, Verse = verse });

        return row is null ? null : ToEntity(row, resolvedVersion);
    }

    public async Task<IReadOnlyList<BibleVerse>> GetVersesAsync(string book, int chapter, int startVerse, int endVerse, string? versionId = null)
    {
        await EnsureInitializedAsync();

        if (_verseStore.IsLoaded && IsDefaultVersion(versionId))
        {
            return _verseStore.GetVerses(book, chapter, startVerse, endVerse);
        }

        // Fall back to SQLite for non-default translations
        await using var conn = CreateConnection();
        var resolvedVersion = ResolveVersion(versionId);
        var rows = await conn.QueryAsync<VerseRow>(
            "SELECT reference, text, book_id AS BookId, chapter, verse FROM Verses " +
            "WHERE version_id=@VersionId AND book_id=@BookId AND chapter=@Chapter AND verse BETWEEN @Start AND @End " +
            "ORDER BY verse",
            new { VersionId = resolvedVersion, BookId = book, Chapter = chapter, Start = startVerse, End = endVerse });

        return rows.Select(r => ToEntity(r, resolvedVersion)).ToList();
    }

    private bool IsDefaultVersion(string? versionId)
    {
        return string.IsNullOrWhiteSpace(versionId)
            || string.Equals(versionId.Trim(), _defaultVersionId, StringComparison.OrdinalIgnoreCase);
    }

    public async Task<IReadOnlyList<BibleVerse>> GetChapterAsync(string book, int chapter, string? versionId = null)
    {
        // Pass a generous upper bound (200), SQLite will return only what exists.
        var maxVerses = Application.Scripture.BibleBookIndex.FindBookById(book) is { } b
            ? Application.Scripture.BibleBookIndex.MaxVerses(b, chapter)
            : null;
        // The upper bound comes from BibleBookIndex when the book is known; an unknown book or a
        // null result queries verses 1 through 200, and BETWEEN returns only rows that exist.
        return await GetVersesAsync(book, chapter, 1, maxVerses ?? 200, versionId);
    }

    public async Task<IReadOnlyList<BibleVerse>> GetAllVersesAsync(string? versionId = null)
    {
        await EnsureInitializedAsync();

        // Unlike the single-verse and range methods, this always reads from SQLite, even for the
        // default version, ordered by book id, chapter and verse.
        await using var conn = CreateConnection();

        var resolvedVersion = ResolveVersion(versionId);
        var rows = await conn.QueryAsync<VerseRow>(
            "SELECT reference, text, book_id AS BookId, chapter, verse FROM Verses " +
            "WHERE version_id=@VersionId ORDER BY book_id, chapter, verse",
            new { VersionId = resolvedVersion });

        return rows.Select(r => ToEntity(r, resolvedVersion)).ToList();
    }

    private async Task EnsureInitializedAsync()
    {
        if (_initialized)
        {
            return;
        }

        await InitializeAsync();
    }

    /// <summary>
    /// Each call builds a new read-only, shared-cache connection; the query methods pass it
    /// unopened to Dapper, which opens it for the query.
    /// </summary>
    private SqliteConnection CreateConnection() => new(new SqliteConnectionStringBuilder
    {
        DataSource = _databasePath,
        Mode = SqliteOpenMode.ReadOnly,
        Cache = SqliteCacheMode.Shared
    }.ToString());

    private string ResolveVersion(string? versionId)
    {
        if (!string.IsNullOrWhiteSpace(versionId))
        {
            return versionId.Trim();
        }

        return _defaultVersionId;
    }

    private async Task LoadLocalVersionsAsync(SqliteConnection conn)
    {
        // Blank names and abbreviations fall back to the id, and a blank language falls back to
        // "English".
        var versions = (await conn.QueryAsync<VersionRow>(
                "SELECT id, name, abbreviation, language FROM Versions ORDER BY id"))
            .Select(r => new LocalBibleVersionInfo(
                r.Id,
                string.IsNullOrWhiteSpace(r.Name) ? r.Id : r.Name!,
                string.IsNullOrWhiteSpace(r.Abbreviation) ? r.Id : r.Abbreviation!,
                string.IsNullOrWhiteSpace(r.Language) ? "English" : r.Language!))
            .ToList();

        // An empty Versions table gets one synthetic entry for the default id, so the cached list
        // and id set are never empty.
        if (versions.Count == 0)
        {
            versions.Add(new LocalBibleVersionInfo(_defaultVersionId, _defaultVersionId, _defaultVersionId, "English"));
            _logger.LogWarning("[SqliteBible] No versions found in SQLite database; defaulting to {Version}", _defaultVersionId);
        }

        _localVersions = versions;
        _localVersionIds = versions.Select(v => v.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);

        // A missing default version is only logged; initialization still succeeds.
        if (!_localVersionIds.Contains(_defaultVersionId))
        {
            _logger.LogWarning("[SqliteBible] Default version {Version} not present in SQLite database.", _defaultVersionId);
        }
    }

    /// <summary>
    /// Rows read straight from the database are marked with full confidence and as not inferred;
    /// Timestamp records when the row was mapped, not when it was stored.
    /// </summary>
    private static BibleVerse ToEntity(VerseRow row, string? versionId = null) => new()
    {
        Reference = row.Reference,
        Text = row.Text,
        BookId = row.BookId,
        Chapter = row.Chapter,
        Verse = row.Verse,
        VersionId = versionId,
        Timestamp = DateTime.UtcNow,
        Confidence = 1.0,
        IsInferred = false
    };

    /// <summary>
    /// The query aliases book_id to BookId so it binds to this property; the other columns bind to
    /// properties of the same name.
    /// </summary>
    private sealed class VerseRow
    {
        public string Reference { get; set; } = string.Empty;
        public string Text { get; set; } = string.Empty;
        public string BookId { get; set; } = string.Empty;
        public int Chapter { get; set; }
        public int Verse { get; set; }
    }

    /// <summary>
    /// Nullable so that NULL name, abbreviation and language columns reach the fallbacks in
    /// LoadLocalVersionsAsync.
    /// </summary>
    private sealed class VersionRow
    {
        public string Id { get; set; } = string.Empty;
        public string? Name { get; set; }
        public string? Abbreviation { get; set; }
        public string? Language { get; set; }
    }
}
