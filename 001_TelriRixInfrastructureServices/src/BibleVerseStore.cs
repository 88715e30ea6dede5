/*
 * Serves Bible verses for one configured version from a SQLite file, reading them with Dapper. The
 * first load reads every verse of that version into an in-memory list and a lookup keyed by book,
 * chapter and verse. Later calls answer from those caches. EnsureLoadedAsync or GetAllVerses
 * starts the load. Until then, GetVerse queries the database once per call and GetVerses returns
 * nothing. Loading happens under a lock, so concurrent first callers read the database only once.
 */
using System.Data.Common;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Data.Sqlite;
using Dapper;
using TelriRix.Application.Configuration;
using TelriRix.Application.Scripture;
using TelriRix.Domain.Entities;

namespace TelriRix.Infrastructure.Services;

public class BibleVerseStore
{
    private readonly ILogger<BibleVerseStore> _logger;
    private readonly string _databasePath;
    private readonly string _versionId;
    /// <summary>
    /// Guards LoadVerses so that only one thread builds _cachedVerses, _versionLabel and
    /// _verseLookup; readers outside the lock check for null and do not wait.
    /// </summary>
    private readonly object _cacheLock = new();
    private IReadOnlyList<BibleVerse>? _cachedVerses;
    private string? _versionLabel;
    /// <summary>
    /// Keys hold the lower-cased book id, so GetVerse matches book ids regardless of case.
    /// </summary>
    private Dictionary<(string bookId, int chapter, int verse), BibleVerse>? _verseLookup;

    public BibleVerseStore(IHostEnvironment env, IOptions<BibleDatabaseOptions> dbOptions, ILogger<BibleVerseStore> logger)
    {
        _logger = logger;
        var config = dbOptions.Value;
        // A blank or whitespace-only setting falls back to "eng_kjv"; any other value is trimmed
        // before it is used in queries.
        _versionId = string.IsNullOrWhiteSpace(config.DefaultVersionId)
            ? "eng_kjv"
            : config.DefaultVersionId.Trim();
        // A rooted path is used as given. A relative one such as "data/bible.db" is resolved under
        // the host's content root.
        _databasePath = Path.IsPathRooted(config.DatabasePath)
            ? config.DatabasePath
            : Path.Combine(env.ContentRootPath, config.DatabasePath);
    }

    public bool IsLoaded => _cachedVerses != null;

    public Task EnsureLoadedAsync()
    {
        // This check skips the lock once the cache exists; LoadVerses checks again inside the
        // lock.
        if (_cachedVerses == null)
        {
            LoadVerses();
        }
        return Task.CompletedTask;
    }

    public IReadOnlyList<BibleVerse> GetAllVerses()
    {
        if (_cachedVerses != null)
        {
            return _cachedVerses;
        }

        // Fail-safe: trigger load
        return LoadVerses(); 
    }

    private IReadOnlyList<BibleVerse> LoadVerses()
    {
        lock (_cacheLock)
        {
            // Second check: a thread that waited on the lock returns the list the first thread
            // built instead of loading again.
            if (_cachedVerses != null) return _cachedVerses;

            // A missing file throws before anything is cached, so a later call tries the load
            // again.
            if (!File.Exists(_databasePath))
            {
                throw new InvalidOperationException($"Bible database not found at {_databasePath}");
            }

            var sw = System.Diagnostics.Stopwatch.StartNew();
            var csb = new SqliteConnectionStringBuilder
            {
                DataSource = _databasePath,
                Mode = SqliteOpenMode.ReadOnly,
                Cache = SqliteCacheMode.Shared
            };
            using var conn = new SqliteConnection(csb.ToString());
            conn.Open();

            // The label is computed at most once and is stamped on every cached verse.
            if (_versionLabel == null)
            {
                var abbreviation = conn.QueryFirstOrDefault<string>(
                    "SELECT abbreviation FROM Versions WHERE id=@Id LIMIT 1",
                    new { Id = _versionId });
                // Uses the stored abbreviation, trimmed and upper-cased, when there is one.
                // Otherwise it takes the last underscore-separated part of the id, so "eng_kjv"
                // with no Versions row becomes "KJV"; an id without '_' is upper-cased whole.
                _versionLabel = !string.IsNullOrWhiteSpace(abbreviation)
                    ? abbreviation.Trim().ToUpperInvariant()
                    : _versionId.Contains('_')
                        ? _versionId.Split('_').Last().ToUpperInvariant()
                        : _versionId.ToUpperInvariant();
            }

            // Sorting by book_id, chapter and verse keeps the cached list in that order, which
            // GetAllVerses callers receive unchanged.
            var records = conn.Query<VerseRow>(
                "SELECT reference, text, book_id AS BookId, chapter, verse FROM Verses WHERE version_id=@Version ORDER BY book_id, chapter, verse",
                new { Version = _versionId });

            // A missing reference is rebuilt from its parts, e.g. BookId "GEN", chapter 1, verse 1
            // gives "GEN 1:1"; a null text is cleaned as an empty string.
            _cachedVerses = records.Select(d => new BibleVerse
            {
                Reference = d.Reference ?? $"{d.BookId} {d.Chapter}:{d.Verse}",
                Text = ScriptureTextSanitizer.CleanVerseText(d.Text ?? string.Empty),
                Confidence = 1.0,
                Timestamp = DateTime.UtcNow,
                IsInferred = false,
                BookId = d.BookId,
                Chapter = d.Chapter,
                Verse = d.Verse,
                VersionId = _versionId,
                VersionLabel = _versionLabel
            }).ToList();
            // The key lower-cases the book id to match the lower-cased argument in GetVerse; two
            // rows with the same book, chapter and verse make ToDictionary throw.
            _verseLookup = _cachedVerses.ToDictionary(v => ((v.BookId ?? "").ToLowerInvariant(), v.Chapter, v.Verse));

            sw.Stop();
            _logger.LogInformation("BibleVerseStore cached {Count} verses in {Elapsed}ms", _cachedVerses.Count, sw.ElapsedMilliseconds);
            return _cachedVerses;
        }
    }

