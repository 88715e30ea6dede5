/*
 * Stores each user's songs through EF Core and hands them back as SongDto objects. SaveAsync
 * inserts or updates a song, and UpdateAsync changes only a song that already exists. Both write
 * the sections as one JSON string and store the display mode only in its normalized form. Every
 * read goes through MapToDto, which turns that JSON back into sections and normalizes the display
 * mode again. Each query matches on both the song id and the user id, so a caller can only see or
 * change songs stored under the userId it passes.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using TelriRix.Application.DTOs;
using TelriRix.Application.Interfaces;
using TelriRix.Domain.Entities;
using TelriRix.Infrastructure.Data;

namespace TelriRix.Infrastructure.Services;

/// <summary>
/// EF Core-backed metadata storage for user songs (sections and lyrics).
/// </summary>
public class SongLibraryService : ISongLibraryService
{
    /// <summary>
    /// Each public method creates and disposes its own context from this factory, so no tracked
    /// entities or state carry over between calls.
    /// </summary>
    private readonly IDbContextFactory<TelriRixDbContext> _dbFactory;
    private readonly ILogger<SongLibraryService> _logger;

    public SongLibraryService(IDbContextFactory<TelriRixDbContext> dbFactory, ILogger<SongLibraryService> logger)
    {
        _dbFactory = dbFactory;
        _logger = logger;
    }

    /// <summary>
    /// Inserts or updates: a song found for this user is overwritten field by field, otherwise a
    /// new row is added with the chosen id.
    /// </summary>
    public async Task<SongDto> SaveAsync(string userId, SongDto song, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);

        // An empty Guid means the caller wants a new song, so a fresh id is generated here and
        // returned to the caller in the resulting DTO.
        var id = song.Id == Guid.Empty ? Guid.NewGuid() : song.Id;
        var entity = await db.Songs.FirstOrDefaultAsync(s => s.Id == id && s.UserId == userId, ct);

        if (entity == null)
        {
            // CreatedAt keeps the caller's value unless it is default, in which case the insert
            // time is used; on updates CreatedAt is never touched.
            entity = new Song
            {
                Id = id,
                UserId = userId,
                CreatedAt = song.CreatedAt == default ? DateTime.UtcNow : song.CreatedAt
            };
            db.Songs.Add(entity);
        }

        entity.Title = song.Title;
        entity.Artist = song.Artist;
        entity.LyricsThemeId = song.LyricsThemeId;
        entity.LyricsDisplayMode = NormalizeLyricsDisplayMode(song.LyricsDisplayMode);
        entity.WrapLongLyricsLines = song.WrapLongLyricsLines;
        // The whole section list is stored as one JSON column; MapToDto is the only place it is
        // read back.
        entity.SectionsJson = JsonSerializer.Serialize(song.Sections);
        entity.UpdatedAt = DateTime.UtcNow;

        await db.SaveChangesAsync(ct);
        _logger.LogInformation("Song saved: {SongId} '{Title}' for user {UserId}", entity.Id, entity.Title, userId);
        // Mapping the saved entity rather than echoing the input gives the caller the generated id
        // and the normalized display mode.
        return MapToDto(entity);
    }

    public async Task<List<SongDto>> GetLibraryAsync(string userId, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);

        // Most recently updated songs come first.
        var entities = await db.Songs
            .Where(s => s.UserId == userId)
            .OrderByDescending(s => s.UpdatedAt)
            .ToListAsync(ct);

        return entities.Select(MapToDto).ToList();
    }

    public async Task<SongDto?> GetByIdAsync(string userId, Guid id, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var entity = await db.Songs.FirstOrDefaultAsync(s => s.Id == id && s.UserId == userId, ct);
        return entity == null ? null : MapToDto(entity);
    }

    public async Task UpdateAsync(string userId, Guid id, SongDto song, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var entity = await db.Songs.FirstOrDefaultAsync(s => s.Id == id && s.UserId == userId, ct);
        // A song that is missing, or stored under another user, is ignored without error; unlike
        // SaveAsync this never creates a row.
        if (entity == null) return;

        entity.Title = song.Title;
        entity.Artist = song.Artist;
        entity.LyricsThemeId = song.LyricsThemeId;
        entity.LyricsDisplayMode = NormalizeLyricsDisplayMode(song.LyricsDisplayMode);
        entity.WrapLongLyricsLines = song.WrapLongLyricsLines;
        entity.SectionsJson = JsonSerializer.Serialize(song.Sections);
        entity.UpdatedAt = DateTime.UtcNow;

        await db.SaveChangesAsync(ct);
    }

    public async Task DeleteAsync(string userId, Guid id, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var entity = await db.Songs.FirstOrDefaultAsync(s => s.Id == id && s.UserId == userId, ct);
        // Same silent no-op as UpdateAsync when no song matches this id and user.
        if (entity == null) return;

        db.Songs.Remove(entity);
        await db.SaveChangesAsync(ct);
    }

    private static SongDto MapToDto(Song entity)
    {
        List<SongSectionDto> sections;
        try
        {
            // A stored JSON literal null deserializes to null and is replaced by an empty list;
            // any deserialization exception is caught below, so one bad row cannot break
            // GetLibraryAsync.
            sections = JsonSerializer.Deserialize<List<SongSectionDto>>(entity.SectionsJson) ?? new();
        }
        catch
        {
            // Corrupted JSON shouldn't nuke the whole library listing - return
            // an empty section list.
            sections = new();
        }

        return new SongDto
        {
            Id = entity.Id,
            Title = entity.Title,
            Artist = entity.Artist,
            LyricsThemeId = entity.LyricsThemeId,
            LyricsDisplayMode = NormalizeLyricsDisplayMode(entity.LyricsDisplayMode),
            WrapLongLyricsLines = entity.WrapLongLyricsLines,
            Sections = sections,
            CreatedAt = entity.CreatedAt,
            UpdatedAt = entity.UpdatedAt
        };
    }

    /// <summary>
    /// Trims and lowercases, then keeps only the three known modes: " Trail " becomes "trail",
    /// while "slide", blank or null become null.
    /// </summary>
    private static string? NormalizeLyricsDisplayMode(string? mode)
    {
        var normalized = (mode ?? string.Empty).Trim().ToLowerInvariant();
        return normalized is "section" or "trail" or "line" ? normalized : null;
    }
}
