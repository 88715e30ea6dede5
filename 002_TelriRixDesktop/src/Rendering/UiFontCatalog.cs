namespace TelriRix.Desktop.Rendering;

/// <summary>
/// Font names offered in the theme editor's font pickers.
/// </summary>
public static class UiFontCatalog
{
    /// <summary>
    /// Trims the name; a null or blank name cannot be picked.
    /// </summary>
    public static bool TryNormalizePickableFontName(string? raw, out string name)
    {
        name = raw?.Trim() ?? string.Empty;
        return name.Length > 0;
    }
}
