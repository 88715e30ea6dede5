namespace TelriRix.Application.Interfaces;

/// <summary>
/// Runtime state snapshot for the active STT provider.
/// </summary>
public sealed class SttRuntimeStatusChangedEventArgs : EventArgs
{
    /// <summary>
    /// Raised when the speech provider changes; IsFallback marks a secondary provider taking over.
    /// </summary>
    public required string ActiveProvider { get; init; }
    public required bool IsFallback { get; init; }
    public string? Message { get; init; }
}
