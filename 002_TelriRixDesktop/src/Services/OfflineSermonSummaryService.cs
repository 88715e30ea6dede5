using TelriRix.Application.Interfaces;

namespace TelriRix.Desktop.Services;

public class OfflineSermonSummaryService : ISermonSummaryService
{
    public Task<(string Title, string Quote)?> GenerateAsync(string transcriptText, CancellationToken ct = default)
        => Task.FromResult<(string Title, string Quote)?>(null);
}
