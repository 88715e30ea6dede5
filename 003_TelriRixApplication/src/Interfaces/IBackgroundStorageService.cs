namespace TelriRix.Application.Interfaces;

/// <summary>Stores the media of stage backgrounds under a key.</summary>
public interface IBackgroundStorageService
{
    /// <summary>Stores the content and returns the URL it is served from.</summary>
    Task<string> UploadAsync(string key, Stream content, string contentType, CancellationToken cancellationToken = default);
    Task<(Stream Content, string? ContentType)> GetAsync(string key, CancellationToken cancellationToken = default);
    Task DeleteAsync(string key, CancellationToken cancellationToken = default);
}
