/*
 * Manages stage theme presets in the desktop database. Built-in presets are visible to every user,
 * and every other preset belongs to one user id. Each method opens its own context from the
 * factory and disposes it on return. Saving first validates and normalizes the settings JSON
 * through StageThemeContract. Saving and deleting both refuse built-in presets and presets of
 * other users, but a preset owned by "local-user" can be taken over by whoever saves it.
 */
using Microsoft.EntityFrameworkCore;
using TelriRix.Application.DTOs;
using TelriRix.Application.Interfaces;
using TelriRix.Domain.Entities;
using TelriRix.Infrastructure.Data;

namespace TelriRix.Infrastructure.Services;

/// <summary>
/// Desktop SQLite (<see cref="DesktopDbContext"/>) — user scoping is enforced in queries.
/// </summary>
public class DesktopStageThemeService : IStageThemeService
{
    private readonly IDbContextFactory<DesktopDbContext> _dbFactory;

    public DesktopStageThemeService(IDbContextFactory<DesktopDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    public async Task<List<StageThemePresetDto>> GetPresetsAsync(string userId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // Built-in presets come first, then the user's own, with each group in CreatedAt order.
        return await db.StageThemePresets
            .Where(p => p.IsBuiltIn || p.UserId == userId)
            .OrderBy(p => p.IsBuiltIn ? 0 : 1)
            .ThenBy(p => p.CreatedAt)
            .Select(p => new StageThemePresetDto
            {
                Id = p.Id,
                Name = p.Name,
                IsBuiltIn = p.IsBuiltIn,
                SettingsJson = p.SettingsJson
            })
            .ToListAsync();
    }

    public async Task<StageThemePresetDto?> GetPresetAsync(Guid id, string userId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // Found by key alone. The check below then hides another user's non-built-in preset by
        // returning null, the same result as a missing id.
        var p = await db.StageThemePresets.FindAsync(id);
        if (p == null)
        {
            return null;
        }

        if (!p.IsBuiltIn && !string.Equals(p.UserId, userId, StringComparison.Ordinal))
        {
            return null;
        }

        return new StageThemePresetDto
        {
            Id = p.Id,
            Name = p.Name,
            IsBuiltIn = p.IsBuiltIn,
            SettingsJson = p.SettingsJson
        };
    }

    public async Task<StageThemePresetDto> SavePresetAsync(string userId, StageThemePresetDto preset)
    {
        // Validation runs before any database work, so invalid JSON throws without opening a
        // context. The normalized JSON, not the caller's text, is what gets stored.
        if (!StageThemeContract.TryParseAndNormalize(preset.SettingsJson, out _, out var normalizedJson, out var error))
        {
            throw new InvalidOperationException($"Invalid theme preset JSON: {error}");
        }

        await using var db = await _dbFactory.CreateDbContextAsync();

        // An empty id skips the lookup. A non-empty id that isn't found falls through to the
        // insert branch and keeps that id.
        var existing = preset.Id != Guid.Empty
            ? await db.StageThemePresets.FindAsync(preset.Id)
            : null;

        if (existing != null)
        {
            var ownerIsLocal = string.Equals(existing.UserId, "local-user", StringComparison.Ordinal);
            if (existing.IsBuiltIn || (!ownerIsLocal && existing.UserId != userId))
            {
                throw new InvalidOperationException("Cannot edit built-in or another user's preset.");
            }

            // Reassigning ownership only changes anything when the preset was owned by
            // "local-user", because the check above has already rejected every other foreign
            // owner.
            existing.UserId = userId;
            existing.Name = preset.Name;
            existing.SettingsJson = normalizedJson;
        }
        else
        {
            existing = new StageThemePreset
            {
                Id = preset.Id != Guid.Empty ? preset.Id : Guid.NewGuid(),
                Name = preset.Name,
                UserId = userId,
                IsBuiltIn = false,
                SettingsJson = normalizedJson
            };
            db.StageThemePresets.Add(existing);
        }

        await db.SaveChangesAsync();

        return new StageThemePresetDto
        {
            Id = existing.Id,
            Name = existing.Name,
            IsBuiltIn = existing.IsBuiltIn,
            SettingsJson = existing.SettingsJson
        };
    }

    public async Task DeletePresetAsync(Guid id, string userId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // A missing id returns quietly. A built-in or foreign preset throws before anything is
        // removed.
        var p = await db.StageThemePresets.FindAsync(id);
        if (p != null)
        {
            var ownerIsLocal = string.Equals(p.UserId, "local-user", StringComparison.Ordinal);
            if (p.IsBuiltIn || (!ownerIsLocal && p.UserId != userId))
            {
                throw new InvalidOperationException("Cannot delete built-in or another user's preset.");
            }

            db.StageThemePresets.Remove(p);
            await db.SaveChangesAsync();
        }
    }

    public async Task<StageThemePresetDto> DuplicatePresetAsync(Guid id, string userId, string newName)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var source = await db.StageThemePresets.FindAsync(id)
            ?? throw new InvalidOperationException("Source preset not found.");

        // Copies the stored SettingsJson as it is, without validating it again. The clone is never
        // built-in, belongs to the caller, and has no Id set here, so the returned Id is read from
        // the entity after SaveChangesAsync.
        var clone = new StageThemePreset
        {
            Name = newName,
            UserId = userId,
            IsBuiltIn = false,
            SettingsJson = source.SettingsJson
        };

        db.StageThemePresets.Add(clone);
        await db.SaveChangesAsync();
        return new StageThemePresetDto
        {
            Id = clone.Id,
            Name = clone.Name,
            IsBuiltIn = clone.IsBuiltIn,
            SettingsJson = clone.SettingsJson
        };
    }
}
