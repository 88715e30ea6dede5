/*
 * Export collects the user's library songs and non-built-in themes, then reads every local file
 * that a theme background points to by rooted path; a file shared by several themes is stored
 * once. SerializePackage writes the package with the same JSON options that Import reads, so a
 * package round-trips. Import parses the package and adds songs, then restores media before
 * themes, so that theme paths can be rewritten to the restored files. Both directions return
 * counts plus warnings; missing, damaged or mismatched media become warnings and never stop the
 * run.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TelriRix.Application.Configuration;
using TelriRix.Application.DTOs;
using TelriRix.Application.Interfaces;

namespace TelriRix.Desktop.Services;

/// <summary>Moves a user's songs and own stage themes, with the local media the themes use, into one package file and back.</summary>
public interface ICreativeDataBackupService
{
    Task<CreativeDataExportResult> ExportAsync(string userId, CreativeDataBackupOptions options);
    Task<CreativeDataImportResult> ImportAsync(string userId, string json, CreativeDataBackupOptions options);
}

/// <summary>
/// Exports through the song library and theme services; media files that a theme's background
/// names by local path travel inside the package as Base64 with their SHA-256, and are written to
/// the media folder again on import. Songs with the same title and artist, and themes with the
/// same name, as ones already there are skipped.
/// </summary>
public sealed class CreativeDataBackupService : ICreativeDataBackupService
{
    /// <summary>
    /// Web defaults give camelCase names on write and case-insensitive property matching on read;
    /// indented output keeps the file readable.
    /// </summary>
    private static readonly JsonSerializerOptions PackageJsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private readonly ISongLibraryService _songs;
    private readonly IStageThemeService _themes;
    private readonly ILogger<CreativeDataBackupService> _logger;
    /// <summary>
    /// Restored media are written here, under the user profile.
    /// </summary>
    private readonly string _mediaDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        AppConstants.AppDataFolderNameWithDot,
        "media");

    public CreativeDataBackupService(ISongLibraryService songs, IStageThemeService themes, ILogger<CreativeDataBackupService> logger)
    {
        _songs = songs;
        _themes = themes;
        _logger = logger;
    }

    /// <summary>
    /// Static, so a caller can write an export result's package with exactly the options that
    /// ImportAsync expects.
    /// </summary>
    public static string SerializePackage(CreativeDataPackage package) =>
        JsonSerializer.Serialize(package, PackageJsonOptions);

    public async Task<CreativeDataExportResult> ExportAsync(string userId, CreativeDataBackupOptions options)
    {
        var package = new CreativeDataPackage();
        var warnings = new List<string>();

        if (options.IncludeSongs)
            package.Songs = await _songs.GetLibraryAsync(userId);

        if (options.IncludeThemes)
        {
            package.Themes = (await _themes.GetPresetsAsync(userId)).Where(t => !t.IsBuiltIn).ToList();
            foreach (var theme in package.Themes)
            {
                foreach (var path in MediaPaths(theme.SettingsJson))
                {
                    // Deduplicates by original path, so two themes using one file embed it once.
                    // Each asset gets a fresh AssetId on every export.
                    if (package.MediaAssets.Any(a => a.OriginalPath == path))
                        continue;
                    // The theme is still exported with its old path; only its media is missing,
                    // and a warning records that.
                    if (!File.Exists(path))
                    {
                        warnings.Add($"Theme '{theme.Name}' uses {path}, which no longer exists.");
                        continue;
                    }

                    // The whole file is held in memory and then Base64-encoded, which takes 4
                    // characters for every 3 bytes: a 3 MB video becomes about 4 MB of text.
                    var bytes = await File.ReadAllBytesAsync(path);
                    package.MediaAssets.Add(new CreativeDataMediaAssetDto
                    {
                        AssetId = Guid.NewGuid().ToString("N"),
                        OriginalPath = path,
                        FileName = Path.GetFileName(path),
                        MimeType = MimeTypeOf(path),
                        Sha256 = Convert.ToHexString(SHA256.HashData(bytes)),
                        DataBase64 = Convert.ToBase64String(bytes)
                    });
                }
            }
        }

        return new CreativeDataExportResult(package, package.Songs.Count, package.Themes.Count, package.MediaAssets.Count, warnings);
    }

    public async Task<CreativeDataImportResult> ImportAsync(string userId, string json, CreativeDataBackupOptions options)
    {
        CreativeDataPackage? package;
        try
        {
            package = JsonSerializer.Deserialize<CreativeDataPackage>(json, PackageJsonOptions);
        }
        catch (JsonException ex)
        {
            // Malformed JSON surfaces as InvalidOperationException. The literal null parses
            // without error and is caught by the check that follows.
            throw new InvalidOperationException("The file is not a creative data package.", ex);
        }

        if (package is null)
            throw new InvalidOperationException("The file is not a creative data package.");

        var warnings = new List<string>();
        int songsAdded = 0, songsSkipped = 0, themesAdded = 0, themesSkipped = 0;

        if (options.IncludeSongs)
        {
            var existing = await _songs.GetLibraryAsync(userId);
            foreach (var song in package.Songs)
            {
                // Title and artist must both match after trimming, ignoring case, with null
                // treated as empty: " Amazing Grace " with no artist matches "amazing grace" with
                // an empty artist.
                if (existing.Any(s => SameText(s.Title, song.Title) && SameText(s.Artist, song.Artist)))
                {
                    songsSkipped++;
                    continue;
                }

                song.Id = Guid.Empty;
                // The saved song joins the existing list, so a second copy later in the same
                // package is skipped too. The packaged Id was cleared just before saving.
                existing.Add(await _songs.SaveAsync(userId, song));
                songsAdded++;
            }
        }

        // Maps each original path to its restored file; only assets that decode and pass the
        // checksum are added.
        var restoredPaths = new Dictionary<string, string>();
        if (options.IncludeThemes)
        {
            // Media go first because ReplaceMediaPaths needs the finished map. Assets are restored
            // even when the theme that uses them is later skipped.
            foreach (var asset in package.MediaAssets)
            {
                var restored = await RestoreMediaAsync(asset, warnings);
                if (restored is not null && asset.OriginalPath is not null)
                    restoredPaths[asset.OriginalPath] = restored;
            }

            var existing = await _themes.GetPresetsAsync(userId);
            foreach (var theme in package.Themes)
            {
                // Themes are matched by name alone, with the same trimming and case rule as songs.
                if (existing.Any(t => SameText(t.Name, theme.Name)))
                {
                    themesSkipped++;
                    continue;
                }

                theme.Id = Guid.Empty;
                // An imported theme is always stored as the user's own, never as built-in.
                theme.IsBuiltIn = false;
                theme.SettingsJson = ReplaceMediaPaths(theme.SettingsJson, restoredPaths);
                existing.Add(await _themes.SavePresetAsync(userId, theme));
                themesAdded++;
            }
        }

        _logger.LogInformation("Creative data imported: {Songs} songs, {Themes} themes, {Media} media", songsAdded, themesAdded, restoredPaths.Count);
        return new CreativeDataImportResult(songsAdded, songsSkipped, themesAdded, themesSkipped, restoredPaths.Count, warnings);
    }

    private async Task<string?> RestoreMediaAsync(CreativeDataMediaAssetDto asset, List<string> warnings)
    {
        byte[] bytes;
        try
        {
            bytes = Convert.FromBase64String(asset.DataBase64);
        }
        catch (FormatException)
        {
            warnings.Add($"Media {asset.FileName} is damaged and was not restored.");
            return null;
        }

        var hash = Convert.ToHexString(SHA256.HashData(bytes));
        // Compared ignoring case, because ToHexString writes upper-case hex and a package may hold
        // either case.
        if (!string.Equals(hash, asset.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            warnings.Add($"Media {asset.FileName} does not match its checksum and was not restored.");
            return null;
        }

        Directory.CreateDirectory(_mediaDirectory);
        // The name is the first 12 hash characters in lower case, a dash, and the packaged file
        // name with any directory removed: for example "a1b2c3d4e5f6-bg.png". Identical content
        // under the same name lands on the same file, which is kept rather than rewritten.
        var target = Path.Combine(_mediaDirectory, $"{hash[..12].ToLowerInvariant()}-{Path.GetFileName(asset.FileName)}");
        if (!File.Exists(target))
            await File.WriteAllBytesAsync(target, bytes);
        return target;
    }

    /// <summary>The local files a theme's background names (URLs are left to the cloud).</summary>
    private static IEnumerable<string> MediaPaths(string settingsJson)
    {
        // Settings that do not parse yield no media.
        if (!StageThemeContract.TryParseAndNormalize(settingsJson, out var dto, out _, out _))
            return [];

        return new[] { dto.Background.ImageUrl, dto.Background.VideoUrl }
            .Where(p => !string.IsNullOrWhiteSpace(p) && Path.IsPathRooted(p))
            .Select(p => p!)
            .Distinct();
    }

    private static string ReplaceMediaPaths(string settingsJson, IReadOnlyDictionary<string, string> restoredPaths)
    {
        // With no restored media, or settings that do not parse, the JSON is returned unchanged.
        // Otherwise it is re-serialised in normalised form even if no path matched.
        if (restoredPaths.Count == 0 || !StageThemeContract.TryParseAndNormalize(settingsJson, out var dto, out _, out _))
            return settingsJson;

        if (dto.Background.ImageUrl is { } image && restoredPaths.TryGetValue(image, out var newImage))
            dto.Background.ImageUrl = newImage;
        if (dto.Background.VideoUrl is { } video && restoredPaths.TryGetValue(video, out var newVideo))
            dto.Background.VideoUrl = newVideo;
        return StageThemeContract.Serialize(dto);
    }

    private static bool SameText(string? left, string? right) =>
        string.Equals((left ?? string.Empty).Trim(), (right ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Chosen from the extension, ignoring case; an unknown extension gets the generic binary type.
    /// </summary>
    private static string MimeTypeOf(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".gif" => "image/gif",
        ".webp" => "image/webp",
        ".mp4" => "video/mp4",
        ".mov" => "video/quicktime",
        ".webm" => "video/webm",
        _ => "application/octet-stream"
    };
}
