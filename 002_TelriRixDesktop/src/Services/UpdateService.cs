/*
 * Checks for, downloads and applies application updates through a Velopack UpdateManager that
 * reads a web feed, with the URL and channel taken from DesktopUpdateOptions. A check caches the
 * UpdateInfo it finds, and a later download reuses it instead of querying again. Check and
 * download share one semaphore so they never overlap, and both turn exceptions into a Failed or
 * SkippedNotInstalled result instead of throwing. A finished download raises UpdateReady with the
 * version, and ApplyUpdatesAndRestart hands over to the manager and only logs a failure.
 */
using Microsoft.Extensions.Logging;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using Velopack;
using Velopack.Sources;
using TelriRix.Application.Configuration;
using TelriRix.Application.Interfaces;

namespace TelriRix.Desktop.Services;

/// <summary>What an update check or download found.</summary>
public enum UpdateCheckStatus
{
    UpToDate,
    UpdateAvailable,
    UpdateDownloaded,
    SkippedNotInstalled,
    Failed
}

/// <summary>
/// Version is set for UpdateAvailable and UpdateDownloaded. ErrorMessage and HttpStatusCode are set
/// only for Failed, and the status code only when the exception was an HttpRequestException
/// carrying one.
/// </summary>
public sealed record UpdateCheckResult(
    UpdateCheckStatus Status,
    string? Version = null,
    string? ErrorMessage = null,
    int? HttpStatusCode = null);

public sealed class UpdateService : IDesktopUpdateService
{
    private readonly ILogger<UpdateService> _logger;
    private readonly UpdateManager _updateManager;
    /// <summary>
    /// Serialises check and download so two operations never read and replace _availableUpdate at
    /// once.
    /// </summary>
    private readonly SemaphoreSlim _updateOperationLock = new(1, 1);
    private readonly string _updateUrl;
    private readonly string? _channel;
    /// <summary>
    /// Set by a check or download; cleared only when a check finds nothing.
    /// </summary>
    private UpdateInfo? _availableUpdate;

    public event EventHandler<string>? UpdateReady;

    public UpdateService(ILogger<UpdateService> logger, DesktopUpdateOptions options)
    {
        _logger = logger;
        // The channel is resolved first because the URL may gain a channel path segment from it.
        _channel = ResolveChannel(options);
        _updateUrl = ResolveUpdateUrl(options, _channel);

        var updateOptions = new UpdateOptions
        {
            ExplicitChannel = _channel
        };

        // The feed's downloader is given the configured authorization header and access client id
        // and secret.
        var source = new SimpleWebSource(_updateUrl, new AuthenticatedFileDownloader(
            options.AuthorizationHeader,
            options.CfAccessClientId,
            options.CfAccessClientSecret));
        _updateManager = new UpdateManager(
            source,
            updateOptions);

        _logger.LogInformation("Update manager initialized. Url={UpdateUrl}, Channel={Channel}", _updateUrl, _channel ?? "<default>");
    }

    public async Task<UpdateCheckResult> CheckForUpdateAvailabilityAsync()
    {
        await _updateOperationLock.WaitAsync();
        try
        {
            var update = await _updateManager.CheckForUpdatesAsync();
            if (update is null)
            {
                _availableUpdate = null;
                _logger.LogInformation("No updates available");
                return new UpdateCheckResult(UpdateCheckStatus.UpToDate);
            }

            var version = update.TargetFullRelease.Version.ToString();
            _availableUpdate = update;

            _logger.LogInformation("Update available: {Version}", version);
            return new UpdateCheckResult(UpdateCheckStatus.UpdateAvailable, version);
        }
        catch (Exception ex)
        {
            return BuildFailureResult(ex, "Update check failed");
        }
        finally
        {
            _updateOperationLock.Release();
        }
    }

