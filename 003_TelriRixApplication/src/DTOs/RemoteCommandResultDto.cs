namespace TelriRix.Application.DTOs;

/// <summary>
/// Result returned to the remote controller after a command is applied on the main PC.
/// </summary>
public sealed class RemoteCommandResultDto
{
    /// <summary>
    /// Echoes the id of the command it answers, so the remote can match results to the commands it
    /// sent.
    /// </summary>
    public string CommandId { get; set; } = string.Empty;
    public bool Success { get; set; }
    public string? Message { get; set; }

    /// <summary>
    /// Success may carry no message, while Fail always requires one, so a failure always has text
    /// to show.
    /// </summary>
    public static RemoteCommandResultDto Ok(string commandId, string? message = null) =>
        new() { CommandId = commandId, Success = true, Message = message };

    public static RemoteCommandResultDto Fail(string commandId, string message) =>
        new() { CommandId = commandId, Success = false, Message = message };
}
