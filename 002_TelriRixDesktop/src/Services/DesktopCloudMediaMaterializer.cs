/*
 * Turns remote media references (http or https URLs, or paths starting with "api/" or "/api/")
 * into files in a per-user media folder, and remembers which local file came from which source.
 * MaterializeMediaPathAsync first asks an in-memory map, which is lazily loaded from a JSON file
 * in that same folder. On a miss it downloads through the cloud client, checks the payload type,
 * writes the bytes under a hashed file name and records the mapping. TryGetSourceUrlForLocalPath
 * answers the reverse question. All map access runs under one lock, and methods ending in "Unsafe"
 * expect that lock to be held already.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;
using TelriRix.Application.Configuration;
using TelriRix.Application.Interfaces;

namespace TelriRix.Desktop.Services;

public sealed class DesktopCloudMediaMaterializer
{
    private readonly ICloudApiClient _cloud;
    private readonly ILogger<DesktopCloudMediaMaterializer> _logger;
    /// <summary>
    /// Folder under the user profile that holds both the downloaded files and the map JSON.
    /// </summary>
    private readonly string _mediaDirectory;
    private readonly string _mapPath;
    /// <summary>
    /// Set the first time EnsureMapLoadedUnsafe runs. From then on the dictionaries are
    /// authoritative and the map file is only written, never read again.
    /// </summary>
    private bool _mapLoaded;
    /// <summary>
    /// Guards both dictionaries, _mapLoaded and the map file. Downloads and file writes of media
    /// run outside it.
    /// </summary>
    private readonly object _mapGate = new();
    /// <summary>
    /// Keys are source strings, both the caller's inputs and the server-returned URLs. They are
    /// compared case-insensitively, so two spellings of one URL that differ only in case share an
    /// entry.
    /// </summary>
    private readonly Dictionary<string, MediaMapEntry> _entriesBySource = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Reverse index from the full local path (see NormalizeLocalPath) to the source string
    /// recorded last for that file.
    /// </summary>
    private readonly Dictionary<string, string> _sourceByLocalPath = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Reading ignores property-name casing, and writing produces indented JSON.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };

    public DesktopCloudMediaMaterializer(ICloudApiClient cloud, ILogger<DesktopCloudMediaMaterializer> logger)
    {
        _cloud = cloud;
        _logger = logger;

        // BuildLocalPath rebuilds this same folder on its own, so both must change together.
        var telririxFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), AppConstants.AppDataFolderNameWithDot);
        _mediaDirectory = Path.Combine(telririxFolder, "media");
        _mapPath = Path.Combine(_mediaDirectory, "materialized-media-map.json");
    }

    /// <summary>
    /// Returns a local file path when the value is remote and could be cached, and otherwise the
    /// value as given. Failed downloads, rejected payloads and write errors are logged and also
    /// hand back the input.
    /// </summary>
    public async Task<string> MaterializeMediaPathAsync(string? value, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            // Null, empty and whitespace inputs come back unchanged.
            return value!;
        }

        // Local paths, file URIs and non-http schemes never touch the cache or the network.
        if (!IsRemoteMediaPath(value))
        {
            return value;
        }

        // A hit needs a recorded entry whose file still exists and does not start with '<'.
        if (TryGetExistingLocalPath(value, out var cachedPath))
        {
            return cachedPath;
        }

        var downloaded = await _cloud.DownloadBackgroundAsync(value, ct);
        if (downloaded is null)
        {
            _logger.LogWarning("Cloud media materialization skipped: download failed for {MediaPath}", value);
            return value;
        }

        // Always key the local file by the URL the server explicitly returned, never by the
        // caller's input.
        var resolvedSource = downloaded.SourceUrl;

        // The payload type is checked against the server's URL, not the caller's input.
        if (!IsSupportedMediaPayload(downloaded.ContentType, resolvedSource))
        {
            _logger.LogWarning(
                "Cloud media materialization skipped: unsupported response type {ContentType} for {MediaPath}",
                downloaded.ContentType,
                value);
            return value;
        }

        var extension = DetermineFileExtension(resolvedSource, downloaded.ContentType);
        // The file name is the SHA-256 of the resolved URL. The same URL therefore always lands on
        // the same file, and a repeat download overwrites it.
        var localPath = BuildLocalPath(resolvedSource, extension);

        try
        {
            Directory.CreateDirectory(_mediaDirectory);
            // Writing to a ".downloading" sibling first and then moving it means an interrupted
            // write never leaves a partial file at the path the cache would serve.
            var tempPath = localPath + ".downloading";
            await File.WriteAllBytesAsync(tempPath, downloaded.Content, ct);
            File.Move(tempPath, localPath, overwrite: true);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to materialize cloud media {MediaPath} to local cache", value);
            return value;
        }

        // Runs only after the file is in place, so the map never points at a file that was not
        // written.
        SaveMaterializedMapping(value, resolvedSource, localPath, downloaded.ContentType);
        return localPath;
    }

    /// <summary>
    /// Reverse lookup from a cached file back to its source. Both sides are compared as full paths,
    /// so relative and absolute forms of one path match. On a miss it returns false and an empty
    /// sourceUrl.
    /// </summary>
    public bool TryGetSourceUrlForLocalPath(string localPath, out string sourceUrl)
    {
        sourceUrl = string.Empty;
        if (string.IsNullOrWhiteSpace(localPath))
        {
            return false;
        }

        lock (_mapGate)
        {
            EnsureMapLoadedUnsafe();
            var normalized = NormalizeLocalPath(localPath);
            if (_sourceByLocalPath.TryGetValue(normalized, out var canonicalSource))
            {
                // After SaveMaterializedMapping this is the server-returned URL, not the caller's
                // original input.
                sourceUrl = canonicalSource;
                return true;
            }
        }

        return false;
    }

    private bool TryGetExistingLocalPath(string source, out string localPath)
    {
        localPath = string.Empty;

        lock (_mapGate)
        {
            EnsureMapLoadedUnsafe();

            if (!_entriesBySource.TryGetValue(source, out var entry))
            {
                return false;
            }

            // An entry whose file has vanished counts as a miss but stays in memory.
            // PersistMapUnsafe leaves it out the next time the map is written.
            if (string.IsNullOrWhiteSpace(entry.LocalPath) || !File.Exists(entry.LocalPath))
            {
                return false;
            }

            // A cached file starting with '<' is treated as an HTML page saved in place of media.
            // It is deleted, removed from both indexes and the map is rewritten, so the caller
            // downloads it again.
            if (IsHtmlFile(entry.LocalPath))
            {
                _logger.LogWarning("Evicting poisoned media cache entry for {Source} (file is HTML, not an image)", source);
                // A failed delete is ignored, and the entry is dropped anyway.
                try { File.Delete(entry.LocalPath); } catch { }
                _entriesBySource.Remove(source);
                _sourceByLocalPath.Remove(NormalizeLocalPath(entry.LocalPath));
                PersistMapUnsafe();
                return false;
            }

            localPath = entry.LocalPath;
            return true;
        }
    }

    /// <summary>
    /// Only the first byte decides. Empty or unreadable files count as not HTML.
    /// </summary>
    private static bool IsHtmlFile(string path)
    {
        try
        {
            using var fs = File.OpenRead(path);
            Span<byte> first = stackalloc byte[5];
            if (fs.Read(first) < 1)
            {
                return false;
            }

            return first[0] == (byte)'<';
        }
        catch
        {
            return false;
        }
    }

    private void SaveMaterializedMapping(string originalSource, string resolvedSource, string localPath, string? contentType)
    {
        // One timestamp is shared by both entries written below.
        var now = DateTime.UtcNow;
        var normalizedLocalPath = NormalizeLocalPath(localPath);

        lock (_mapGate)
        {
            EnsureMapLoadedUnsafe();
            // The order matters: the second upsert overwrites the reverse-index entry that the
            // first one set, so the local path maps back to the resolved URL.
            UpsertEntryUnsafe(originalSource, localPath, contentType, now);
            UpsertEntryUnsafe(resolvedSource, localPath, contentType, now);
            _sourceByLocalPath[normalizedLocalPath] = resolvedSource;
            PersistMapUnsafe();
        }
    }

    /// <summary>
    /// Replaces any existing entry for this source rather than merging into it, and points the
    /// file's reverse entry at this source.
    /// </summary>
    private void UpsertEntryUnsafe(string sourceUrl, string localPath, string? contentType, DateTime timestampUtc)
    {
        _entriesBySource[sourceUrl] = new MediaMapEntry
        {
            SourceUrl = sourceUrl,
            LocalPath = localPath,
            ContentType = contentType,
            LastMaterializedUtc = timestampUtc
        };

        _sourceByLocalPath[NormalizeLocalPath(localPath)] = sourceUrl;
    }

    /// <summary>
    /// The flag is set before reading, so a missing, empty or corrupt map file yields an empty map
    /// and is not retried for the life of this instance. Must be called while holding _mapGate.
    /// </summary>
    private void EnsureMapLoadedUnsafe()
    {
        if (_mapLoaded)
        {
            return;
        }

        _mapLoaded = true;
        _entriesBySource.Clear();
        _sourceByLocalPath.Clear();

        try
        {
            if (!File.Exists(_mapPath))
            {
                return;
            }

            var json = File.ReadAllText(_mapPath);
            if (string.IsNullOrWhiteSpace(json))
            {
                return;
            }

            var document = System.Text.Json.JsonSerializer.Deserialize<MediaMapDocument>(json, JsonOptions);
            if (document?.Entries is null)
            {
                return;
            }

            foreach (var entry in document.Entries)
            {
                // Entries without a source, without a path, or whose file is gone are dropped on
                // load.
                if (string.IsNullOrWhiteSpace(entry.SourceUrl)
                    || string.IsNullOrWhiteSpace(entry.LocalPath)
                    || !File.Exists(entry.LocalPath))
                {
                    continue;
                }

                _entriesBySource[entry.SourceUrl] = entry;
                _sourceByLocalPath[NormalizeLocalPath(entry.LocalPath)] = entry.SourceUrl;
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to read media materialization map at {Path}", _mapPath);
        }
    }

    /// <summary>
    /// Rewrites the whole map from memory. Only entries whose files exist are written, sorted by
    /// source so the file stays stable between writes. Failures are logged at debug level, and the
    /// in-memory state is kept.
    /// </summary>
    private void PersistMapUnsafe()
    {
        try
        {
            Directory.CreateDirectory(_mediaDirectory);
            var document = new MediaMapDocument
            {
                Entries = _entriesBySource.Values
                    .Where(e => !string.IsNullOrWhiteSpace(e.SourceUrl) && !string.IsNullOrWhiteSpace(e.LocalPath))
                    .Where(e => File.Exists(e.LocalPath))
                    .OrderBy(e => e.SourceUrl, StringComparer.OrdinalIgnoreCase)
                    .ToList()
            };

            var json = System.Text.Json.JsonSerializer.Serialize(document, JsonOptions);
            File.WriteAllText(_mapPath, json);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to persist media materialization map to {Path}", _mapPath);
        }
    }

    private static bool IsRemoteMediaPath(string value)
    {
        if (IsLocalFilePath(value))
        {
            return false;
        }

        if (value.StartsWith("/api/", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (value.StartsWith("api/", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri))
        {
            return false;
        }

        return string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
               || string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The api prefixes are tested first because a leading '/' would otherwise make
    /// Path.IsPathRooted true. Any absolute URI other than http or https counts as local.
    /// </summary>
    private static bool IsLocalFilePath(string value)
    {
        if (value.StartsWith("/api/", StringComparison.OrdinalIgnoreCase)
            || value.StartsWith("api/", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (Uri.TryCreate(value, UriKind.Absolute, out var absoluteUri))
        {
            if (absoluteUri.IsFile)
            {
                return true;
            }

            return !(string.Equals(absoluteUri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
                     || string.Equals(absoluteUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase));
        }

        // A relative value counts as local only when a file exists at that path from the current
        // directory.
        return Path.IsPathRooted(value) || File.Exists(value);
    }

    /// <summary>
    /// For example, a source hashing to "ab12..." with extension "PNG" gives
    /// "&lt;profile&gt;/&lt;app folder&gt;/media/ab12....png". An extension rejected by
    /// NormalizeExtension becomes ".bin".
    /// </summary>
    private static string BuildLocalPath(string sourceUrl, string extension)
    {
        var safeExtension = NormalizeExtension(extension) ?? ".bin";
        var sourceHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sourceUrl))).ToLowerInvariant();
        var telririxFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), AppConstants.AppDataFolderNameWithDot);
        var mediaFolder = Path.Combine(telririxFolder, "media");
        return Path.Combine(mediaFolder, sourceHash + safeExtension);
    }

    private sealed class MediaMapDocument
    {
        public List<MediaMapEntry> Entries { get; set; } = [];
    }

    private sealed class MediaMapEntry
    {
        public string SourceUrl { get; set; } = string.Empty;
        public string LocalPath { get; set; } = string.Empty;
        public string? ContentType { get; set; }
        public DateTime LastMaterializedUtc { get; set; }
    }

    /// <summary>
    /// The priority is the extension in the URL path or its "key" query parameter, then the content
    /// type, then ".bin".
    /// </summary>
    private static string DetermineFileExtension(string sourceUrl, string contentType)
    {
        var sourceExtension = TryExtractExtensionFromSource(sourceUrl);
        if (!string.IsNullOrWhiteSpace(sourceExtension))
        {
            return sourceExtension;
        }

        var contentExtension = TryMapExtensionFromContentType(contentType);
        if (!string.IsNullOrWhiteSpace(contentExtension))
        {
            return contentExtension;
        }

        return ".bin";
    }

    /// <summary>
    /// For example, "/api/files?key=bg%2Fsky.webp" has no extension in its path. The query's "key"
    /// value unescapes to "bg/sky.webp", which gives ".webp".
    /// </summary>
    private static string? TryExtractExtensionFromSource(string sourceUrl)
    {
        var rawExtension = Path.GetExtension(sourceUrl.Split('?', '#')[0]);
        var normalized = NormalizeExtension(rawExtension);
        if (!string.IsNullOrWhiteSpace(normalized))
        {
            return normalized;
        }

        if (!Uri.TryCreate(sourceUrl, UriKind.RelativeOrAbsolute, out var uri))
        {
            return null;
        }

        var query = uri.IsAbsoluteUri ? uri.Query : ExtractQuery(sourceUrl);
        if (string.IsNullOrWhiteSpace(query))
        {
            return null;
        }

        foreach (var pair in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            // Pairs without '=' are skipped. Only the first "key" parameter is considered, and if
            // its value has no usable extension the result is null.
            var parts = pair.Split('=', 2);
            if (parts.Length != 2)
            {
                continue;
            }

            var key = Uri.UnescapeDataString(parts[0]);
            if (!string.Equals(key, "key", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var value = Uri.UnescapeDataString(parts[1]);
            return NormalizeExtension(Path.GetExtension(value));
        }

        return null;
    }

    /// <summary>
    /// Returns the text from '?' onward, including the '?'. A value with no '?' or ending in '?'
    /// gives an empty string.
    /// </summary>
    private static string ExtractQuery(string value)
    {
        var queryStart = value.IndexOf('?');
        if (queryStart < 0 || queryStart >= value.Length - 1)
        {
            return string.Empty;
        }

        return value.Substring(queryStart);
    }

    /// <summary>
    /// Adds a missing dot, lowercases, and rejects anything over 12 characters including the dot.
    /// For example, "PNG" becomes ".png".
    /// </summary>
    private static string? NormalizeExtension(string? extension)
    {
        if (string.IsNullOrWhiteSpace(extension))
        {
            return null;
        }

        var normalized = extension.Trim();
        if (!normalized.StartsWith('.'))
        {
            normalized = "." + normalized;
        }

        if (normalized.Length > 12)
        {
            return null;
        }

        return normalized.ToLowerInvariant();
    }

    /// <summary>
    /// Media parameters are stripped ("image/png; q=1" becomes "image/png"). Any image or video
    /// type is accepted whatever the URL says, and text, JSON and XML types are rejected.
    /// Octet-stream, other types and a missing content type depend on the URL path's extension
    /// being in the allowed list.
    /// </summary>
    private static bool IsSupportedMediaPayload(string? contentType, string sourceUrl)
    {
        var extension = NormalizeExtension(Path.GetExtension(sourceUrl.Split('?', '#')[0]));

        if (string.IsNullOrWhiteSpace(contentType))
        {
            return IsSupportedMediaExtension(extension);
        }

        var normalizedContentType = contentType.Split(';')[0].Trim().ToLowerInvariant();

        if (normalizedContentType.StartsWith("image/", StringComparison.Ordinal)
            || normalizedContentType.StartsWith("video/", StringComparison.Ordinal))
        {
            return true;
        }

        // Some servers return binary media as generic payload.
        if (normalizedContentType == "application/octet-stream")
        {
            return IsSupportedMediaExtension(extension);
        }

        if (normalizedContentType.StartsWith("text/", StringComparison.Ordinal)
            || normalizedContentType == "application/json"
            || normalizedContentType == "application/problem+json"
            || normalizedContentType == "application/xml"
            || normalizedContentType == "text/xml")
        {
            return false;
        }

        return IsSupportedMediaExtension(extension);
    }

    /// <summary>
    /// The fixed set of image and video extensions accepted when the content type does not decide.
    /// </summary>
    private static bool IsSupportedMediaExtension(string? ext)
        => ext is ".jpg" or ".jpeg" or ".png" or ".gif" or ".webp" or ".bmp"
            or ".mp4" or ".mov" or ".webm" or ".avi" or ".mkv";

    /// <summary>
    /// Matches the whole lowercased string, so a content type carrying parameters maps to null
    /// here.
    /// </summary>
    private static string? TryMapExtensionFromContentType(string? contentType)
    {
        if (string.IsNullOrWhiteSpace(contentType))
        {
            return null;
        }

        return contentType.ToLowerInvariant() switch
        {
            "image/jpeg" => ".jpg",
            "image/jpg" => ".jpg",
            "image/png" => ".png",
            "image/gif" => ".gif",
            "image/webp" => ".webp",
            "image/bmp" => ".bmp",
            "video/mp4" => ".mp4",
            "video/quicktime" => ".mov",
            "video/webm" => ".webm",
            "video/x-msvideo" => ".avi",
            "video/x-matroska" => ".mkv",
            _ => null
        };
    }

    /// <summary>
    /// Relative paths resolve against the current directory. Strings that GetFullPath rejects are
    /// kept as they are.
    /// </summary>
    private static string NormalizeLocalPath(string value)
    {
        try
        {
            return Path.GetFullPath(value);
        }
        catch
        {
            return value;
        }
    }
}
