/*
 * Records usage locally first, then mirrors it to a cloud endpoint through a per-user outbox table
 * in the desktop database. TrackUsageAsync writes the local record and queues a matching outbox
 * row keyed by that record's Id. When the auth guard allows cloud use, it also tries a sync, and
 * any sync failure is only logged. SyncPendingUsageAsync creates the outbox table if needed, seeds
 * it once per user from recent local records, and uploads the oldest queued rows in one batch.
 * Rows stay queued when the upload fails and are deleted once the server answers. Summaries are
 * read from local data only.
 */
using TelriRix.Application.DTOs;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using TelriRix.Application.Interfaces;
using TelriRix.Infrastructure.Services;

namespace TelriRix.Desktop.Services;

public sealed class CloudBackedUsageService : IUsageService, ICloudUsageSyncService
{
    private readonly DesktopUsageService _local;
    private readonly ICloudApiClient _cloud;
    private readonly IAuthGuardService _authGuard;
    private readonly IDbContextFactory<Infrastructure.Data.DesktopDbContext> _dbFactory;
    private readonly ILogger<CloudBackedUsageService> _logger;

    public CloudBackedUsageService(
        DesktopUsageService local,
        ICloudApiClient cloud,
        IAuthGuardService authGuard,
        IDbContextFactory<Infrastructure.Data.DesktopDbContext> dbFactory,
        ILogger<CloudBackedUsageService> logger)
    {
        _local = local;
        _cloud = cloud;
        _authGuard = authGuard;
        _dbFactory = dbFactory;
        _logger = logger;
    }

