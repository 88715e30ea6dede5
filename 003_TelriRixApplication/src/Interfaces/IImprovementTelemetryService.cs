/*
 * Records a named telemetry event, with optional string properties, an optional numeric value, and
 * cancellation.
 */
namespace TelriRix.Application.Interfaces;

public interface IImprovementTelemetryService
{
    Task TrackAsync(string eventName, IReadOnlyDictionary<string, string>? properties = null, double? value = null, CancellationToken ct = default);
}