    public async Task<UpdateCheckResult> DownloadAvailableUpdateAsync()
    {
        await _updateOperationLock.WaitAsync();
        try
        {
            // Reuses the update cached by the last check and queries only when none is cached, so
            // a cached update is downloaded without rechecking.
            var update = _availableUpdate ?? await _updateManager.CheckForUpdatesAsync();
            if (update is null)
            {
                _logger.LogInformation("No update available to download");
                return new UpdateCheckResult(UpdateCheckStatus.UpToDate);
            }

            var versionString = update.TargetFullRelease.Version.ToString();
            _availableUpdate = update;

            await _updateManager.DownloadUpdatesAsync(update);

            _logger.LogInformation("Update downloaded — will apply on next restart");
            // UpdateReady is raised while the operation lock is still held.
            UpdateReady?.Invoke(this, versionString);
            return new UpdateCheckResult(UpdateCheckStatus.UpdateDownloaded, versionString);
        }
        catch (Exception ex)
        {
            return BuildFailureResult(ex, "Update download failed");
        }
        finally
        {
            _updateOperationLock.Release();
        }
    }

    public void ApplyUpdatesAndRestart()
    {
        try
        {
            _updateManager.ApplyUpdatesAndRestart(null!);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to apply update");
        }
    }

    /// <summary>
    /// An explicit Channel wins after trimming. Otherwise, when PreferPlatformChannel is set, the
    /// OS and process architecture pick one, e.g. macOS on Arm64 gives "osx-arm64". null leaves the
    /// manager's default channel.
    /// </summary>
    private static string? ResolveChannel(DesktopUpdateOptions options)
    {
        if (!string.IsNullOrWhiteSpace(options.Channel))
        {
            return options.Channel.Trim();
        }

        if (!options.PreferPlatformChannel)
        {
            return null;
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            return RuntimeInformation.ProcessArchitecture switch
            {
                Architecture.X64 => "osx-x64",
                Architecture.Arm64 => "osx-arm64",
                _ => "osx"
            };
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            return "linux";
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return "win";
        }

        return null;
    }

    /// <summary>
    /// Only the two architecture-specific macOS channels add a segment. For example, Url "base/"
    /// with channel "osx-x64" becomes "base/osx-x64", while "base/osx-x64" is kept as it is.
    /// </summary>
    private static string ResolveUpdateUrl(DesktopUpdateOptions options, string? channel)
    {
        var normalized = options.Url.TrimEnd('/');
        if (IsArchitectureSpecificMacChannel(channel) && !EndsWithPathSegment(normalized, channel!))
        {
            return normalized + "/" + channel;
        }

        return normalized;
    }

    private static bool IsArchitectureSpecificMacChannel(string? channel)
    {
        return string.Equals(channel, "osx-arm64", StringComparison.OrdinalIgnoreCase)
            || string.Equals(channel, "osx-x64", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Case-insensitive, and also true when the whole URL equals the segment.
    /// </summary>
    private static bool EndsWithPathSegment(string url, string segment)
    {
        return url.EndsWith("/" + segment, StringComparison.OrdinalIgnoreCase)
            || string.Equals(url, segment, StringComparison.OrdinalIgnoreCase);
    }

    private UpdateCheckResult BuildFailureResult(Exception ex, string operation)
    {
        // Any exception whose message contains "not installed" is reported as skipped rather than
        // failed, e.g. in a development run.
        if (ex.Message.Contains("not installed", StringComparison.OrdinalIgnoreCase))
        {
            _logger.LogInformation("{Operation} skipped in development run (app is not installed)", operation);
            return new UpdateCheckResult(UpdateCheckStatus.SkippedNotInstalled);
        }

        // Only an HttpRequestException supplies a status code. For example, a 404 during a check
        // gives "Update check failed (404).", and a 401 replaces the message with a fixed access
        // text.
        var errorCode = (ex as HttpRequestException)?.StatusCode is { } statusCode
            ? (int)statusCode
            : (int?)null;

        var message = errorCode is { } code
            ? $"{operation} ({code})."
            : $"{operation}.";

        if (errorCode == (int)HttpStatusCode.Unauthorized)
        {
            message = "Update feed rejected access (401 Unauthorized).";
            _logger.LogWarning(
                ex,
                "{Message} Verify feed access (public or configured auth headers). Url={UpdateUrl}",
                message,
                _updateUrl);
        }
        else
        {
            _logger.LogWarning(ex, "{Operation}. Url={UpdateUrl}", operation, _updateUrl);
        }

        return new UpdateCheckResult(UpdateCheckStatus.Failed, ErrorMessage: message, HttpStatusCode: errorCode);
    }
}
