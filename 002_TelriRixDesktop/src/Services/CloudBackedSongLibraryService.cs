/*
 * Wraps a local song library with a cloud store: each write goes to the local store first and is
 * then pushed to the cloud when the auth guard allows it. Changes that cannot reach the cloud,
 * because cloud use is disallowed or the call fails, are stored as rows in a SongSyncOperations
 * table. Those rows are replayed oldest first before each later cloud operation. Reads merge local
 * and cloud results and save the cloud songs back into the local store. The queue table is created
 * with CREATE TABLE IF NOT EXISTS before every queue access.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using TelriRix.Application.DTOs;
using TelriRix.Application.Interfaces;
using TelriRix.Infrastructure.Data;
using TelriRix.Infrastructure.Services;

namespace TelriRix.Desktop.Services;

public sealed class CloudBackedSongLibraryService : ISongLibraryService
{
    /// <summary>
    /// The local store, written before any cloud call so a change persists even when the cloud is
    /// unreachable.
    /// </summary>
    private readonly DesktopSongLibraryService _local;
    private readonly ICloudApiClient _cloud;
    private readonly IAuthGuardService _authGuard;
    private readonly IDbContextFactory<DesktopDbContext> _dbFactory;
    private readonly ILogger<CloudBackedSongLibraryService> _logger;

    public CloudBackedSongLibraryService(
        DesktopSongLibraryService local,
        ICloudApiClient cloud,
        IAuthGuardService authGuard,
        IDbContextFactory<DesktopDbContext> dbFactory,
        ILogger<CloudBackedSongLibraryService> logger)
    {
        _local = local;
        _cloud = cloud;
        _authGuard = authGuard;
        _dbFactory = dbFactory;
        _logger = logger;
    }

    public async Task<SongDto> SaveAsync(string userId, SongDto song, CancellationToken ct = default)
    {
        // The local copy's Id is what gets queued or sent upstream from here on.
        var localSaved = await _local.SaveAsync(userId, song, ct);
        if (!CanUseCloud())
        {
            await EnqueueAsync(userId, localSaved.Id, "upsert", localSaved, ct);
            return localSaved;
        }

        // Pending queued operations go first so the cloud receives changes in the order they were
        // made.
        await ReplayQueueAsync(userId, ct);

        var cloudSaved = await UpsertCloudSongAsync(localSaved, ct);
        if (cloudSaved is null)
        {
            await EnqueueAsync(userId, localSaved.Id, "upsert", localSaved, ct);
            return localSaved;
        }

        // The cloud's version overwrites the local copy, and that version is the one returned.
        await _local.SaveAsync(userId, cloudSaved, ct);
        return cloudSaved;
    }

    public async Task<List<SongDto>> GetLibraryAsync(string userId, CancellationToken ct = default)
    {
        var localSongs = await _local.GetLibraryAsync(userId, ct);
        if (!CanUseCloud())
            return localSongs;

        await ReplayQueueAsync(userId, ct);
        var cloudSongs = await _cloud.GetSongsAsync(ct);
        if (cloudSongs is null)
            return localSongs;

        // Every cloud song is saved locally so later reads without cloud access still include it.
        foreach (var song in cloudSongs)
            await _local.SaveAsync(userId, song, ct);

        // Songs with the same content key are merged, keeping the most recently updated copy; a
        // local and a cloud song with equal title, artist and lyrics become one entry even if
        // their Ids differ.
        return localSongs
            .Concat(cloudSongs)
            .GroupBy(BuildSongMergeKey, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.OrderByDescending(song => song.UpdatedAt).First())
            .OrderByDescending(song => song.UpdatedAt)
            .ToList();
    }

    public async Task<SongDto> GetByIdAsync(string userId, Guid id, CancellationToken ct = default)
    {
        // Cloud is tried first; local is the fallback when cloud is disallowed or returns null.
        if (CanUseCloud())
        {
            await ReplayQueueAsync(userId, ct);
            var cloud = await _cloud.GetSongAsync(id, ct);
            if (cloud is not null)
                return cloud;
        }

        return await _local.GetByIdAsync(userId, id, ct);
    }

    public async Task UpdateAsync(string userId, Guid id, SongDto song, CancellationToken ct = default)
    {
        await _local.UpdateAsync(userId, id, song, ct);

        if (!CanUseCloud())
        {
            await EnqueueAsync(userId, id, "upsert", song, ct);
            return;
        }

        await ReplayQueueAsync(userId, ct);
        // The payload takes the id argument, so the cloud update targets that id even if song.Id
        // differs or is empty.
        var payload = WithSongId(song, id);
        var cloud = await UpsertCloudSongAsync(payload, ct);
        // On failure the original song is queued under id; replay only copies id into the payload
        // when the payload's own Id is empty.
        if (cloud is null)
            await EnqueueAsync(userId, id, "upsert", song, ct);
    }

    public async Task DeleteAsync(string userId, Guid id, CancellationToken ct = default)
    {
        await _local.DeleteAsync(userId, id, ct);

        if (!CanUseCloud())
        {
            await EnqueueAsync(userId, id, "delete", null, ct);
            return;
        }

        await ReplayQueueAsync(userId, ct);
        // A false result leaves the delete queued for a later replay.
        var ok = await _cloud.DeleteSongAsync(id, ct);
        if (!ok)
            await EnqueueAsync(userId, id, "delete", null, ct);
    }

    private bool CanUseCloud() => _authGuard.IsCloudAllowed;

    /// <summary>
    /// The key joins the normalized title, the normalized artist, and a JSON list of each section's
    /// normalized label and lines, so section sequence matters but section Order values do not.
    /// </summary>
    private static string BuildSongMergeKey(SongDto song)
        => $"{NormalizeSongMergePart(song.Title)}|{NormalizeSongMergePart(song.Artist)}|{JsonSerializer.Serialize((song.Sections ?? new List<SongSectionDto>()).Select(section => new { Label = NormalizeSongMergePart(section.Label), Lines = section.Lines?.Select(NormalizeSongMergePart).ToList() ?? new List<string>() }).ToList())}";

    /// <summary>
    /// Trims, lowercases and collapses runs of spaces, so "  Amazing   Grace " becomes "amazing
    /// grace"; only space characters are split on, not tabs.
    /// </summary>
    private static string NormalizeSongMergePart(string? value)
        => string.Join(
            " ",
            (value ?? string.Empty).Trim().ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// Each call adds a new row; repeated operations for the same song are all kept and replayed in
    /// turn.
    /// </summary>
    private async Task EnqueueAsync(string userId, Guid songId, string op, SongDto? payload, CancellationToken ct)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        await EnsureSongSyncTableAsync(db, ct);
        db.SongSyncOperations.Add(new DesktopSongSyncOperation
        {
            UserId = userId,
            SongId = songId,
            OperationType = op,
            PayloadJson = payload is null ? null : JsonSerializer.Serialize(payload),
            CreatedAtUtc = DateTime.UtcNow,
        });
        await db.SaveChangesAsync(ct);
    }

    private async Task ReplayQueueAsync(string userId, CancellationToken ct)
    {
        if (!CanUseCloud()) return;
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        await EnsureSongSyncTableAsync(db, ct);
        // At most the 200 oldest operations for this user are handled per call; the rest wait for
        // a later call.
        var ops = await db.SongSyncOperations
            .Where(o => o.UserId == userId)
            .OrderBy(o => o.CreatedAtUtc)
            .Take(200)
            .ToListAsync(ct);

        foreach (var op in ops)
        {
            // Cancellation stops the loop before the next operation is sent.
            if (ct.IsCancellationRequested) break;
            var success = false;
            if (op.OperationType == "delete")
            {
                success = await _cloud.DeleteSongAsync(op.SongId, ct);
            }
            else
            {
                SongDto? payload = null;
                if (!string.IsNullOrWhiteSpace(op.PayloadJson))
                {
                    // A payload that cannot be deserialized leaves success false, so this row
                    // stays queued and replay stops at it.
                    try { payload = JsonSerializer.Deserialize<SongDto>(op.PayloadJson); } catch { /* ignore bad payload */ }
                }

                if (payload is not null)
                {
                    // Payloads queued with an empty Id are given the row's SongId.
                    var target = payload.Id == Guid.Empty ? WithSongId(payload, op.SongId) : payload;
                    success = await UpsertCloudSongAsync(target, ct) is not null;
                }
            }

            // Removals are only tracked here and are committed together by the SaveChangesAsync
            // call after the loop.
            if (success)
                db.SongSyncOperations.Remove(op);
            else
            {
                _logger.LogDebug("Song sync queue replay deferred for operation {OperationId}", op.Id);
                break; // preserve order; retry later
            }
        }

        await db.SaveChangesAsync(ct);
    }

    private async Task<SongDto?> UpsertCloudSongAsync(SongDto song, CancellationToken ct)
    {
        // An empty Id means the cloud has no record of the song yet, so it is created rather than
        // updated.
        if (song.Id == Guid.Empty)
            return await _cloud.CreateSongAsync(song, ct);

        var updated = await _cloud.UpdateSongAsync(song.Id, song, ct);
        if (updated is not null)
            return updated;

        // Retry as create when the update did not succeed remotely.
        _logger.LogDebug("Cloud song update miss for {SongId}; attempting create fallback.", song.Id);
        return await _cloud.CreateSongAsync(song, ct);
    }

    /// <summary>
    /// Builds a new song carrying the given id, with fresh line lists per section and a normalized
    /// display mode; properties not assigned here keep their defaults.
    /// </summary>
    private static SongDto WithSongId(SongDto source, Guid id) => new()
    {
        Id = id,
        Title = source.Title,
        Artist = source.Artist,
        LyricsThemeId = source.LyricsThemeId,
        LyricsDisplayMode = NormalizeLyricsDisplayMode(source.LyricsDisplayMode),
        WrapLongLyricsLines = source.WrapLongLyricsLines,
        Sections = (source.Sections ?? new List<SongSectionDto>()).Select(section => new SongSectionDto
        {
            Label = section.Label,
            Lines = section.Lines?.ToList() ?? new List<string>(),
            Order = section.Order,
        }).ToList(),
        CreatedAt = source.CreatedAt,
        UpdatedAt = source.UpdatedAt,
    };

    private static string? NormalizeLyricsDisplayMode(string? mode)
    {
        var normalized = (mode ?? string.Empty).Trim().ToLowerInvariant();
        // Only "section", "trail" or "line" are kept; " Trail " becomes "trail", while "grid"
        // becomes null.
        return normalized is "section" or "trail" or "line"
            ? normalized
            : null;
    }

    private static async Task EnsureSongSyncTableAsync(DesktopDbContext db, CancellationToken ct)
    {
        // Runs before every enqueue and replay; IF NOT EXISTS makes the repeated calls no-ops once
        // the table exists.
        await db.Database.ExecuteSqlRawAsync("""
CREATE TABLE IF NOT EXISTS "SongSyncOperations" (
    "Id" TEXT NOT NULL CONSTRAINT "PK_SongSyncOperations" PRIMARY KEY,
    "UserId" TEXT NOT NULL,
    "OperationType" TEXT NOT NULL,
    "SongId" TEXT NOT NULL,
    "PayloadJson" TEXT NULL,
    "CreatedAtUtc" TEXT NOT NULL
);
""", ct);
    }
}
