namespace TelriRix.Domain.Entities;

/// <summary>A stage theme: built in, or owned by a user.</summary>
public class StageThemePreset
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? UserId { get; set; }
    public bool IsBuiltIn { get; set; }
    public string SettingsJson { get; set; } = "{}";
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
