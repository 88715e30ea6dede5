namespace TelriRix.Application.Configuration;

/// <summary>Section "Stt": the speech-to-text provider, the Whisper fallback's windows and the transcript auto-search.</summary>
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
    /// <summary>Delay before a partial transcript starts a semantic auto-search (held within 150..3000).</summary>
    public int PartialAutoSearchDebounceMs { get; set; } = 600;
    /// <summary>Shortest partial text, in characters, that starts a semantic auto-search (held within 8..120).</summary>
    public int PartialAutoSearchMinChars { get; set; } = 24;
    /// <summary>How many trailing words make up the semantic search text (held within 5..48).</summary>
    public int SemanticSearchTailWordLimit { get; set; } = 24;
    /// <summary>How many of the last sentences of a final transcript are searched (held within 1..6).</summary>
    public int FinalSentenceSearchWindow { get; set; } = 2;
}
