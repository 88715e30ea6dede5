/*
 * Declares data shapes for creative-data sharing: a downloaded media payload with its source URL,
 * backup selection flags that both default to on, and an export result holding the package,
 * per-category counts and warnings.
 */
using TelriRix.Application.DTOs;

namespace TelriRix.Desktop.Services;

public sealed record CloudMediaDownloadResult(
    byte[] Content,
    string? ContentType,
    string SourceUrl);

public sealed class CreativeDataBackupOptions
{
    public bool IncludeSongs { get; init; } = true;
    public bool IncludeThemes { get; init; } = true;

    /// <summary>
    /// False only when both songs and themes are excluded.
    /// </summary>
    public bool HasAnySelection => IncludeSongs || IncludeThemes;
}

public sealed record CreativeDataExportResult(
    CreativeDataPackage Package,
    int SongsCount,
    int ThemesCount,
    int MediaAssetsCount,
    IReadOnlyList<string> Warnings);
