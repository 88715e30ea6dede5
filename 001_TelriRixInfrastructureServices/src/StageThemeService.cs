/*
 * Manages stage theme presets. Built-in presets are visible to everyone, and every other preset
 * belongs to one user id. Each method opens its own context from the factory and disposes it
 * before returning. Reads return the built-ins plus the caller's own presets. Writes refuse to
 * change built-ins or presets owned by another user. Saved settings are validated and normalized
 * before any database work. Results are returned as StageThemePresetDto copies, not as entities.
 */
using Microsoft.EntityFrameworkCore;
using TelriRix.Application.DTOs;
using TelriRix.Application.Interfaces;
using TelriRix.Domain.Entities;
using TelriRix.Infrastructure.Data;

namespace TelriRix.Infrastructure.Services;

public class StageThemeService : IStageThemeService
{
    private readonly IDbContextFactory<TelriRixDbContext> _dbFactory;

    public StageThemeService(IDbContextFactory<TelriRixDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    /// <summary>
    /// Returns an empty list when there are no built-ins and the user owns none. Within each group,
    /// presets come oldest first by CreatedAt, and the filter and projection run inside the
    /// database query.
    /// </summary>
    public async Task<List<StageThemePresetDto>> GetPresetsAsync(string userId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();

        // Load built-ins and this user's own presets
        var list = await db.StageThemePresets
            .Where(p => p.IsBuiltIn || p.UserId == userId)
            .OrderBy(p => p.IsBuiltIn ? 0 : 1) // Built-ins first
            .ThenBy(p => p.CreatedAt)
            .Select(p => new StageThemePresetDto
            {
                Id = p.Id,
                Name = p.Name,
                IsBuiltIn = p.IsBuiltIn,
                SettingsJson = p.SettingsJson
            })
            .ToListAsync();

        return list;
    }

    public async Task<StageThemePresetDto?> GetPresetAsync(Guid id, string userId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var preset = await db.StageThemePresets.FindAsync(id);
        // A missing id and a preset owned by another user both yield null, so callers cannot tell
        // the two cases apart.
        if (preset == null) return null;

        // Check ownership/visibility
        if (!preset.IsBuiltIn && !string.Equals(preset.UserId, userId, StringComparison.Ordinal))
            return null;

        return new StageThemePresetDto
        {
            Id = preset.Id,
            Name = preset.Name,
            IsBuiltIn = preset.IsBuiltIn,
            SettingsJson = preset.SettingsJson
        };
    }

    public async Task<StageThemePresetDto> SavePresetAsync(string userId, StageThemePresetDto preset)
    {
        // Validation runs before a context is opened, so invalid input writes nothing and the
        // parser's message is carried in the exception. Only the normalized JSON is stored, never
        // the raw input.
        if (!StageThemeContract.TryParseAndNormalize(preset.SettingsJson, out var normalizedTheme, out var normJson, out var parseErr))
            throw new InvalidOperationException("Invalid theme preset JSON: " + parseErr);
        await using var db = await _dbFactory.CreateDbContextAsync();
        
        // Find existing preset by ID
        var existing = preset.Id != Guid.Empty 
            ? await db.StageThemePresets.FindAsync(preset.Id) 
            : null;

        // A non-empty id that matches no row falls to the create branch and keeps the caller's id.
        // Guid.Empty gets a fresh Guid instead.
        if (existing != null)
        {
            // Update
            if (existing.IsBuiltIn || existing.UserId != userId)
                throw new InvalidOperationException("Cannot edit built-in or another user's preset.");

            // Only Name and SettingsJson change here; the owner and the built-in flag stay as
            // stored.
            existing.Name = preset.Name;
            existing.SettingsJson = normJson;
        }
        else
        {
            // Create new
            var entity = new StageThemePreset
            {
                Id = preset.Id != Guid.Empty ? preset.Id : Guid.NewGuid(),
                Name = preset.Name,
                UserId = userId,
                IsBuiltIn = false,
                SettingsJson = normJson
            };
            db.StageThemePresets.Add(entity);
            // Reusing existing lets the mapping below serve both branches, so the returned DTO
            // reflects the values just saved.
            existing = entity;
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
        var preset = await db.StageThemePresets.FindAsync(id);
        // Deleting an id that does not exist returns quietly, but a built-in or another user's
        // preset throws.
        if (preset == null) return;

        if (preset.IsBuiltIn || preset.UserId != userId)
            throw new InvalidOperationException("Cannot delete built-in or another user's preset.");

        db.StageThemePresets.Remove(preset);
        await db.SaveChangesAsync();
    }

    public async Task<StageThemePresetDto> DuplicatePresetAsync(Guid id, string userId, string newName)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var source = await db.StageThemePresets.FindAsync(id) 
                     ?? throw new InvalidOperationException("Source preset not found.");

        // This uses the same message as the missing case, so another user's private preset is
        // reported as not found.
        if (!source.IsBuiltIn && !string.Equals(source.UserId, userId, StringComparison.Ordinal))
            throw new InvalidOperationException("Source preset not found.");

        // The settings are copied as stored, without being normalized again. The copy is always a
        // non-built-in preset owned by the caller.
        var clone = new StageThemePreset
        {
            Name = newName,
            UserId = userId, // Newly belongs to current user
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
