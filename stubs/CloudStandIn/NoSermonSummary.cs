using TelriRix.Application.Interfaces;

namespace TelriRix.CloudStandIn;

/// <summary>
/// The summary generator SessionService needs, until the AI routes bring a real one: it never has
/// a summary, so sessions/{id}/summary answers only a stored summary.
/// </summary>
public sealed class NoSermonSummary : ISermonSummaryService
{
    public Task<(string Text, string? Model)?> GenerateAsync(string transcriptText, CancellationToken ct = default)
        => Task.FromResult<(string Text, string? Model)?>(null);
}
