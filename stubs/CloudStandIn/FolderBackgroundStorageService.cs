using System.Text.RegularExpressions;
using TelriRix.Application.Interfaces;

namespace TelriRix.CloudStandIn;

/// <summary>
/// Keeps stage background media as files in a folder of the stand-in, in place of the cloud's
/// object storage. Keys look like "backgrounds/{user id}/{32 hex}.{ext}"; the URL a file is served
/// from is the root-relative "/api/backgrounds?key=…".
/// </summary>
public sealed partial class FolderBackgroundStorageService(string folder) : IBackgroundStorageService
{
    private static readonly Dictionary<string, string> ContentTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        [".jpg"] = "image/jpeg",
        [".jpeg"] = "image/jpeg",
        [".png"] = "image/png",
        [".gif"] = "image/gif",
        [".webp"] = "image/webp",
        [".bmp"] = "image/bmp",
        [".mp4"] = "video/mp4",
        [".mov"] = "video/quicktime",
        [".webm"] = "video/webm",
        [".avi"] = "video/x-msvideo",
        [".mkv"] = "video/x-matroska"
    };

    /// <summary>The file extension a stored upload gets: its own when known, else one for its type.</summary>
    public static string ExtensionFor(string? fileName, string? contentType)
    {
        var ext = Path.GetExtension(fileName ?? string.Empty).ToLowerInvariant();
        if (ContentTypes.ContainsKey(ext))
            return ext;
        return contentType?.StartsWith("video/", StringComparison.OrdinalIgnoreCase) == true ? ".mp4" : ".jpg";
    }

    public async Task<string> UploadAsync(string key, Stream content, string contentType, CancellationToken cancellationToken = default)
    {
        var path = PathFor(key);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        await using (var file = File.Create(path))
        {
            await content.CopyToAsync(file, cancellationToken);
        }

        return "/api/backgrounds?key=" + Uri.EscapeDataString(key);
    }

    public Task<(Stream Content, string? ContentType)> GetAsync(string key, CancellationToken cancellationToken = default)
    {
        var path = PathFor(key);
        if (!File.Exists(path))
            throw new FileNotFoundException("No background is stored under that key.", key);

        return Task.FromResult<(Stream, string?)>((File.OpenRead(path), ContentTypes.GetValueOrDefault(Path.GetExtension(path))));
    }

    public Task DeleteAsync(string key, CancellationToken cancellationToken = default)
    {
        File.Delete(PathFor(key));
        return Task.CompletedTask;
    }

    /// <summary>Only keys of the stand-in's own shape map to a file, so none can leave the folder.</summary>
    private string PathFor(string key)
    {
        if (!KeyPattern().IsMatch(key))
            throw new ArgumentException("Not a background storage key.", nameof(key));
        return Path.Combine(folder, key);
    }

    [GeneratedRegex(@"^backgrounds/[A-Za-z0-9-]{1,128}/[0-9a-f]{32}\.[a-z0-9]{2,5}$")]
    private static partial Regex KeyPattern();
}
