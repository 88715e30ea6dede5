/*
 * Manages stage theme presets: listing, fetching, saving, deleting and duplicating them under a
 * new name. Every method takes a user ID, and single-preset fetch and duplicate may return null.
 */
using TelriRix.Application.DTOs;

namespace TelriRix.Application.Interfaces;

public interface IStageThemeService
{
    Task<List<StageThemePresetDto>> GetPresetsAsync(string userId);
    Task<StageThemePresetDto?> GetPresetAsync(Guid id, string userId);
    Task<StageThemePresetDto> SavePresetAsync(string userId, StageThemePresetDto preset);
    Task DeletePresetAsync(Guid id, string userId);
    Task<StageThemePresetDto?> DuplicatePresetAsync(Guid id, string userId, string newName);
}
