using System;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using TelriRix.Infrastructure.Data;
using TelriRix.Application.Interfaces;
using TelriRix.Domain.Entities;
using TelriRix.Application.DTOs;
using System.Text.Json;

// ──────────────────────────────────────────────────
// Maintenance Mode & Broadcast Service
// WHAT: Holds the current maintenance & broadcast state
//       and persists changes to the database.
// WHY: Any service needs to check whether the system
//      is in maintenance mode or has an active announcement.
// HOW: Reads initial state from DB on startup, writes back on changes.
// ──────────────────────────────────────────────────

namespace TelriRix.Infrastructure.Services;

/// <summary>
/// Keeps maintenance and broadcast state in memory for fast reads and mirrors every change to the
/// settings table.
/// </summary>
public class MaintenanceModeService : IMaintenanceModeService
{
    private readonly IDbContextFactory<TelriRixDbContext> _dbFactory;

    private const string EnabledKey = "MaintenanceModeEnabled";
    private const string MessageKey = "MaintenanceMessage";
    private const string BroadcastKey = "ActiveBroadcastAnnouncement";
    private const string DefaultMessage = "We are currently performing maintenance. Please check back soon.";

    /// <summary>
    /// Marked volatile so request threads always see the latest enabled flag without locking.
    /// </summary>
    private volatile bool _isEnabled;
    private string _message = DefaultMessage;
    private DesktopAnnouncementDto? _activeAnnouncement;

    public bool IsEnabled => _isEnabled;
    public string MaintenanceMessage => _message;
    public string? BroadcastTitle => _activeAnnouncement?.Title;
    public string? BroadcastMessage => _activeAnnouncement?.Message;
    public DesktopAnnouncementDto? ActiveAnnouncement => _activeAnnouncement;

    public MaintenanceModeService(IDbContextFactory<TelriRixDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    public async Task InitializeAsync()
    {
        using var db = await _dbFactory.CreateDbContextAsync();

        // WHAT: Load persisted maintenance state from DB on service startup.
        // WHY: The service must recover state after restart.
        //      This ensures maintenance mode persists across deployments and restarts.
        var enabledSetting = await db.SystemSettings.FindAsync(EnabledKey);
        var messageSetting = await db.SystemSettings.FindAsync(MessageKey);
        var broadcastSetting = await db.SystemSettings.FindAsync(BroadcastKey);

        // Only the exact string "true" enables maintenance; a missing row or any other value
        // leaves it off.
        _isEnabled = enabledSetting?.Value == "true";

        // A blank stored message keeps the default, so there is always a readable message.
        if (!string.IsNullOrWhiteSpace(messageSetting?.Value))
        {
            _message = messageSetting.Value;
        }

        // A malformed or incomplete stored announcement loads as no announcement instead of
        // failing startup.
        _activeAnnouncement = DeserializeAnnouncement(broadcastSetting?.Value);
    }

    public async Task EnableAsync(string? message = null)
    {
        _isEnabled = true;
        // Enabling without a message keeps the previous one instead of clearing it.
        if (!string.IsNullOrWhiteSpace(message))
        {
            _message = message;
        }
        await PersistAsync();
    }

    public async Task DisableAsync()
    {
        _isEnabled = false;
        await PersistAsync();
    }

    public async Task UpdateMessageAsync(string message)
    {
        _message = message;
        await PersistAsync();
    }

    public async Task SetBroadcastAsync(string title, string message)
    {
        // Each broadcast gets a new Id, so clients can tell a replaced announcement from the one
        // they already showed.
        _activeAnnouncement = new DesktopAnnouncementDto
        {
            Id = Guid.NewGuid(),
            Title = title,
            Message = message,
            CreatedAtUtc = DateTime.UtcNow
        };

        using var db = await _dbFactory.CreateDbContextAsync();
        // Broadcast state is written on its own, so changing it never touches the maintenance
        // rows.
        await UpsertSettingAsync(db, BroadcastKey, JsonSerializer.Serialize(_activeAnnouncement, JsonOptions));
        await db.SaveChangesAsync();
    }

    public async Task ClearBroadcastAsync()
    {
        _activeAnnouncement = null;

        using var db = await _dbFactory.CreateDbContextAsync();
        // Deletes the row instead of storing an empty value; startup treats a missing row as no
        // announcement.
        var setting = await db.SystemSettings.FindAsync(BroadcastKey);
        if (setting != null)
        {
            db.SystemSettings.Remove(setting);
            await db.SaveChangesAsync();
        }
    }

    private async Task PersistAsync()
    {
        // WHAT: Write current maintenance state back to the DB so it survives restarts.
        // WHY: Without persistence, a server restart would silently clear maintenance mode,
        //      exposing worshippers to a broken system mid-deployment.
        using var db = await _dbFactory.CreateDbContextAsync();

        // Both keys are always written together so the stored flag and message stay in step.
        await UpsertSettingAsync(db, EnabledKey, _isEnabled ? "true" : "false");
        await UpsertSettingAsync(db, MessageKey, _message);

        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Stages an insert or update on the given context; nothing is saved until the caller calls
    /// SaveChangesAsync.
    /// </summary>
    private static async Task UpsertSettingAsync(TelriRixDbContext db, string key, string value)
    {
        var existing = await db.SystemSettings.FindAsync(key);
        if (existing == null)
        {
            db.SystemSettings.Add(new SystemSetting { Key = key, Value = value });
            return;
        }

        existing.Value = value;
    }

    private static DesktopAnnouncementDto? DeserializeAnnouncement(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        try
        {
            var announcement = JsonSerializer.Deserialize<DesktopAnnouncementDto>(value, JsonOptions);
            // Rejects announcements with an empty Id, title or message so a partial record is
            // never shown.
            return announcement is null || announcement.Id == Guid.Empty || string.IsNullOrWhiteSpace(announcement.Title)
                || string.IsNullOrWhiteSpace(announcement.Message)
                ? null
                : announcement;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Web defaults use camelCase names, and the same options must be used for writing and reading
    /// the stored JSON.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
}