    public BibleVerse? GetVerse(string bookId, int chapter, int verse)
    {
        // Reads the field once into a local, so the check and the lookup use the same dictionary.
        var lookup = _verseLookup;
        if (lookup != null)
        {
            return lookup.GetValueOrDefault((bookId.ToLowerInvariant(), chapter, verse));
        }

        // Before the cache is built, a single row is queried directly for this version; the result
        // is not added to any cache.
        if (!File.Exists(_databasePath))
        {
            throw new InvalidOperationException($"Bible database not found at {_databasePath}");
        }

        var csb = new SqliteConnectionStringBuilder
        {
            DataSource = _databasePath,
            Mode = SqliteOpenMode.ReadOnly,
            Cache = SqliteCacheMode.Shared
        };
        using var conn = new SqliteConnection(csb.ToString());
        conn.Open();

        var row = conn.QueryFirstOrDefault<VerseRow>(
            "SELECT reference, text, book_id AS BookId, chapter, verse FROM Verses WHERE version_id=@Version AND book_id=@BookId AND chapter=@Chapter AND verse=@Verse",
            new
            {
                Version = _versionId,
                BookId = bookId,
                Chapter = chapter,
                Verse = verse
            });

        // No matching row yields null, the same result as a missed dictionary lookup.
        if (row == null) return null;

        return new BibleVerse
        {
            Reference = row.Reference ?? $"{row.BookId} {row.Chapter}:{row.Verse}",
            Text = ScriptureTextSanitizer.CleanVerseText(row.Text ?? string.Empty),
            Confidence = 1.0,
            Timestamp = DateTime.UtcNow,
            IsInferred = false,
            BookId = row.BookId,
            Chapter = row.Chapter,
            Verse = row.Verse
        };
    }

    public IReadOnlyList<BibleVerse> GetVerses(string bookId, int chapter, int startVerse, int endVerse)
    {
        // Only the cache is searched, with a case-insensitive book match and an inclusive range,
        // e.g. verses 3 to 5 returns 3, 4 and 5.
        if (_cachedVerses != null)
        {
            return _cachedVerses
                .Where(v => string.Equals(v.BookId, bookId, StringComparison.OrdinalIgnoreCase)
                            && v.Chapter == chapter
                            && v.Verse >= startVerse
                            && v.Verse <= endVerse)
                .OrderBy(v => v.Verse)
                .ToList();
        }

        // No load is triggered here, so callers get an empty list until EnsureLoadedAsync or
        // GetAllVerses has run.
        return Array.Empty<BibleVerse>();
    }

    /// <summary>
    /// Dapper fills these properties by column name; the query aliases book_id as BookId so it
    /// binds.
    /// </summary>
    private sealed class VerseRow
    {
        public string? Reference { get; init; }
        public string? Text { get; init; }
        public string BookId { get; init; } = string.Empty;
        public int Chapter { get; init; }
        public int Verse { get; init; }
    }
}