    /// <summary>
    /// The local write and the enqueue happen whether or not cloud use is allowed, so usage
    /// recorded offline waits in the outbox for a later sync. Enqueueing ignores cancellation.
    /// </summary>
    public async Task TrackUsageAsync(string userId, Domain.Entities.UsageType type, double quantity, string? metadata = null)
    {
        var local = await _local.TrackUsageRecordAsync(userId, type, quantity, metadata);
        // EventId is the outbox primary key and equals the local record Id, which lets the seeding
        // step skip records that are already queued.
        await EnqueueAsync(local.Id, userId, local.Type, local.Quantity, local.Timestamp, local.Metadata, CancellationToken.None);

        if (CanUseCloud())
        {
            try
            {
                await SyncPendingUsageAsync(userId);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "usage_event={UsageEvent} outcome={Outcome}", "usage_outbox_sync_result", "deferred_sync_exception");
            }
        }
    }

    public Task<IDictionary<Domain.Entities.UsageType, double>> GetUserUsageSummaryAsync(string userId, DateTime? start = null, DateTime? end = null)
        => _local.GetUserUsageSummaryAsync(userId, start, end);

    /// <summary>
    /// Returns the number of rows counted as uploaded. It returns 0 when cloud use is not allowed,
    /// when nothing is pending, or when the upload produced no response.
    /// </summary>
    public async Task<int> SyncPendingUsageAsync(string userId, CancellationToken ct = default)
    {
        if (!CanUseCloud())
            return 0;

        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        await EnsureUsageSyncTableAsync(db, ct);
        await SeedOutboxFromLocalUsageAsync(db, userId, ct);

        // Rows are taken oldest first, at most 200 per call. A backlog of 450 rows therefore needs
        // three calls, sending 200, 200 and then 50.
        var pending = await db.UsageSyncOperations
            .Where(o => o.UserId == userId)
            .OrderBy(o => o.CreatedAtUtc)
            .Take(200)
            .ToListAsync(ct);

        if (pending.Count == 0)
            return 0;

        var now = DateTime.UtcNow;
        foreach (var op in pending)
        {
            // Attempt bookkeeping is saved before the network call, so the attempt is on record
            // even if the upload never returns.
            op.AttemptCount++;
            op.LastAttemptAtUtc = now;
            op.LastError = null;
        }
        await db.SaveChangesAsync(ct);

        var request = new DesktopUsageIngestRequestDto
        {
            Events = pending.Select(op => new DesktopUsageEventDto
            {
                EventId = op.EventId,
                Type = op.Type,
                Quantity = op.Quantity,
                TimestampUtc = op.TimestampUtc.Kind switch
                {
                    DateTimeKind.Utc => op.TimestampUtc,
                    DateTimeKind.Local => op.TimestampUtc.ToUniversalTime(),
                    _ => DateTime.SpecifyKind(op.TimestampUtc, DateTimeKind.Utc)
                },
                Metadata = op.Metadata
            }).ToList()
        };

        // A null response covers both an exception from the client and a null returned by it. Both
        // cases take the deferred path below.
        DesktopUsageIngestResponseDto? response = null;
        try
        {
            response = await _cloud.IngestUsageEventsAsync(request.Events, ct);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(
                ex,
                "usage_event={UsageEvent} outcome={Outcome} queued={QueuedCount}",
                "usage_outbox_sync_result",
                "ingest_exception",
                pending.Count);
        }

        if (response is null)
        {
            foreach (var op in pending)
            {
                // The rows are kept with this error marker. The next call retries them and
                // increments AttemptCount again.
                op.LastError = "cloud_unavailable";
            }
            await db.SaveChangesAsync(ct);
            _logger.LogInformation(
                "usage_event={UsageEvent} outcome={Outcome} queued={QueuedCount} uploaded={UploadedCount} rejected={RejectedCount}",
                "usage_outbox_sync_result",
                "deferred",
                pending.Count,
                0,
                0);
            return 0;
        }

        // Rejected rows are deleted too, so they are never retried, but they are not counted as
        // uploaded. For example, with 10 pending rows and 2 rejected ids, all 10 rows are removed
        // and the method returns 8.
        var rejected = response.RejectedEventIds.Count == 0
            ? new HashSet<Guid>()
            : response.RejectedEventIds.ToHashSet();
        var uploadedCount = 0;
        foreach (var op in pending)
        {
            if (rejected.Contains(op.EventId))
            {
                db.UsageSyncOperations.Remove(op);
                continue;
            }

            db.UsageSyncOperations.Remove(op);
            uploadedCount++;
        }
        await db.SaveChangesAsync(ct);
        // The outcome is chosen from the server's RejectedCount, not from the size of the local
        // rejected set.
        _logger.LogInformation(
            "usage_event={UsageEvent} outcome={Outcome} queued={QueuedCount} uploaded={UploadedCount} accepted={AcceptedCount} duplicate={DuplicateCount} rejected={RejectedCount}",
            "usage_outbox_sync_result",
            response.RejectedCount == 0 ? "success" : "partial_success",
            pending.Count,
            uploadedCount,
            response.AcceptedCount,
            response.DuplicateCount,
            response.RejectedCount);

        return uploadedCount;
    }

    private bool CanUseCloud()
        => _authGuard.IsCloudAllowed;

    /// <summary>
    /// Opens its own short-lived context and makes sure the table exists, so it can run before any
    /// sync has ever happened.
    /// </summary>
    private async Task EnqueueAsync(
        Guid eventId,
        string userId,
        Domain.Entities.UsageType type,
        double quantity,
        DateTime timestampUtc,
        string? metadata,
        CancellationToken ct)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        await EnsureUsageSyncTableAsync(db, ct);
        db.UsageSyncOperations.Add(new Infrastructure.Data.DesktopUsageSyncOperation
        {
            EventId = eventId,
            UserId = userId,
            Type = type,
            Quantity = quantity,
            TimestampUtc = timestampUtc,
            Metadata = metadata,
            CreatedAtUtc = DateTime.UtcNow
        });
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// A per-user marker in SystemSettings makes seeding happen once per user. The marker is saved
    /// in the same SaveChanges call as the seeded rows, so a failed save leaves no marker and
    /// seeding runs again on the next sync.
    /// </summary>
    private static async Task SeedOutboxFromLocalUsageAsync(Infrastructure.Data.DesktopDbContext db, string userId, CancellationToken ct)
    {
        var seedKey = "usage_outbox_seeded_v1:" + userId;
        var alreadySeeded = await db.SystemSettings
            .AsNoTracking()
            .AnyAsync(s => s.Key == seedKey, ct);
        if (alreadySeeded)
            return;

        var existing = await db.UsageSyncOperations
            .AsNoTracking()
            .Where(o => o.UserId == userId)
            .Select(o => o.EventId)
            .ToListAsync(ct);
        var existingSet = existing.ToHashSet();

        // Only records from the last 90 days are seeded, oldest first and at most 5000 of them.
        // Older or excess records are never queued, because the marker stops any later seeding.
        var cutoff = DateTime.UtcNow.AddDays(-90);
        var local = await db.UsageRecords
            .AsNoTracking()
            .Where(r => r.UserId == userId && r.Timestamp >= cutoff)
            .OrderBy(r => r.Timestamp)
            .Take(5000)
            .ToListAsync(ct);

        foreach (var row in local)
        {
            if (existingSet.Contains(row.Id))
                continue;

            db.UsageSyncOperations.Add(new Infrastructure.Data.DesktopUsageSyncOperation
            {
                EventId = row.Id,
                UserId = row.UserId,
                Type = row.Type,
                Quantity = row.Quantity,
                TimestampUtc = row.Timestamp,
                Metadata = row.Metadata,
                CreatedAtUtc = DateTime.UtcNow
            });
        }

        db.SystemSettings.Add(new Domain.Entities.SystemSetting
        {
            Key = seedKey,
            Value = DateTime.UtcNow.ToString("O")
        });

        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// IF NOT EXISTS makes this idempotent, so it runs before every outbox access. Column names and
    /// types must stay in step with the DesktopUsageSyncOperation entity mapping.
    /// </summary>
    private static async Task EnsureUsageSyncTableAsync(Infrastructure.Data.DesktopDbContext db, CancellationToken ct)
    {
        await db.Database.ExecuteSqlRawAsync("""
CREATE TABLE IF NOT EXISTS "UsageSyncOperations" (
    "EventId" TEXT NOT NULL CONSTRAINT "PK_UsageSyncOperations" PRIMARY KEY,
    "UserId" TEXT NOT NULL,
    "Type" INTEGER NOT NULL,
    "Quantity" REAL NOT NULL,
    "TimestampUtc" TEXT NOT NULL,
    "Metadata" TEXT NULL,
    "CreatedAtUtc" TEXT NOT NULL,
    "AttemptCount" INTEGER NOT NULL DEFAULT 0,
    "LastAttemptAtUtc" TEXT NULL,
    "LastError" TEXT NULL
);
CREATE INDEX IF NOT EXISTS "IX_UsageSyncOperations_UserId" ON "UsageSyncOperations" ("UserId");
CREATE INDEX IF NOT EXISTS "IX_UsageSyncOperations_CreatedAtUtc" ON "UsageSyncOperations" ("CreatedAtUtc");
""", ct);
    }
}
