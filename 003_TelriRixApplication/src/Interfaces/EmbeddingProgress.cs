/*
 * A progress report for an embedding run: phase, current and total counts, and a message.
 */
namespace TelriRix.Application.Interfaces;

public record EmbeddingProgress(string Phase, int Current, int Total, string Message);
