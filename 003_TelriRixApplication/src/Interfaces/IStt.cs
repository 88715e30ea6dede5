using TelriRix.Domain.Entities;
using TelriRix.Application.DTOs;

namespace TelriRix.Application.Interfaces;

/// <summary>
/// Reports which STT provider is running and whether it is a fallback, raising RuntimeStatusChanged
/// when this changes.
/// </summary>
public interface ISttRuntimeStatusSource
{
    string? ActiveProvider { get; }
    bool IsFallback { get; }
    string? LastStatusMessage { get; }
    event EventHandler<SttRuntimeStatusChangedEventArgs>? RuntimeStatusChanged;
}

/// <summary>
/// Transcript segments arrive through TranscriptReceived, so subscribe before StartAsync to avoid
/// missing early ones.
/// </summary>
public interface ISttService
{
    event EventHandler<TranscriptSegment>? TranscriptReceived;
    Task StartAsync(CancellationToken cancellationToken = default);
    Task StopAsync();
    /// <summary>
    /// Returns true between a successful start and a stop.
    /// </summary>
    bool IsActive { get; }
    
    /// <summary>
    /// Obtém as configurações de voz/sessão (ex: token efêmero da OpenAI) sem abrir o microfone.
    /// </summary>
    Task<SpeechConfigDto> GetSpeechConfigAsync(CancellationToken cancellationToken = default);
}
