/*
 * Maps the cloud entities onto tables next to the Identity tables. For each entity it sets an
 * explicit table name, length caps on string columns, jsonb columns for JSON text, and indexes.
 * The unique indexes enforce one billing customer and one entitlement snapshot per user, one
 * device row per account and device id, and one record per token hash. Any change to lengths, keys
 * or indexes changes the schema, so the model and its migrations must move together.
 */
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using TelriRix.Domain.Entities;

namespace TelriRix.Infrastructure.Data;

/// <summary>
/// The cloud's PostgreSQL database: accounts (ASP.NET Identity), sessions, songs, themes, usage,
/// billing and desktop devices. The model matches Migrations/TelriRixDbContextModelSnapshot.cs.
/// </summary>
public class TelriRixDbContext : IdentityDbContext<ApplicationUser>
{
    public TelriRixDbContext(DbContextOptions<TelriRixDbContext> options) : base(options)
    {
    }

    public DbSet<Session> Sessions => Set<Session>();
    public DbSet<UsageRecord> UsageRecords => Set<UsageRecord>();
    public DbSet<Song> Songs => Set<Song>();
    public DbSet<StageThemePreset> StageThemePresets => Set<StageThemePreset>();
    public DbSet<SystemSetting> SystemSettings => Set<SystemSetting>();
    public DbSet<BillingSubscription> BillingSubscriptions => Set<BillingSubscription>();
    public DbSet<BillingCustomer> BillingCustomers => Set<BillingCustomer>();
    public DbSet<BillingAuditEvent> BillingAuditEvents => Set<BillingAuditEvent>();
    public DbSet<EntitlementSnapshot> EntitlementSnapshots => Set<EntitlementSnapshot>();
    public DbSet<DesktopDevice> DesktopDevices => Set<DesktopDevice>();
    public DbSet<DesktopAuthSession> DesktopAuthSessions => Set<DesktopAuthSession>();
    public DbSet<DesktopBrowserAuthRequest> DesktopBrowserAuthRequests => Set<DesktopBrowserAuthRequest>();
    public DbSet<DesktopRefreshTokenRecord> DesktopRefreshTokens => Set<DesktopRefreshTokenRecord>();
    public DbSet<TrustedRemoteDevice> TrustedRemoteDevices => Set<TrustedRemoteDevice>();

