using TelriRix.Application.DTOs;

namespace TelriRix.Application.Interfaces;

/// <summary>Gives the streaming speech service's address and token for one session.</summary>
public interface IAssemblyAiSpeechConfigProvider
{
    Task<SpeechConfigDto> GetSpeechConfigAsync(CancellationToken cancellationToken = default);
}
