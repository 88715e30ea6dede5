namespace TelriRix.Application.DTOs;

/// <summary>
/// Everything the UI needs to start a speech session: the active provider key,
/// the server-issued token (AssemblyAI only), and the connection URL.
/// </summary>
public record SpeechConfigDto
{
    /// <summary>
    /// Provider decides which of the optional members are set: Token is null when Deepgram is the
    /// provider.
    /// </summary>
    public required string Provider { get; init; }

    /// <summary>Short-lived session token (AssemblyAI Universal-3 Pro streaming). Null for Deepgram.</summary>
    public string? Token { get; init; }

    /// <summary>The fully-formed WebSocket URL the browser should connect to.</summary>
    public string? WebSocketUrl { get; init; }

    /// <summary>Sample rate to request from getUserMedia (16000 for both providers).</summary>
    public int? SampleRate { get; init; }
}
