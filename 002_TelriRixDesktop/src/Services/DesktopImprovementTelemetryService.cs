/*
 * Records opt-in improvement events as structured log entries through the injected logger.
 * TrackAsync resolves the user id, loads that user's settings and continues only when
 * DiagnosticsImprovementOptIn is true. It then trims the event name and properties to fixed limits
 * and logs them, with the properties serialized as JSON. A blank event name, no user id or no
 * opt-in each end the call silently.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TelriRix.Application.Interfaces;

namespace TelriRix.Desktop.Services;

public sealed class DesktopImprovementTelemetryService : IImprovementTelemetryService
{
    /// <summary>
    /// These limits cap each logged line. Longer text is cut, not rejected.
    /// </summary>
    private const int MaxEventNameLength = 80;
    private const int MaxPropertyCount = 20;
    private const int MaxPropertyKeyLength = 64;
    private const int MaxPropertyValueLength = 128;

    private readonly ICurrentUserService _currentUserService;
    private readonly IUserSettingsService _settingsService;
    private readonly ILogger<DesktopImprovementTelemetryService> _logger;

    public DesktopImprovementTelemetryService(
        ICurrentUserService currentUserService,
        IUserSettingsService settingsService,
        ILogger<DesktopImprovementTelemetryService> logger)
    {
        _currentUserService = currentUserService;
        _settingsService = settingsService;
        _logger = logger;
    }

    public async Task TrackAsync(
        string eventName,
        IReadOnlyDictionary<string, string>? properties = null,
        double? value = null,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(eventName))
        {
            return;
        }

        var userId = await _currentUserService.GetUserIdAsync();
        if (string.IsNullOrWhiteSpace(userId))
        {
            return;
        }

        var settings = await _settingsService.GetSettingsAsync(userId, ct);
        // Missing settings count as not opted in.
        if (settings?.DiagnosticsImprovementOptIn != true)
        {
            return;
        }

        // The name is trimmed and then cut, so a 90-character name keeps its first 80 characters.
        var normalizedEventName = TrimToLimit(eventName.Trim(), MaxEventNameLength);
        var sanitized = SanitizeProperties(properties);

        _logger.LogInformation(
            "improvement_event={EventName} value={Value} properties={Properties}",
            normalizedEventName,
            value,
            JsonSerializer.Serialize(sanitized));
    }

    /// <summary>
    /// Drops blank keys, keeps the first 20 remaining pairs in enumeration order, and trims then
    /// cuts keys to 64 and values to 128 characters. Blank values become null, and the result uses
    /// a case-insensitive key comparer.
    /// </summary>
    private static IReadOnlyDictionary<string, string> SanitizeProperties(IReadOnlyDictionary<string, string>? properties)
    {
        if (properties is null || properties.Count == 0)
        {
            return new Dictionary<string, string>();
        }

        return properties
            .Where(pair => !string.IsNullOrWhiteSpace(pair.Key))
            .Take(MaxPropertyCount)
            .ToDictionary(
                pair => TrimToLimit(pair.Key.Trim(), MaxPropertyKeyLength),
                pair => string.IsNullOrWhiteSpace(pair.Value)
                    ? null!
                    : TrimToLimit(pair.Value.Trim(), MaxPropertyValueLength),
                StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// For example, a 130-character value with a limit of 128 keeps characters 0 through 127.
    /// </summary>
    private static string TrimToLimit(string value, int maxLength)
        => value.Length <= maxLength ? value : value[..maxLength];
}