    protected override void OnModelCreating(ModelBuilder builder)
    {
        // Must come first: the base class configures the Identity user, role and claim entities,
        // and skipping it leaves those entities without keys.
        base.OnModelCreating(builder);

        builder.Entity<BillingAuditEvent>(b =>
        {
            b.ToTable("BillingAuditEvents");
            // A jsonb column makes the database reject text that is not valid JSON.
            b.Property(x => x.DetailsJson).HasColumnType("jsonb");
            b.Property(x => x.EventType).HasMaxLength(128);
            b.Property(x => x.StripeEventId).HasMaxLength(128);
            b.Property(x => x.UserId).HasMaxLength(128);
            // This index is not unique, so several audit rows may share one external event id.
            b.HasIndex(x => x.StripeEventId);
            b.HasIndex(x => x.UserId);
        });

        builder.Entity<BillingCustomer>(b =>
        {
            b.ToTable("BillingCustomers");
            b.Property(x => x.StripeCustomerId).HasMaxLength(128);
            b.Property(x => x.UserId).HasMaxLength(128);
            // Both indexes are unique: a user has at most one customer row, and each external
            // customer id belongs to one user.
            b.HasIndex(x => x.StripeCustomerId).IsUnique();
            b.HasIndex(x => x.UserId).IsUnique();
        });

        builder.Entity<BillingSubscription>(b =>
        {
            b.ToTable("BillingSubscriptions");
            b.Property(x => x.PlanCode).HasMaxLength(32);
            b.Property(x => x.Status).HasMaxLength(64);
            b.Property(x => x.StripeSubscriptionId).HasMaxLength(128);
            b.Property(x => x.UserId).HasMaxLength(128);
            // Subscription ids are unique, but UserId is only indexed, so a user can hold several
            // subscription rows.
            b.HasIndex(x => x.StripeSubscriptionId).IsUnique();
            b.HasIndex(x => x.UserId);
        });

        builder.Entity<EntitlementSnapshot>(b =>
        {
            b.ToTable("EntitlementSnapshots");
            b.Property(x => x.EnforcementMode).HasMaxLength(16);
            b.Property(x => x.PlanCode).HasMaxLength(32);
            b.Property(x => x.Source).HasMaxLength(32);
            b.Property(x => x.Status).HasMaxLength(64);
            b.Property(x => x.UserId).HasMaxLength(128);
            b.Property(x => x.LimitsJson).HasColumnType("jsonb");
            b.Property(x => x.UsedJson).HasColumnType("jsonb");
            b.Property(x => x.RemainingJson).HasColumnType("jsonb");
            // One snapshot per user, so a second insert for the same user fails and an existing
            // row has to be updated instead.
            b.HasIndex(x => x.UserId).IsUnique();
        });

        builder.Entity<Session>(b =>
        {
            b.ToTable("Sessions");
            // Stores the transcript and the staged and pending item lists as jsonb.
            b.Property(x => x.TranscriptJson).HasColumnType("jsonb");
            b.Property(x => x.StagedVersesJson).HasColumnType("jsonb");
            b.Property(x => x.StagedQuotesJson).HasColumnType("jsonb");
            b.Property(x => x.PendingItemsJson).HasColumnType("jsonb");
            b.HasIndex(x => x.StartedAt);
            b.HasIndex(x => x.UserId);
        });

        builder.Entity<Song>(b =>
        {
            b.ToTable("Songs");
            b.Property(x => x.SectionsJson).HasColumnType("jsonb");
            b.Property(x => x.LyricsDisplayMode).HasMaxLength(16);
            b.HasIndex(x => x.UserId);
        });

        builder.Entity<StageThemePreset>(b =>
        {
            b.ToTable("StageThemePresets");
            b.Property(x => x.SettingsJson).HasColumnType("jsonb");
            // The composite index serves lookups by user alone, and by user together with the
            // built-in flag.
            b.HasIndex(x => new { x.UserId, x.IsBuiltIn });
        });

        builder.Entity<SystemSetting>(b =>
        {
            b.ToTable("SystemSettings");
            // Keyed by the Key string, as in the desktop store.
            b.HasKey(x => x.Key);
        });

        // Only the table name is set; columns and keys follow convention.
        builder.Entity<UsageRecord>(b => b.ToTable("UsageRecords"));

        builder.Entity<DesktopAuthSession>(b =>
        {
            b.ToTable("DesktopAuthSessions");
            b.Property(x => x.DeviceId).HasMaxLength(128);
            b.Property(x => x.RevocationReason).HasMaxLength(128);
            b.Property(x => x.Status).HasMaxLength(32);
            b.Property(x => x.UserId).HasMaxLength(128);
            b.HasIndex(x => x.CreatedAtUtc);
            // Column order matters: the index serves queries by user, by user and device, or by
            // all three, but not by device alone.
            b.HasIndex(x => new { x.UserId, x.DeviceId, x.Status });
        });

        builder.Entity<DesktopBrowserAuthRequest>(b =>
        {
            b.ToTable("DesktopBrowserAuthRequests");
            b.Property(x => x.CodeChallenge).HasMaxLength(256);
            b.Property(x => x.CodeChallengeMethod).HasMaxLength(16);
            b.Property(x => x.DeviceId).HasMaxLength(128);
            b.Property(x => x.DeviceName).HasMaxLength(256);
            b.Property(x => x.RequestId).HasMaxLength(64);
            b.Property(x => x.Status).HasMaxLength(32);
            b.Property(x => x.UserId).HasMaxLength(128);
            // Each request id resolves to at most one row. The Status and ExpiresAtUtc index
            // supports finding requests by state and expiry.
            b.HasIndex(x => x.RequestId).IsUnique();
            b.HasIndex(x => new { x.Status, x.ExpiresAtUtc });
        });

        builder.Entity<DesktopDevice>(b =>
        {
            b.ToTable("DesktopDevices");
            b.Property(x => x.DeviceId).HasMaxLength(128);
            b.Property(x => x.DisplayName).HasMaxLength(256);
            b.Property(x => x.RevocationReason).HasMaxLength(128);
            b.Property(x => x.Status).HasMaxLength(32);
            b.Property(x => x.UserId).HasMaxLength(128);
            // One row per account and device id; the same device id may still appear under
            // different accounts.
            b.HasIndex(x => new { x.UserId, x.DeviceId }).IsUnique();
            b.HasIndex(x => new { x.UserId, x.Status });
        });

        builder.Entity<DesktopRefreshTokenRecord>(b =>
        {
            b.ToTable("DesktopRefreshTokens");
            b.Property(x => x.DeviceId).HasMaxLength(128);
            b.Property(x => x.RotationParentHash).HasMaxLength(128);
            b.Property(x => x.Status).HasMaxLength(32);
            b.Property(x => x.TokenHash).HasMaxLength(128);
            b.Property(x => x.UserId).HasMaxLength(128);
            // Supports range queries on token expiry.
            b.HasIndex(x => x.ExpiresAtUtc);
            // A hash maps to at most one token record. The family index finds the tokens of one
            // rotation family by status.
            b.HasIndex(x => x.TokenHash).IsUnique();
            b.HasIndex(x => new { x.FamilyId, x.Status });
            b.HasIndex(x => new { x.UserId, x.DeviceId, x.Status });
        });

        builder.Entity<TrustedRemoteDevice>(b =>
        {
            b.ToTable("TrustedRemoteDevices");
            b.Property(x => x.DisplayName).HasMaxLength(256);
            b.Property(x => x.RevocationReason).HasMaxLength(128);
            b.Property(x => x.Status).HasMaxLength(32);
            b.Property(x => x.TokenHash).HasMaxLength(128);
            b.Property(x => x.UserAgent).HasMaxLength(512);
            b.Property(x => x.UserId).HasMaxLength(128);
            // Unique, so a presented token hash identifies at most one trusted device.
            b.HasIndex(x => x.TokenHash).IsUnique();
            b.HasIndex(x => new { x.UserId, x.Status });
        });
    }
}
