namespace TelriRix.Application.DTOs;

public class StageThemePresetDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";

    /// <summary>
    /// Raw JSON exactly as in DB. Application serializer will later normalize to StageThemeDefinition.
    /// </summary>
    public string SettingsJson { get; set; } = "{}";

    public bool IsBuiltIn { get; set; }
    public bool IsFavorite { get; set; }
    public bool IsEditorActive { get; set; }
    public bool IsAssignedToVerse { get; set; }
    public bool IsAssignedToQuote { get; set; }
    public bool IsAssignedToLyrics { get; set; }
}
