/*
 * Receives live audio as arrays of float samples, one call per chunk.
 */
namespace TelriRix.Application.Interfaces;

public interface IRealtimeAudioSink
{
    void ProcessAudioChunk(float[] samples);
}
