using TelriRix.Application.DTOs;
using TelriRix.Application.Interfaces;

namespace TelriRix.Desktop.Services;

/// <summary>
/// The streaming speech service's address and token for this desktop, from the cloud's
/// speech/token route (the desktop holds no speech-service key). Without an answer it throws, so
/// the realtime service does not start and transcription falls back to Whisper.
/// </summary>
public sealed class DesktopAssemblyAiSpeechConfigProvider : IAssemblyAiSpeechConfigProvider
{
    private readonly ICloudApiClient _cloudApi;

    public DesktopAssemblyAiSpeechConfigProvider(ICloudApiClient cloudApi)
    {
        _cloudApi = cloudApi;
    }

    public async Task<SpeechConfigDto> GetSpeechConfigAsync(CancellationToken cancellationToken = default) =>
        await _cloudApi.GetSpeechConfigAsync(cancellationToken)
        ?? throw new InvalidOperationException("The cloud speech service is not available (sign in, or the cloud did not answer).");
}
