/*
 * Supplies the current user's id by falling back through three sources. First the auth service's
 * signed-in id, then "lastValidatedUserId" from the auth-guard JSON file in the profile's
 * ".telririx" folder, and finally null or the fixed "local-user" id depending on
 * RequireOnlineAuth. The file is read again on every call that reaches the fallback.
 */
using Microsoft.Extensions.Options;
using System.Text.Json;
using TelriRix.Application.Configuration;
using TelriRix.Application.Interfaces;

namespace TelriRix.Desktop.Services;

public sealed class DesktopCurrentUserService : ICurrentUserService
{
    private readonly IDesktopAuthService _authService;
    private readonly DesktopCloudOptions _cloudOptions;
    private const string LocalUserId = "local-user";
    private static readonly string AuthGuardStateFilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        ".telririx",
        "auth-guard-state.json");

    public DesktopCurrentUserService(IDesktopAuthService authService, IOptions<DesktopCloudOptions> cloudOptions)
    {
        _authService = authService;
        _cloudOptions = cloudOptions.Value;
    }

    public Task<string?> GetUserIdAsync()
    {
        if (!string.IsNullOrWhiteSpace(_authService.UserId))
        {
            return Task.FromResult<string?>(_authService.UserId);
        }

        // Auth can be transiently unavailable while desktop startup workflows
        // (setup verification, provisioning) are still settling. If cached auth
        // guard state knows the last validated user, use that id so downloader
        // can remain aligned with the account that owns transcription assets.
        var cachedValidatedUserId = TryReadLastValidatedUserId();
        if (!string.IsNullOrWhiteSpace(cachedValidatedUserId))
        {
            return Task.FromResult<string?>(cachedValidatedUserId);
        }

        // When online auth is required and neither source has an id, callers get null rather than
        // the shared local id.
        return Task.FromResult<string?>(_cloudOptions.RequireOnlineAuth ? null : LocalUserId);
    }

    /// <summary>
    /// Any read or parse error, a missing property, or a blank value gives null. A property that is
    /// not a string makes GetString throw, which is caught and also gives null.
    /// </summary>
    private static string? TryReadLastValidatedUserId()
    {
        try
        {
            if (!File.Exists(AuthGuardStateFilePath))
            {
                return null;
            }

            var raw = File.ReadAllText(AuthGuardStateFilePath);
            if (string.IsNullOrWhiteSpace(raw))
            {
                return null;
            }

            using var document = JsonDocument.Parse(raw);
            if (!document.RootElement.TryGetProperty("lastValidatedUserId", out var value))
            {
                return null;
            }

            var userId = value.GetString();
            return string.IsNullOrWhiteSpace(userId) ? null : userId;
        }
        catch
        {
            return null;
        }
    }
}
