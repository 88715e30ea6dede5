using TelriRix.Domain.Entities;

namespace TelriRix.Infrastructure.Data;

/// <summary>A usage event waiting in the desktop's outbox for the cloud.</summary>
public class DesktopUsageSyncOperation
{
    public Guid EventId { get; set; }
    public string UserId { get; set; } = string.Empty;
    public UsageType Type { get; set; }
    public double Quantity { get; set; }
    public DateTime TimestampUtc { get; set; }
    public string? Metadata { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public int AttemptCount { get; set; }
    public DateTime? LastAttemptAtUtc { get; set; }
    public string? LastError { get; set; }
}

/// <summary>A song change ("upsert" or "delete") waiting to be replayed on the cloud.</summary>
public class DesktopSongSyncOperation
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string UserId { get; set; } = string.Empty;
    public string OperationType { get; set; } = string.Empty;
    public Guid SongId { get; set; }
    public string? PayloadJson { get; set; }
    public DateTime CreatedAtUtc { get; set; }
}
