/*
 * Declares every cloud call the desktop makes behind one interface: bootstrap, entitlements and
 * ping, devices, usage, sessions, settings, remote-session email and trusted remote devices, stage
 * themes, quote refinement and summaries, lyrics and songs, speech config, cloud Bible text and
 * background media. Each method takes an optional cancellation token. Results are either nullable
 * or a bool, so each caller decides what a missing answer means. A blocked account is reported
 * separately through EntitlementRefused, alongside whatever result the refused call itself
 * returns.
 */
using TelriRix.Application.DTOs;
using TelriRix.Domain.Entities;

namespace TelriRix.Desktop.Services;

/// <summary>The program's own cloud API (api/desktop/v1), called with the signed-in user's token.</summary>
public interface ICloudApiClient
{
    /// <summary>
    /// Raised when the cloud refuses a call because the account is blocked (a 403 answer carrying
    /// a blocked entitlement), with the refusal's code and message set on that entitlement.
    /// </summary>
    event Action<EntitlementStatusDto>? EntitlementRefused;

    Task<DesktopBootstrapResponseDto?> GetBootstrapAsync(CancellationToken ct = default);
    Task<EntitlementStatusDto?> GetEntitlementsAsync(CancellationToken ct = default);
    Task<DesktopPingResponseDto?> PingAsync(CancellationToken ct = default);
    Task<List<DesktopDeviceDto>?> GetDevicesAsync(CancellationToken ct = default);
    /// <summary>
    /// The reason is optional and defaults to null, as in RevokeTrustedRemoteDeviceAsync. Desktop
    /// devices are named here by string id, while trusted remote devices use a Guid.
    /// </summary>
    Task<DesktopOperationResponseDto?> RevokeDeviceAsync(string deviceId, string? reason = null, CancellationToken ct = default);
    Task<DesktopOperationResponseDto?> ReplaceDeviceAsync(string replacedDeviceId, string newDeviceId, string? newDeviceName = null, CancellationToken ct = default);
    Task<UsageDashboardDto?> GetUsageSummaryAsync(UsageRange range, CancellationToken ct = default);
    Task<DesktopUsageIngestResponseDto?> IngestUsageEventsAsync(IReadOnlyCollection<DesktopUsageEventDto> events, CancellationToken ct = default);
    /// <summary>
    /// Paging is by page number and page size. The list itself is nullable, so a missing answer is
    /// a different case from an empty list.
    /// </summary>
    Task<List<SessionSummaryDto>?> GetSessionsAsync(int page, int pageSize, CancellationToken ct = default);
    Task<SessionDetailDto?> GetSessionAsync(Guid id, CancellationToken ct = default);
    Task<SessionDetailDto?> UpsertSessionAsync(DesktopSessionUpsertRequestDto dto, CancellationToken ct = default);
    Task<bool> DeleteSessionAsync(Guid id, CancellationToken ct = default);
    Task<string?> ExportSessionAsync(Guid id, CancellationToken ct = default);
    Task<SessionDetailDto?> GenerateSummaryAsync(Guid id, bool regenerate, CancellationToken ct = default);
    Task<bool> LoadSessionToStageAsync(Guid id, CancellationToken ct = default);
    Task<UserSettingsDto?> GetSettingsAsync(CancellationToken ct = default);
    Task<bool> SaveSettingsAsync(UserSettingsDto dto, CancellationToken ct = default);
    Task<DesktopOperationResponseDto?> EmailRemoteSessionDetailsAsync(DesktopRemoteSessionEmailRequestDto dto, CancellationToken ct = default);
    Task<List<DesktopTrustedRemoteDeviceDto>?> GetTrustedRemoteDevicesAsync(CancellationToken ct = default);
    Task<DesktopOperationResponseDto?> RevokeTrustedRemoteDeviceAsync(Guid id, string? reason = null, CancellationToken ct = default);
    Task<List<StageThemePresetDto>?> GetThemesAsync(CancellationToken ct = default);
    Task<StageThemePresetDto?> GetThemeAsync(Guid id, CancellationToken ct = default);
    Task<StageThemePresetDto?> SaveThemeAsync(StageThemePresetDto dto, CancellationToken ct = default);
    Task<bool> DeleteThemeAsync(Guid id, CancellationToken ct = default);
    Task<StageThemePresetDto?> DuplicateThemeAsync(Guid id, string newName, CancellationToken ct = default);
    /// <summary>
    /// The tuple is wrapped in a nullable, so a missing answer is null as a whole rather than a
    /// pair of empty strings. Callers must check HasValue before reading Title and Text.
    /// </summary>
    Task<(string Title, string Text)?> RefineQuoteAsync(string text, CancellationToken ct = default);
    Task<(string Summary, string Model)?> SummarizeAsync(string text, CancellationToken ct = default);
    Task<LyricsSearchResultDto?> SearchLyricsAsync(string query, CancellationToken ct = default);
    Task<LyricsSearchResultDto?> FormatLyricsAsync(string rawLyrics, string? title = null, string? artist = null, CancellationToken ct = default);
    Task<List<SongDto>?> GetSongsAsync(CancellationToken ct = default);
    Task<SongDto?> GetSongAsync(Guid id, CancellationToken ct = default);
    Task<SongDto?> CreateSongAsync(SongDto song, CancellationToken ct = default);
    Task<SongDto?> UpdateSongAsync(Guid id, SongDto song, CancellationToken ct = default);
    Task<bool> DeleteSongAsync(Guid id, CancellationToken ct = default);
    /// <summary>
    /// DesktopAssemblyAiSpeechConfigProvider passes this result straight through and throws when it
    /// is null, which keeps the realtime speech service from starting.
    /// </summary>
    Task<SpeechConfigDto?> GetSpeechConfigAsync(CancellationToken ct = default);
    Task<List<BibleVersionDto>?> GetCloudBibleVersionsAsync(CancellationToken ct = default);
    /// <summary>
    /// Cloud Bible versions and books are addressed by string ids plus a chapter number, while
    /// sessions, themes and songs use Guids.
    /// </summary>
    Task<List<BibleVerse>?> GetCloudBibleChapterAsync(string versionId, string bookId, int chapter, CancellationToken ct = default);
    Task<BibleVerse?> GetCloudBibleVerseAsync(string versionId, string bookId, int chapter, int verse, CancellationToken ct = default);
    Task<string?> UploadBackgroundAsync(string filePath, CancellationToken ct = default);
    Task<CloudMediaDownloadResult?> DownloadBackgroundAsync(string mediaUrl, CancellationToken ct = default);
}
