/*
 * Lyrics service that never looks anything up: search and formatting both return an already
 * completed task holding null, so callers get no result.
 */
using TelriRix.Application.DTOs;
using TelriRix.Application.Interfaces;

namespace TelriRix.Desktop.Services;

public sealed class OfflineLyricsService : ILyricsService
{
    public Task<LyricsSearchResultDto?> SearchAsync(string query, CancellationToken ct = default)
        => Task.FromResult<LyricsSearchResultDto?>(null);

    public Task<LyricsSearchResultDto?> FormatAsync(string rawLyrics, string? title = null, string? artist = null, CancellationToken ct = default)
        => Task.FromResult<LyricsSearchResultDto?>(null);
}
