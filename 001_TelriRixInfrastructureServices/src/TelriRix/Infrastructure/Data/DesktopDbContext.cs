/*
 * Entity Framework Core model of the desktop's local store. It lists the tables as DbSets and adds
 * the indexes and the non-conventional keys; every other mapping follows EF conventions.
 */
using Microsoft.EntityFrameworkCore;
using TelriRix.Domain.Entities;

namespace TelriRix.Infrastructure.Data;

/// <summary>
/// The desktop's own SQLite database (~/.telririx/telririx.db), created with EnsureCreated: local
/// sessions, usage, settings, themes, songs and the outboxes that sync them to the cloud.
/// </summary>
public class DesktopDbContext : DbContext
{
    public DesktopDbContext(DbContextOptions<DesktopDbContext> options) : base(options)
    {
    }

    public DbSet<Session> Sessions => Set<Session>();
    public DbSet<UsageRecord> UsageRecords => Set<UsageRecord>();
    public DbSet<SystemSetting> SystemSettings => Set<SystemSetting>();
    public DbSet<StageThemePreset> StageThemePresets => Set<StageThemePreset>();
    public DbSet<Song> Songs => Set<Song>();
    public DbSet<DesktopUsageSyncOperation> UsageSyncOperations => Set<DesktopUsageSyncOperation>();
    public DbSet<DesktopSongSyncOperation> SongSyncOperations => Set<DesktopSongSyncOperation>();

    protected override void OnModelCreating(ModelBuilder builder)
    {
        builder.Entity<Session>(b =>
        {
            // Supports queries on sessions by start time and by user.
            b.HasIndex(x => x.StartedAt);
            b.HasIndex(x => x.UserId);
        });
        builder.Entity<Song>().HasIndex(x => x.UserId);
        builder.Entity<StageThemePreset>().HasIndex(x => new { x.UserId, x.IsBuiltIn });
        // Settings are keyed by their Key string rather than by a conventional Id.
        builder.Entity<SystemSetting>().HasKey(x => x.Key);
        builder.Entity<DesktopUsageSyncOperation>(b =>
        {
            // The event id is the primary key, so inserting the same usage event into the outbox
            // twice fails. The CreatedAtUtc index supports ordering the outbox by the time each
            // entry was queued.
            b.HasKey(x => x.EventId);
            b.HasIndex(x => x.UserId);
            b.HasIndex(x => x.CreatedAtUtc);
        });
    }
}
