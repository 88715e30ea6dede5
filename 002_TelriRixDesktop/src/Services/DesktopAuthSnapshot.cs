namespace TelriRix.Desktop.Services;

/// <summary>The signed-in account's tokens as the token stores keep them (format version 2).</summary>
public sealed class DesktopAuthSnapshot
{
    public int Version { get; set; } = 2;
    public string AccessToken { get; set; } = string.Empty;
    public string RefreshToken { get; set; } = string.Empty;
    public DateTime AccessTokenExpiresAtUtc { get; set; }
    public string UserId { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string DeviceId { get; set; } = string.Empty;

    /// <summary>True when it holds a user and a token that can be used or refreshed.</summary>
    public bool IsValid() =>
        !string.IsNullOrWhiteSpace(UserId)
        && (!string.IsNullOrWhiteSpace(RefreshToken)
            || (!string.IsNullOrWhiteSpace(AccessToken) && AccessTokenExpiresAtUtc > DateTime.UtcNow));
}
