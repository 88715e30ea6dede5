/*
 * Stores each user's songs in a local SQLite database through Entity Framework, keeping section
 * data as one JSON string per row. Every public method creates its own short-lived context from
 * the factory and calls EnsureSongTablesAsync first. That makes sure the Songs and
 * SongSyncOperations tables and the three lyrics columns exist before any query runs. Reads,
 * updates and deletes match both song id and user id. SaveAsync matches by id alone, so it can
 * claim rows owned by "local-user" and refuse rows of any other owner. MapToDto turns rows back
 * into DTOs, and NormalizeLyricsDisplayMode filters display modes on both write and read.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using TelriRix.Application.DTOs;
using TelriRix.Application.Interfaces;
using TelriRix.Domain.Entities;
using TelriRix.Infrastructure.Data;

namespace TelriRix.Infrastructure.Services;

public class DesktopSongLibraryService : ISongLibraryService
{
    private readonly IDbContextFactory<DesktopDbContext> _dbFactory;

    public DesktopSongLibraryService(IDbContextFactory<DesktopDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    /// <summary>
    /// Inserts or updates by id. An empty Guid always gives a new row, and a non-empty id that is
    /// not found is inserted under that same id.
    /// </summary>
    public async Task<SongDto> SaveAsync(string userId, SongDto song, CancellationToken ct = default)
    {
        using var db = await _dbFactory.CreateDbContextAsync(ct);

        await EnsureSongTablesAsync(db, ct);

        var id = song.Id == Guid.Empty ? Guid.NewGuid() : song.Id;
        // Looked up by id only, not by user, so the ownership check below can tell a song owned by
        // someone else from a missing one.
        var existing = await db.Songs.FirstOrDefaultAsync(s => s.Id == id, ct);

        if (existing == null)
        {
            existing = new Song
            {
                Id = id,
                UserId = userId,
                CreatedAt = DateTime.UtcNow
            };
            db.Songs.Add(existing);
        }
        else if (!string.Equals(existing.UserId, userId, StringComparison.Ordinal))
        {
            // A song owned by "local-user" is handed to the caller by rewriting UserId. Any other
            // owner makes the save throw before anything is written.
            var ownerIsLocal = string.Equals(existing.UserId, "local-user", StringComparison.Ordinal);
            if (!ownerIsLocal)
            {
                throw new InvalidOperationException("Cannot edit another user's song.");
            }

            existing.UserId = userId;
        }

        existing.Title = song.Title;
        existing.Artist = song.Artist;
        existing.LyricsThemeId = song.LyricsThemeId;
        existing.LyricsDisplayMode = NormalizeLyricsDisplayMode(song.LyricsDisplayMode);
        existing.WrapLongLyricsLines = song.WrapLongLyricsLines;
        // A null section list is stored as "[]", which keeps the NOT NULL SectionsJson column
        // filled and lets MapToDto read back an empty list.
        existing.SectionsJson = JsonSerializer.Serialize(song.Sections ?? new List<SongSectionDto>());
        existing.UpdatedAt = DateTime.UtcNow;

        await db.SaveChangesAsync(ct);

        return MapToDto(existing);
    }

    public async Task<List<SongDto>> GetLibraryAsync(string userId, CancellationToken ct = default)
    {
        using var db = await _dbFactory.CreateDbContextAsync(ct);

        await EnsureSongTablesAsync(db, ct);

        var songs = await db.Songs
            .Where(s => s.UserId == userId)
            .OrderByDescending(s => s.UpdatedAt)
            .ToListAsync(ct);

        // The database has already sorted the rows by UpdatedAt, newest first. Mapping happens in
        // memory because MapToDto parses JSON.
        return songs.Select(MapToDto).ToList();
    }

    public async Task<SongDto?> GetByIdAsync(string userId, Guid id, CancellationToken ct = default)
    {
        using var db = await _dbFactory.CreateDbContextAsync(ct);

        await EnsureSongTablesAsync(db, ct);

        var song = await db.Songs.FirstOrDefaultAsync(s => s.Id == id && s.UserId == userId, ct);
        return song == null ? null : MapToDto(song);
    }

    /// <summary>
    /// Unlike SaveAsync, this ignores a missing id or a song of another user, including
    /// "local-user", and it never creates a row.
    /// </summary>
    public async Task UpdateAsync(string userId, Guid id, SongDto song, CancellationToken ct = default)
    {
        using var db = await _dbFactory.CreateDbContextAsync(ct);

        await EnsureSongTablesAsync(db, ct);

        var existing = await db.Songs.FirstOrDefaultAsync(s => s.Id == id && s.UserId == userId, ct);
        if (existing == null)
        {
            return;
        }

        existing.Title = song.Title;
        existing.Artist = song.Artist;
        existing.LyricsThemeId = song.LyricsThemeId;
        existing.LyricsDisplayMode = NormalizeLyricsDisplayMode(song.LyricsDisplayMode);
        existing.WrapLongLyricsLines = song.WrapLongLyricsLines;
        existing.SectionsJson = JsonSerializer.Serialize(song.Sections ?? new List<SongSectionDto>());
        existing.UpdatedAt = DateTime.UtcNow;

        await db.SaveChangesAsync(ct);
    }

    public async Task DeleteAsync(string userId, Guid id, CancellationToken ct = default)
    {
        using var db = await _dbFactory.CreateDbContextAsync(ct);

        await EnsureSongTablesAsync(db, ct);

        // Deleting an id that does not exist or belongs to another user does nothing rather than
        // raising an error.
        var song = await db.Songs.FirstOrDefaultAsync(s => s.Id == id && s.UserId == userId, ct);
        if (song == null)
        {
            return;
        }

        db.Songs.Remove(song);
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Runs on every call. CREATE TABLE IF NOT EXISTS leaves an existing table unchanged, so the
    /// column checks below are what add the lyrics columns to a Songs table that lacks them.
    /// </summary>
    private static async Task EnsureSongTablesAsync(DesktopDbContext db, CancellationToken ct)
    {
        await db.Database.ExecuteSqlRawAsync(
            "CREATE TABLE IF NOT EXISTS \"Songs\" (\r\n" +
            "    \"Id\" TEXT NOT NULL CONSTRAINT \"PK_Songs\" PRIMARY KEY,\r\n" +
            "    \"UserId\" TEXT NOT NULL,\r\n" +
            "    \"Title\" TEXT NOT NULL,\r\n" +
            "    \"Artist\" TEXT NULL,\r\n" +
            "    \"LyricsThemeId\" TEXT NULL,\r\n" +
            "    \"LyricsDisplayMode\" TEXT NULL,\r\n" +
            "    \"WrapLongLyricsLines\" INTEGER NULL,\r\n" +
            "    \"SectionsJson\" TEXT NOT NULL,\r\n" +
            "    \"CreatedAt\" TEXT NOT NULL,\r\n" +
            "    \"UpdatedAt\" TEXT NOT NULL\r\n" +
            ");",
            ct);

        await EnsureColumnAsync(db, "Songs", "LyricsThemeId", "TEXT NULL", ct);
        await EnsureColumnAsync(db, "Songs", "LyricsDisplayMode", "TEXT NULL", ct);
        await EnsureColumnAsync(db, "Songs", "WrapLongLyricsLines", "INTEGER NULL", ct);

        await db.Database.ExecuteSqlRawAsync(
            "CREATE TABLE IF NOT EXISTS \"SongSyncOperations\" (\r\n" +
            "    \"Id\" TEXT NOT NULL CONSTRAINT \"PK_SongSyncOperations\" PRIMARY KEY,\r\n" +
            "    \"UserId\" TEXT NOT NULL,\r\n" +
            "    \"OperationType\" TEXT NOT NULL,\r\n" +
            "    \"SongId\" TEXT NOT NULL,\r\n" +
            "    \"PayloadJson\" TEXT NULL,\r\n" +
            "    \"CreatedAtUtc\" TEXT NOT NULL\r\n" +
            ");",
            ct);
    }

    private static async Task EnsureColumnAsync(DesktopDbContext db, string tableName, string columnName, string definition, CancellationToken ct)
    {
        var connection = db.Database.GetDbConnection();
        var shouldClose = connection.State == System.Data.ConnectionState.Closed;

        if (shouldClose)
        {
            await connection.OpenAsync(ct);
        }

        try
        {
            await using var query = connection.CreateCommand();
            query.CommandText = "SELECT name FROM pragma_table_info(@tableName) WHERE name = @columnName;";

            var tableParam = query.CreateParameter();
            tableParam.ParameterName = "@tableName";
            tableParam.Value = tableName;
            query.Parameters.Add(tableParam);

            var param = query.CreateParameter();
            param.ParameterName = "@columnName";
            param.Value = columnName;
            query.Parameters.Add(param);

            // ExecuteScalarAsync returns null when no row matches, and that null is the signal
            // that the column is missing.
            var exists = await query.ExecuteScalarAsync(ct);
            if (exists == null)
            {
                await using var alter = connection.CreateCommand();
                // Names can't be parameters in ALTER TABLE, so they are quoted instead, while
                // definition is inserted exactly as passed.
                alter.CommandText = $"ALTER TABLE {QuoteIdentifier(tableName)} ADD COLUMN {QuoteIdentifier(columnName)} {definition};";
                await alter.ExecuteNonQueryAsync(ct);
            }
        }
        finally
        {
            if (shouldClose)
            {
                await connection.CloseAsync();
            }
        }
    }

    /// <summary>
    /// Wraps a name in double quotes and doubles any quote inside it, so My"Col becomes "My""Col".
    /// A null name becomes an empty quoted name.
    /// </summary>
    private static string QuoteIdentifier(string? name)
    {
        return "\"" + (name ?? string.Empty).Replace("\"", "\"\"") + "\"";
    }

    private static SongDto MapToDto(Song song)
    {
        List<SongSectionDto> sections;
        try
        {
            // Malformed JSON and a literal null both give an empty section list, so one bad row
            // still maps instead of failing the whole library load.
            sections = JsonSerializer.Deserialize<List<SongSectionDto>>(song.SectionsJson) ?? new List<SongSectionDto>();
        }
        catch
        {
            sections = new List<SongSectionDto>();
        }

        return new SongDto
        {
            Id = song.Id,
            Title = song.Title,
            Artist = song.Artist,
            LyricsThemeId = song.LyricsThemeId,
            LyricsDisplayMode = NormalizeLyricsDisplayMode(song.LyricsDisplayMode),
            WrapLongLyricsLines = song.WrapLongLyricsLines,
            Sections = sections,
            CreatedAt = song.CreatedAt,
            UpdatedAt = song.UpdatedAt
        };
    }

    /// <summary>
    /// Trims and lower-cases the mode, then keeps it only if it is section, trail or line. For
    /// example, " Trail " gives "trail", while "verse", blank or null give null.
    /// </summary>
    private static string? NormalizeLyricsDisplayMode(string? mode)
    {
        var normalized = (mode ?? string.Empty).Trim().ToLowerInvariant();
        return normalized is "section" or "trail" or "line" ? normalized : null;
    }
}
