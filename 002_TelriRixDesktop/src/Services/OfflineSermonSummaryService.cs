using TelriRix.Application.Interfaces;

namespace TelriRix.Desktop.Services;

public class OfflineSermonSummaryService : ISermonSummaryService
{
    public Task<(string Text, string? Model)?> GenerateAsync(string transcriptText, CancellationToken ct = default)
        => Task.FromResult<(string Text, string? Model)?>(null);
}
