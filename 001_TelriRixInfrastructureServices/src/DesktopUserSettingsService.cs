/*
 * Stores each user's settings as one JSON string in a key-value settings table, under a key made
 * of a fixed prefix plus the user id. Each call creates and disposes its own context from the
 * factory, so calls share no tracked entities. Reads give null when no row exists or its JSON
 * cannot be parsed, and the bible-version save reads, changes one field and writes the whole
 * object back.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using TelriRix.Application.DTOs;
using TelriRix.Application.Interfaces;
using TelriRix.Domain.Entities;
using TelriRix.Infrastructure.Data;

namespace TelriRix.Infrastructure.Services;

/// <summary>
/// Desktop-only implementation of IUserSettingsService.
/// Stores settings as JSON in the system settings table using the key
/// <c>user-settings:{userId}</c>.
/// </summary>
public class DesktopUserSettingsService : IUserSettingsService
{
    private const string SettingsKeyPrefix = "user-settings:";

    /// <summary>
    /// One shared instance serves both reading and writing; case-insensitive matching lets stored
    /// property names load whatever their casing.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions =
        new() { PropertyNameCaseInsensitive = true };

    private readonly IDbContextFactory<DesktopDbContext> _dbFactory;

    public DesktopUserSettingsService(IDbContextFactory<DesktopDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    public async Task<UserSettingsDto?> GetSettingsAsync(
        string userId,
        CancellationToken ct = default)
    {
        using var ctx = await _dbFactory.CreateDbContextAsync(ct);
        var key = SettingsKeyPrefix + userId;
        var entry = await ctx.SystemSettings.FindAsync([key], ct);
        // Covers both a missing row and a row whose value is null.
        if (entry?.Value is null) return null;

        try
        {
            return JsonSerializer.Deserialize<UserSettingsDto>(entry.Value, JsonOptions);
        }
        catch
        {
            // Unparseable JSON is treated like missing settings rather than surfacing an
            // exception.
            return null;
        }
    }

    public async Task SaveSettingsAsync(
        string userId,
        UserSettingsDto settings,
        CancellationToken ct = default)
    {
        using var ctx = await _dbFactory.CreateDbContextAsync(ct);
        var key = SettingsKeyPrefix + userId;
        var entry = await ctx.SystemSettings.FindAsync([key], ct);
        var json = JsonSerializer.Serialize(settings, JsonOptions);

        // The lookup decides between inserting a new row and updating the tracked one.
        if (entry is null)
        {
            ctx.SystemSettings.Add(new SystemSetting { Key = key, Value = json });
        }
        else
        {
            entry.Value = json;
        }

        await ctx.SaveChangesAsync(ct);
    }

    public async Task SaveBibleVersionIdAsync(
        string userId,
        string bibleVersionId,
        CancellationToken ct = default)
    {
        // If nothing readable is stored, a fresh DTO is used, so every other field is saved with
        // its default value.
        var settings = await GetSettingsAsync(userId, ct) ?? new UserSettingsDto();
        settings.BibleVersionId = bibleVersionId;
        await SaveSettingsAsync(userId, settings, ct);
    }

    /// <summary>
    /// Settings are read from the database on each call and nothing is cached, so this has nothing
    /// to clear.
    /// </summary>
    public void ResetUserCache() { }
}
