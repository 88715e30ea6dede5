namespace TelriRix.Application.Configuration;

/// <summary>Section "Stt": the speech-to-text provider and the Whisper fallback's windows.</summary>
public class SttOptions
{
    public string? Provider { get; set; }
    public bool EnablePseudoStreaming { get; set; } = true;
    public bool EnableWhisperPartials { get; set; } = true;
    public int WhisperWindowMs { get; set; } = 3000;
    public int WhisperStrideMs { get; set; } = 1000;
    public int WhisperSilenceMs { get; set; } = 700;
    public int WhisperFinalWindowMs { get; set; } = 8000;
    public int WhisperMaxBufferMs { get; set; } = 30000;
    public string? WhisperModelFile { get; set; }
}
