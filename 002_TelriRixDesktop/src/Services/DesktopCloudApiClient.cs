/*
 * Wraps the desktop cloud REST API behind ICloudApiClient. Each call builds a bearer-token request
 * through CreateAuthorizedRequestAsync and sends it on the shared HttpClient. Missing tokens,
 * non-success answers and most exceptions become null, false or default rather than exceptions;
 * PingAsync rethrows authorization failures instead. Settings and single themes are kept in
 * short-lived in-memory caches, each with a record of in-flight fetches so concurrent callers
 * share one request, and locks guard both caches. Media URLs in settings, themes and uploads are
 * rewritten by NormalizeCloudPath onto the configured host, and 403 bodies carrying a blocked
 * entitlement raise EntitlementRefused.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Linq;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TelriRix.Application.Configuration;
using TelriRix.Application.DTOs;
using TelriRix.Domain.Entities;
using System.IO;

namespace TelriRix.Desktop.Services;

public sealed class DesktopCloudApiClient : ICloudApiClient
{
    private readonly HttpClient _http;
    private readonly IDesktopAuthService _auth;
    private readonly ILogger<DesktopCloudApiClient> _logger;
    /// <summary>
    /// A cached settings object is returned only while it is at most one second old; after that the
    /// next read goes to the server again.
    /// </summary>
    private static readonly TimeSpan SettingsCacheTtl = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Same one-second window, applied per theme id in GetThemeAsync.
    /// </summary>
    private static readonly TimeSpan ThemeCacheTtl = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Generated once per client instance and sent as X-App-Instance-ID on every authorized request
    /// and in ping failure logs, so log lines from one running client can be tied together.
    /// </summary>
    private readonly string _appInstanceId = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Treated as a cache miss when null, whatever _settingsCacheAtUtc says.
    /// </summary>
    private UserSettingsDto? _settingsCache;
    private DateTime _settingsCacheAtUtc;
    /// <summary>
    /// The settings fetch still running, handed to callers that arrive while it is pending;
    /// FetchSettingsAsync clears it on success or failure and SaveSettingsAsync clears it after a
    /// save.
    /// </summary>
    private Task<UserSettingsDto?>? _settingsInFlight;
    /// <summary>
    /// Guards _settingsCache, _settingsCacheAtUtc and _settingsInFlight as one unit, including the
    /// reset done from the AuthStateChanged handler.
    /// </summary>
    private readonly object _settingsLock = new();
    /// <summary>
    /// Per-theme cache of normalized DTOs with the time each was stored; it and _themeInFlight are
    /// both guarded by locking on this dictionary.
    /// </summary>
    private readonly Dictionary<Guid, (StageThemePresetDto Dto, DateTime AtUtc)> _themeCache = new();
    /// <summary>
    /// Pending theme fetches by id, so two GetThemeAsync calls for the same id within one fetch
    /// share a single request.
    /// </summary>
    private readonly Dictionary<Guid, Task<StageThemePresetDto?>> _themeInFlight = new();

    public DesktopCloudApiClient(HttpClient http, IDesktopAuthService auth, IOptions<DesktopCloudOptions> options, ILogger<DesktopCloudApiClient> logger)
    {
        _http = http;
        _auth = auth;
        _logger = logger;
        // A missing BaseUrl falls back to the local address; trailing slashes are trimmed so
        // exactly one is appended below.
        var baseUrl = options.Value.BaseUrl?.TrimEnd('/') ?? "http://localhost:5000";
        _http.BaseAddress = new Uri(baseUrl + "/");
        // Cached settings are the account's that was signed in when they were read or saved.
        _auth.AuthStateChanged += () => { lock (_settingsLock) _settingsCache = null; };
    }

    /// <summary>
    /// Raised from NoteRefusal on the thread that finished the refused request; handlers get the
    /// entitlement with FailureCode and UserMessage filled from the response.
    /// </summary>
    public event Action<EntitlementStatusDto>? EntitlementRefused;

    public Task<DesktopBootstrapResponseDto?> GetBootstrapAsync(CancellationToken ct = default)
        => GetAuthorizedJsonAsync<DesktopBootstrapResponseDto>("api/desktop/v1/me/bootstrap", ct);

    public Task<EntitlementStatusDto?> GetEntitlementsAsync(CancellationToken ct = default)
        => GetAuthorizedJsonAsync<EntitlementStatusDto>("api/desktop/v1/entitlements", ct);

    /// <summary>
    /// Unlike the other calls, this throws UnauthorizedAccessException for 401 or 403 so a rejected
    /// session is distinguishable from an unreachable server; every other failure is logged as
    /// ping_failure and returns null.
    /// </summary>
    public async Task<DesktopPingResponseDto?> PingAsync(CancellationToken ct = default)
    {
        try
        {
            var req = await CreateAuthorizedRequestAsync(HttpMethod.Get, "api/desktop/v1/me/ping", ct);
            // No access token means no request is sent at all.
            if (req is null)
            {
                LogPingFailure("missing_access_token", "api/desktop/v1/me/ping");
                return null;
            }

            using var response = await _http.SendAsync(req, ct);
            if (!response.IsSuccessStatusCode)
            {
                var category = CategorizeResponseFailure(response.StatusCode);
                LogPingFailure(category, "api/desktop/v1/me/ping", statusCode: (int)response.StatusCode);
                // Only 401 and 403 escalate to an exception; other status codes such as 404 or 503
                // end in null after logging.
                if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
                {
                    throw new UnauthorizedAccessException($"Desktop cloud ping unauthorized ({(int)response.StatusCode}).");
                }
                return null;
            }

            return await response.Content.ReadFromJsonAsync<DesktopPingResponseDto>(ct);
        }
        catch (UnauthorizedAccessException)
        {
            // Rethrown here because the general catch below would otherwise swallow the exception
            // raised above and turn it into null.
            throw;
        }
        catch (Exception ex)
        {
            // Exceptions such as timeouts, DNS or TLS errors and bad JSON are reduced to a
            // category and short message for the structured log.
            var category = CategorizeExceptionFailure(ex);
            var exceptionMessage = SummarizeException(ex);
            LogPingFailure(category, "api/desktop/v1/me/ping", exceptionMessage: exceptionMessage);
            return null;
        }
    }

    public Task<List<DesktopDeviceDto>?> GetDevicesAsync(CancellationToken ct = default)
        => GetAuthorizedJsonAsync<List<DesktopDeviceDto>>("api/desktop/v1/devices", ct);

    /// <summary>
    /// The device id is escaped so characters like '/' or '?' stay inside one path segment instead
    /// of changing the route.
    /// </summary>
    public Task<DesktopOperationResponseDto?> RevokeDeviceAsync(string deviceId, string? reason = null, CancellationToken ct = default)
        => PostAuthorizedJsonAsync<DesktopRevokeDeviceRequestDto, DesktopOperationResponseDto>(
            $"api/desktop/v1/devices/{Uri.EscapeDataString(deviceId)}/revoke",
            new DesktopRevokeDeviceRequestDto { Reason = reason },
            ct);

    public Task<DesktopOperationResponseDto?> ReplaceDeviceAsync(string replacedDeviceId, string newDeviceId, string? newDeviceName = null, CancellationToken ct = default)
        => PostAuthorizedJsonAsync<DesktopReplaceDeviceRequestDto, DesktopOperationResponseDto>(
            "api/desktop/v1/devices/replace",
            new DesktopReplaceDeviceRequestDto
            {
                ReplacedDeviceId = replacedDeviceId,
                NewDeviceId = newDeviceId,
                NewDeviceName = newDeviceName
            },
            ct);

    public async Task<UsageDashboardDto?> GetUsageSummaryAsync(UsageRange range, CancellationToken ct = default)
    {
        // Any value not listed, including a last-30-days range, falls through to "last30days".
        var rangeQuery = range switch
        {
            UsageRange.Today => "today",
            UsageRange.Last7Days => "last7days",
            UsageRange.AllTime => "alltime",
            _ => "last30days"
        };
        var summary = await GetAuthorizedJsonAsync<UsageDashboardDto>(
            $"api/desktop/v1/usage/summary?range={rangeQuery}",
            ct);
        if (summary is not null)
        {
            // Logs the contract version the server reported for this window only when a summary
            // was returned.
            _logger.LogInformation(
                "usage_event={UsageEvent} contract_version={ContractVersion} window={Window}",
                "usage_metric_contract_version",
                summary.ContractVersion,
                rangeQuery);
        }

        return summary;
    }

    public Task<DesktopUsageIngestResponseDto?> IngestUsageEventsAsync(IReadOnlyCollection<DesktopUsageEventDto> events, CancellationToken ct = default)
    {
        // An empty batch short-circuits with an empty response object and sends no request.
        if (events.Count == 0)
        {
            return Task.FromResult<DesktopUsageIngestResponseDto?>(new DesktopUsageIngestResponseDto());
        }

        // The events are copied into a list for the request DTO.
        var request = new DesktopUsageIngestRequestDto
        {
            Events = events.ToList()
        };
        return PostAuthorizedJsonAsync<DesktopUsageIngestRequestDto, DesktopUsageIngestResponseDto>(
            "api/desktop/v1/usage/events",
            request,
            ct);
    }

    /// <summary>
    /// page and pageSize are passed to the server as given; no range check happens here.
    /// </summary>
    public Task<List<SessionSummaryDto>?> GetSessionsAsync(int page, int pageSize, CancellationToken ct = default)
        => GetAuthorizedJsonAsync<List<SessionSummaryDto>>($"api/desktop/v1/sessions?page={page}&pageSize={pageSize}", ct);

    public Task<SessionDetailDto?> GetSessionAsync(Guid id, CancellationToken ct = default)
        => GetAuthorizedJsonAsync<SessionDetailDto>($"api/desktop/v1/sessions/{id}", ct);

    public Task<SessionDetailDto?> UpsertSessionAsync(DesktopSessionUpsertRequestDto dto, CancellationToken ct = default)
        => PostAuthorizedJsonAsync<DesktopSessionUpsertRequestDto, SessionDetailDto>("api/desktop/v1/sessions/upsert", dto, ct);

    public Task<bool> DeleteSessionAsync(Guid id, CancellationToken ct = default)
        => DeleteAuthorizedAsync($"api/desktop/v1/sessions/{id}", ct);

    /// <summary>
    /// The export is read as a JSON string value, so the server must answer with a quoted JSON
    /// string.
    /// </summary>
    public Task<string?> ExportSessionAsync(Guid id, CancellationToken ct = default)
        => GetAuthorizedJsonAsync<string>($"api/desktop/v1/sessions/{id}/export", ct);

    /// <summary>
    /// bool.ToString gives "True" or "False", so it is lowercased to send "regenerate=true" or
    /// "regenerate=false".
    /// </summary>
    public Task<SessionDetailDto?> GenerateSummaryAsync(Guid id, bool regenerate, CancellationToken ct = default)
        => PostAuthorizedJsonAsync<object, SessionDetailDto>($"api/desktop/v1/sessions/{id}/summary?regenerate={regenerate.ToString().ToLowerInvariant()}", new { }, ct);

    /// <summary>
    /// Returns only whether the server answered with a success status; no body is read.
    /// </summary>
    public Task<bool> LoadSessionToStageAsync(Guid id, CancellationToken ct = default)
        => PostAuthorizedAsync($"api/desktop/v1/sessions/{id}/load-to-stage", new { }, ct);

    /// <summary>
    /// Serves a fresh cache hit without a request, otherwise joins the pending fetch, otherwise
    /// starts one. A shared fetch runs with the cancellation token of the caller that started it,
    /// so cancelling a later caller's token does not stop it.
    /// </summary>
    public Task<UserSettingsDto?> GetSettingsAsync(CancellationToken ct = default)
    {
        lock (_settingsLock)
        {
            // Example: a value cached at 12:00:00.0 is returned until 12:00:01.0; a read at
            // 12:00:01.2 falls through and fetches.
            if (_settingsCache is not null && DateTime.UtcNow - _settingsCacheAtUtc <= SettingsCacheTtl)
            {
                return Task.FromResult<UserSettingsDto?>(_settingsCache);
            }
            if (_settingsInFlight is not null)
            {
                return _settingsInFlight;
            }

            // FetchSettingsAsync runs synchronously up to its first await while this lock is held;
            // the lock is reentrant on the same thread, so a fetch that finishes synchronously can
            // update the cache itself.
            var task = FetchSettingsAsync(ct);
            // A task that has already completed has already cleared _settingsInFlight, so storing
            // it here would leave a finished task that every later caller receives instead of the
            // cache.
            if (!task.IsCompleted)
            {
                _settingsInFlight = task;
            }
            return task;
        }
    }

    /// <summary>
    /// On success the saved DTO becomes the cache with a fresh timestamp, so a read within the next
    /// second returns it without a request; a failed save leaves the cache untouched.
    /// </summary>
    public async Task<bool> SaveSettingsAsync(UserSettingsDto dto, CancellationToken ct = default)
    {
        var ok = await PostAuthorizedAsync("api/desktop/v1/settings", dto, ct);
        if (ok)
        {
            lock (_settingsLock)
            {
                _settingsCache = dto;
                _settingsCacheAtUtc = DateTime.UtcNow;
                // Dropping the pending fetch stops later readers from joining a request that may
                // return settings from before this save.
                _settingsInFlight = null;
            }
        }

        return ok;
    }

    public Task<DesktopOperationResponseDto?> EmailRemoteSessionDetailsAsync(
        DesktopRemoteSessionEmailRequestDto dto,
        CancellationToken ct = default)
        => PostAuthorizedJsonAsync<DesktopRemoteSessionEmailRequestDto, DesktopOperationResponseDto>(
            "api/desktop/v1/remote/session-email",
            dto,
            ct);

    public Task<List<DesktopTrustedRemoteDeviceDto>?> GetTrustedRemoteDevicesAsync(CancellationToken ct = default)
        => GetAuthorizedJsonAsync<List<DesktopTrustedRemoteDeviceDto>>(
            "api/desktop/v1/remote/trusted-devices",
            ct);

    /// <summary>
    /// The "D" format writes the id as 32 hex digits separated by hyphens, the usual GUID route
    /// form.
    /// </summary>
    public Task<DesktopOperationResponseDto?> RevokeTrustedRemoteDeviceAsync(
        Guid id,
        string? reason = null,
        CancellationToken ct = default)
        => PostAuthorizedJsonAsync<DesktopRevokeDeviceRequestDto, DesktopOperationResponseDto>(
            $"api/desktop/v1/remote/trusted-devices/{id:D}/revoke",
            new DesktopRevokeDeviceRequestDto { Reason = reason },
            ct);

    /// <summary>
    /// Each theme's media URLs are normalized and the list entry replaced in place; this list is
    /// not written to the per-theme cache.
    /// </summary>
    public async Task<List<StageThemePresetDto>?> GetThemesAsync(CancellationToken ct = default)
    {
        var themes = await GetAuthorizedJsonAsync<List<StageThemePresetDto>>("api/desktop/v1/themes", ct);
        if (themes is null)
        {
            return null;
        }

        for (var i = 0; i < themes.Count; i++)
        {
            themes[i] = NormalizeThemeMediaUrls(themes[i]);
        }

        return themes;
    }

    /// <summary>
    /// Same pattern as GetSettingsAsync, per theme id: a fresh cached entry, then a pending fetch
    /// for that id, then a new fetch recorded only if it has not already finished.
    /// </summary>
    public Task<StageThemePresetDto?> GetThemeAsync(Guid id, CancellationToken ct = default)
    {
        lock (_themeCache)
        {
            if (_themeCache.TryGetValue(id, out var cached) && DateTime.UtcNow - cached.AtUtc <= ThemeCacheTtl)
                return Task.FromResult<StageThemePresetDto?>(cached.Dto);

            if (_themeInFlight.TryGetValue(id, out var inflight))
                return inflight;

            var task = FetchThemeAsync(id, ct);
            if (!task.IsCompleted)
                _themeInFlight[id] = task;
            return task;
        }
    }

    /// <summary>
    /// The server's returned theme, not the input, is normalized and cached under its own Id, which
    /// may differ from dto.Id when the server assigns one.
    /// </summary>
    public async Task<StageThemePresetDto?> SaveThemeAsync(StageThemePresetDto dto, CancellationToken ct = default)
    {
        var result = await PostAuthorizedJsonAsync<StageThemePresetDto, StageThemePresetDto>("api/desktop/v1/themes", dto, ct);
        if (result is not null)
        {
            result = NormalizeThemeMediaUrls(result);
            lock (_themeCache)
            {
                _themeCache[result.Id] = (result, DateTime.UtcNow);
                // Removing the pending fetch stops later readers from joining a request that may
                // return the theme as it was before the save.
                _themeInFlight.Remove(result.Id);
            }
        }

        return result;
    }

    /// <summary>
    /// Cache and pending entries are removed only after the server confirms the delete; a failed
    /// delete leaves them in place.
    /// </summary>
    public async Task<bool> DeleteThemeAsync(Guid id, CancellationToken ct = default)
    {
        var result = await DeleteAuthorizedAsync($"api/desktop/v1/themes/{id}", ct);
        if (result)
        {
            lock (_themeCache)
            {
                _themeCache.Remove(id);
                _themeInFlight.Remove(id);
            }
        }

        return result;
    }

    /// <summary>
    /// newName is escaped into the query string, and the returned copy is normalized and cached
    /// under its new Id.
    /// </summary>
    public async Task<StageThemePresetDto?> DuplicateThemeAsync(Guid id, string newName, CancellationToken ct = default)
    {
        var result = await PostAuthorizedJsonAsync<object, StageThemePresetDto>(
            $"api/desktop/v1/themes/{id}/duplicate?newName={Uri.EscapeDataString(newName)}", new { }, ct);

        if (result is not null)
        {
            result = NormalizeThemeMediaUrls(result);
            lock (_themeCache)
            {
                _themeCache[result.Id] = (result, DateTime.UtcNow);
            }
        }

        return result;
    }

    /// <summary>
    /// Runs the network read behind GetSettingsAsync and stores the result with its timestamp. A
    /// null result is stored too, but GetSettingsAsync treats a null cache as a miss, so the next
    /// call fetches again.
    /// </summary>
    private async Task<UserSettingsDto?> FetchSettingsAsync(CancellationToken ct)
    {
        try
        {
            var dto = await GetAuthorizedJsonAsync<UserSettingsDto>("api/desktop/v1/settings", ct);
            // URLs are normalized before caching so every reader of the cache sees the rewritten
            // values.
            NormalizeSettingsMediaUrls(dto);
            lock (_settingsLock)
            {
                _settingsCache = dto;
                _settingsCacheAtUtc = DateTime.UtcNow;
                _settingsInFlight = null;
            }
            return dto;
        }
        catch
        {
            lock (_settingsLock)
            {
                // Clearing the pending fetch on failure lets the next caller start a new request
                // instead of receiving this faulted task.
                _settingsInFlight = null;
            }
            throw;
        }
    }

    /// <summary>
    /// Fetch behind GetThemeAsync. A null result is not cached, so a missing or failed theme is
    /// asked for again on the next call, and the pending entry is removed either way.
    /// </summary>
    private async Task<StageThemePresetDto?> FetchThemeAsync(Guid id, CancellationToken ct)
    {
        try
        {
            var dto = await GetAuthorizedJsonAsync<StageThemePresetDto>($"api/desktop/v1/themes/{id}", ct);
            if (dto is not null)
            {
                dto = NormalizeThemeMediaUrls(dto);
            }

            lock (_themeCache)
            {
                if (dto is not null)
                {
                    _themeCache[id] = (dto, DateTime.UtcNow);
                }
                _themeInFlight.Remove(id);
            }

            return dto;
        }
        catch
        {
            lock (_themeCache)
            {
                _themeInFlight.Remove(id);
            }
            throw;
        }
    }

    /// <summary>
    /// On any failure PostAuthorizedJsonAsync returns default(JsonElement), whose ValueKind is
    /// Undefined, which becomes null here.
    /// </summary>
    public async Task<(string Title, string Text)?> RefineQuoteAsync(string text, CancellationToken ct = default)
    {
        var el = await PostAuthorizedJsonAsync<object, JsonElement>("api/desktop/v1/ai/quote-refine", new { text }, ct);
        if (el.ValueKind == JsonValueKind.Undefined) return null;
        var rTitle = el.TryGetProperty("title", out var t) ? t.GetString()?.Trim() : null;
        var rText = el.TryGetProperty("text", out var x) ? x.GetString()?.Trim() : null;
        // The text is required. A blank or missing title falls back to the text, so an answer
        // {"text":"Be still"} yields ("Be still", "Be still").
        if (string.IsNullOrWhiteSpace(rText)) return null;
        return (string.IsNullOrWhiteSpace(rTitle) ? rText : rTitle, rText);
    }

    /// <summary>
    /// Returns null when there is no response or the summary is blank; a missing or null model
    /// falls back to a fixed label.
    /// </summary>
    public async Task<(string Summary, string Model)?> SummarizeAsync(string text, CancellationToken ct = default)
    {
        var el = await PostAuthorizedJsonAsync<object, JsonElement>("api/desktop/v1/ai/summary", new { text }, ct);
        if (el.ValueKind == JsonValueKind.Undefined) return null;
        var sSummary = el.TryGetProperty("summary", out var sm) ? sm.GetString()?.Trim() : null;
        if (string.IsNullOrWhiteSpace(sSummary)) return null;
        var sModel = el.TryGetProperty("model", out var md) ? md.GetString()?.Trim() ?? "openrouter" : "openrouter";
        return (sSummary, sModel);
    }

    public Task<LyricsSearchResultDto?> SearchLyricsAsync(string query, CancellationToken ct = default)
        => PostAuthorizedJsonAsync<object, LyricsSearchResultDto>("api/desktop/v1/ai/lyrics", new { query }, ct);

    /// <summary>
    /// title and artist are sent as null when not given; the three values go as one anonymous JSON
    /// object.
    /// </summary>
    public Task<LyricsSearchResultDto?> FormatLyricsAsync(string rawLyrics, string? title = null, string? artist = null, CancellationToken ct = default)
        => PostAuthorizedJsonAsync<object, LyricsSearchResultDto>("api/desktop/v1/ai/lyrics/format", new { rawLyrics, title, artist }, ct);

    public Task<List<SongDto>?> GetSongsAsync(CancellationToken ct = default)
        => GetAuthorizedJsonAsync<List<SongDto>>("api/desktop/v1/songs", ct);

    public Task<SongDto?> GetSongAsync(Guid id, CancellationToken ct = default)
        => GetAuthorizedJsonAsync<SongDto>($"api/desktop/v1/songs/{id}", ct);

    public Task<SongDto?> CreateSongAsync(SongDto song, CancellationToken ct = default)
        => PostAuthorizedJsonAsync<SongDto, SongDto>("api/desktop/v1/songs", song, ct);

    /// <summary>
    /// The only PUT here; failures return null and exceptions are logged only at debug level.
    /// </summary>
    public Task<SongDto?> UpdateSongAsync(Guid id, SongDto song, CancellationToken ct = default)
        => PutAuthorizedJsonAsync<SongDto, SongDto>($"api/desktop/v1/songs/{id}", song, ct);

    public Task<bool> DeleteSongAsync(Guid id, CancellationToken ct = default)
        => DeleteAuthorizedAsync($"api/desktop/v1/songs/{id}", ct);

    /// <summary>
    /// The speech configuration comes from the speech token endpoint.
    /// </summary>
    public Task<SpeechConfigDto?> GetSpeechConfigAsync(CancellationToken ct = default)
        => GetAuthorizedJsonAsync<SpeechConfigDto>("api/desktop/v1/speech/token", ct);

    /// <summary>
    /// The catch here logs and rethrows, but GetAuthorizedJsonAsync already turns most failures
    /// into null, so callers mostly see null rather than an exception.
    /// </summary>
    public async Task<List<BibleVersionDto>?> GetCloudBibleVersionsAsync(CancellationToken ct = default)
    {
        try
        {
            var versions = await GetAuthorizedJsonAsync<List<BibleVersionDto>>("api/desktop/v1/bible/versions/cloud", ct);
            _logger.LogDebug("Cloud Bible versions fetched: {Count} versions", versions?.Count ?? 0);
            return versions;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to fetch cloud Bible versions");
            throw;
        }
    }

    /// <summary>
    /// Version and book ids are escaped into their own path segments; chapter and verse are written
    /// as plain integers.
    /// </summary>
    public Task<List<BibleVerse>?> GetCloudBibleChapterAsync(string versionId, string bookId, int chapter, CancellationToken ct = default)
        => GetAuthorizedJsonAsync<List<BibleVerse>>($"api/desktop/v1/bible/chapters/{Uri.EscapeDataString(versionId)}/{Uri.EscapeDataString(bookId)}/{chapter}", ct);

    public Task<BibleVerse?> GetCloudBibleVerseAsync(string versionId, string bookId, int chapter, int verse, CancellationToken ct = default)
        => GetAuthorizedJsonAsync<BibleVerse>($"api/desktop/v1/bible/verses/{Uri.EscapeDataString(versionId)}/{Uri.EscapeDataString(bookId)}/{chapter}/{verse}", ct);

    /// <summary>
    /// Uploads a local file as multipart form data and returns the server's URL after
    /// NormalizeCloudPath. A blank or missing path, no token, a non-success status, a body without
    /// "url" and any exception all give null.
    /// </summary>
    public async Task<string?> UploadBackgroundAsync(string filePath, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            return null;
        }

        try
        {
            var req = await CreateAuthorizedRequestAsync(HttpMethod.Post, "api/desktop/v1/backgrounds/upload", ct);
            if (req is null)
            {
                _logger.LogWarning("Cloud background upload skipped: no access token.");
                return null;
            }

            // The file stream stays open until the method returns, which covers sending the
            // request that reads from it.
            await using var fs = File.OpenRead(filePath);
            var content = new MultipartFormDataContent();
            var fileContent = new StreamContent(fs);
            var ext = Path.GetExtension(filePath)?.ToLowerInvariant();
            // Files ending in .mp4, .mov, .webm, .avi or .mkv are labeled video/mp4; every other
            // extension is labeled image/jpeg.
            var contentType = (ext == ".mp4" || ext == ".mov" || ext == ".webm" || ext == ".avi" || ext == ".mkv") ? "video/mp4" : "image/jpeg";
            fileContent.Headers.ContentType = new MediaTypeHeaderValue(contentType);
            
            // The form field is named "file" and carries only the file name, not the local
            // directory.
            content.Add(fileContent, "file", Path.GetFileName(filePath));
            req.Content = content;

            using var response = await _http.SendAsync(req, ct);
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("Cloud background upload failed ({StatusCode}) for {Path}", (int)response.StatusCode, filePath);
                return null;
            }

            var payload = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
            // The URL is used only when the body is a JSON object with a non-blank "url" string.
            if (payload.ValueKind == JsonValueKind.Object &&
                payload.TryGetProperty("url", out var urlProp) &&
                !string.IsNullOrWhiteSpace(urlProp.GetString()))
            {
                return NormalizeCloudPath(urlProp.GetString());
            }

            return null;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Cloud background upload failed for {Path}", filePath);
            return null;
        }
    }

    /// <summary>
    /// Fetches a background by URL into memory. Blank input, an unresolvable URL, no token where
    /// one is needed, a non-success status, an empty body and any exception all return null.
    /// </summary>
    public async Task<CloudMediaDownloadResult?> DownloadBackgroundAsync(string mediaUrl, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(mediaUrl))
            return null;

        try
        {
            // The URL is first moved onto the current host; if normalization returns null the
            // original value is tried instead.
            var normalized = NormalizeCloudPath(mediaUrl);
            if (!TryBuildAbsoluteUri(normalized ?? mediaUrl, out var uri))
                return null;

            // Only same-host /api/ URLs get a bearer token; others are fetched without
            // authorization headers.
            using var req = await CreateBackgroundDownloadRequestAsync(uri, ct);
            if (req is null)
            {
                _logger.LogWarning("Cloud background download skipped: no access token for {Url}", uri);
                return null;
            }

            // ResponseHeadersRead lets the status be checked before the body is buffered; the full
            // body is still read into memory below.
            using var response = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("Cloud background download failed ({StatusCode}) for {Url}", (int)response.StatusCode, uri);
                return null;
            }

            var bytes = await response.Content.ReadAsByteArrayAsync(ct);
            // A zero-length body counts as a failed download.
            if (bytes.Length == 0)
                return null;

            var contentType = response.Content.Headers.ContentType?.MediaType;
            // The content type may be null when the server sends none; the URL reported is the
            // resolved absolute one.
            return new CloudMediaDownloadResult(bytes, contentType, uri.ToString());
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Cloud background download failed for {Url}", mediaUrl);
            return null;
        }
    }

    /// <summary>
    /// Rewrites the three stage background paths in place; null settings are ignored.
    /// </summary>
    private void NormalizeSettingsMediaUrls(UserSettingsDto? settings)
    {
        if (settings is null)
            return;

        settings.StageBg = NormalizeCloudPath(settings.StageBg);
        settings.EmptyStageBackgroundImagePath = NormalizeCloudPath(settings.EmptyStageBackgroundImagePath);
        settings.EmptyStageBackgroundVideoPath = NormalizeCloudPath(settings.EmptyStageBackgroundVideoPath);
    }

    /// <summary>
    /// Returns the same preset when SettingsJson cannot be parsed or neither background URL
    /// changes, so the JSON is reserialized only when a URL was rewritten.
    /// </summary>
    private StageThemePresetDto NormalizeThemeMediaUrls(StageThemePresetDto preset)
    {
        if (!StageThemeContract.TryParseAndNormalize(preset.SettingsJson, out var theme, out _, out _))
            return preset;

        var changed = false;
        var imageUrl = NormalizeCloudPath(theme.Background.ImageUrl);
        if (!string.Equals(imageUrl, theme.Background.ImageUrl, StringComparison.Ordinal))
        {
            theme.Background.ImageUrl = imageUrl;
            changed = true;
        }

        var videoUrl = NormalizeCloudPath(theme.Background.VideoUrl);
        if (!string.Equals(videoUrl, theme.Background.VideoUrl, StringComparison.Ordinal))
        {
            theme.Background.VideoUrl = videoUrl;
            changed = true;
        }

        if (!changed)
            return preset;

        // The replacement is built from Id, Name, IsBuiltIn and the reserialized settings.
        return new StageThemePresetDto
        {
            Id = preset.Id,
            Name = preset.Name,
            IsBuiltIn = preset.IsBuiltIn,
            SettingsJson = StageThemeContract.Serialize(theme)
        };
    }

    /// <summary>
    /// Maps a media reference onto the current API host. Blank or unparsable values, relative
    /// values without a leading slash, and absolute URLs outside the recognized storage and
    /// background patterns come back unchanged.
    /// </summary>
    private string? NormalizeCloudPath(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return value;
        }

        // RelativeOrAbsolute accepts both "/api/backgrounds?key=x" and full URLs, which are told
        // apart just below.
        if (!Uri.TryCreate(value, UriKind.RelativeOrAbsolute, out var uri))
        {
            return value;
        }

        if (uri.IsAbsoluteUri)
        {
            // Normalize older/stale absolute URLs to the active cloud host by extracting the storage key.
            if (_http.BaseAddress is not null &&
                TryExtractBackgroundStorageKey(uri, out var key))
            {
                var normalized = "/api/backgrounds?key=" + Uri.EscapeDataString(key);
                return new Uri(_http.BaseAddress, normalized).ToString();
            }

            // Move background API paths on another host onto the current host.
            if (_http.BaseAddress is not null &&
                uri.AbsolutePath.StartsWith("/api/backgrounds", StringComparison.OrdinalIgnoreCase))
            {
                // Uri.Compare returns 0 for a matching scheme and host, so only URLs on a
                // different host are rewritten, keeping their path and query.
                if (!Uri.Compare(uri, _http.BaseAddress, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase)
                    .Equals(0))
                {
                    return new Uri(_http.BaseAddress, uri.PathAndQuery).ToString();
                }
            }

            return value;
        }

        if (_http.BaseAddress is null)
        {
            return value;
        }

        // A relative value without a leading slash, such as "images/a.jpg", is not combined with
        // the base.
        if (!value.StartsWith("/", StringComparison.Ordinal))
        {
            return value;
        }

        return new Uri(_http.BaseAddress, value).ToString();
    }

    /// <summary>
    /// Accepts a path as a storage key only when its unescaped path, without outer slashes, starts
    /// with backgrounds/, theme-backgrounds/ or desktop/; for example "/desktop/u1/bg.png" gives
    /// "desktop/u1/bg.png". The key is empty whenever this returns false.
    /// </summary>
    private static bool TryExtractBackgroundStorageKey(Uri uri, out string key)
    {
        key = string.Empty;
        var path = Uri.UnescapeDataString(uri.AbsolutePath ?? string.Empty).Trim('/');
        if (string.IsNullOrWhiteSpace(path))
            return false;

        if (path.StartsWith("backgrounds/", StringComparison.OrdinalIgnoreCase) ||
            path.StartsWith("theme-backgrounds/", StringComparison.OrdinalIgnoreCase) ||
            path.StartsWith("desktop/", StringComparison.OrdinalIgnoreCase))
        {
            key = path;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Returns null only when authentication is needed and no token is available.
    /// </summary>
    private async Task<HttpRequestMessage?> CreateBackgroundDownloadRequestAsync(Uri uri, CancellationToken ct)
    {
        if (!RequiresAuthenticatedBackgroundDownload(uri))
        {
            return new HttpRequestMessage(HttpMethod.Get, uri);
        }

        return await CreateAuthorizedRequestAsync(HttpMethod.Get, uri, ct);
    }

    /// <summary>
    /// True only for an absolute URL with the same scheme and host as BaseAddress whose path starts
    /// with /api/, so the bearer token is attached only to requests for the API's own host.
    /// </summary>
    private bool RequiresAuthenticatedBackgroundDownload(Uri uri)
    {
        if (_http.BaseAddress is null || !uri.IsAbsoluteUri || !_http.BaseAddress.IsAbsoluteUri)
            return false;

        if (!Uri.Compare(uri, _http.BaseAddress, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase).Equals(0))
            return false;

        return uri.AbsolutePath.StartsWith("/api/", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// An absolute value is used as is; a relative one is resolved against BaseAddress, and without
    /// a base it fails.
    /// </summary>
    private bool TryBuildAbsoluteUri(string value, out Uri uri)
    {
        if (Uri.TryCreate(value, UriKind.Absolute, out uri!))
        {
            return true;
        }

        if (_http.BaseAddress is null)
        {
            uri = null!;
            return false;
        }

        return Uri.TryCreate(_http.BaseAddress, value, out uri!);
    }

    /// <summary>
    /// GET and deserialize to T. Returns default for no token, a non-success status or any
    /// exception, so callers cannot tell these apart from a null body. Failures on the ping path go
    /// to the structured ping log instead of the general warnings.
    /// </summary>
    private async Task<T?> GetAuthorizedJsonAsync<T>(string path, CancellationToken ct)
    {
        try
        {
            var req = await CreateAuthorizedRequestAsync(HttpMethod.Get, path, ct);
            if (req is null)
            {
                _logger.LogWarning("Cloud GET skipped: no access token for {Path}", path);
                if (IsPingPath(path))
                {
                    LogPingFailure("missing_access_token", path);
                }
                return default;
            }

            _logger.LogDebug("Cloud GET request to: {Path}", path);
            using var response = await _http.SendAsync(req, ct);
            if (!response.IsSuccessStatusCode)
            {
                var category = CategorizeResponseFailure(response.StatusCode);
                if (IsPingPath(path))
                {
                    LogPingFailure(category, path, statusCode: (int)response.StatusCode);
                }
                else
                {
                    _logger.LogWarning("Cloud GET failed ({StatusCode}) for {Path}: {ReasonPhrase}", (int)response.StatusCode, path, response.ReasonPhrase);
                }
                // The error body is read so NoteRefusal can look for a blocked entitlement in 403
                // answers; only its length is logged.
                var body = await response.Content.ReadAsStringAsync(ct);
                if (!string.IsNullOrWhiteSpace(body))
                {
                    _logger.LogDebug("Cloud GET error response body length={BodyLength}", body.Length);
                }
                NoteRefusal(response.StatusCode, body);
                return default;
            }

            _logger.LogDebug("Cloud GET successful ({StatusCode}) for {Path}", (int)response.StatusCode, path);
            // Deserialization errors are caught below and also yield default.
            return await response.Content.ReadFromJsonAsync<T>(ct);
        }
        catch (Exception ex)
        {
            if (IsPingPath(path))
            {
                var category = CategorizeExceptionFailure(ex);
                var exceptionMessage = SummarizeException(ex);
                LogPingFailure(category, path, exceptionMessage: exceptionMessage);
            }
            else
            {
                _logger.LogError(ex, "Cloud GET exception for {Path}", path);
            }
            return default;
        }
    }

    /// <summary>
    /// POST with a JSON body. Failures return default, and refused 403 answers go through
    /// NoteRefusal like GET.
    /// </summary>
    private async Task<TOut?> PostAuthorizedJsonAsync<TIn, TOut>(string path, TIn payload, CancellationToken ct)
    {
        try
        {
            var req = await CreateAuthorizedRequestAsync(HttpMethod.Post, path, ct);
            if (req is null)
            {
                _logger.LogWarning("Cloud POST skipped: no access token for {Path}", path);
                return default;
            }
            req.Content = JsonContent.Create(payload);

            using var response = await _http.SendAsync(req, ct);
            if (!response.IsSuccessStatusCode)
            {
                var body = await response.Content.ReadAsStringAsync(ct);
                _logger.LogWarning("Cloud POST failed ({StatusCode}) for {Path}. BodyLength={BodyLength} Reason={ReasonPhrase}", (int)response.StatusCode, path, body?.Length ?? 0, response.ReasonPhrase);
                NoteRefusal(response.StatusCode, body);
                return default;
            }

            return await response.Content.ReadFromJsonAsync<TOut>(ct);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Cloud POST exception for {Path}", path);
            return default;
        }
    }

    /// <summary>
    /// Reports only whether the status was a success; the response body is ignored and any
    /// exception gives false.
    /// </summary>
    private async Task<bool> PostAuthorizedAsync<TIn>(string path, TIn payload, CancellationToken ct)
    {
        try
        {
            var req = await CreateAuthorizedRequestAsync(HttpMethod.Post, path, ct);
            if (req is null)
            {
                return false;
            }
            req.Content = JsonContent.Create(payload);

            using var response = await _http.SendAsync(req, ct);
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns false for no token, a non-success status or any exception.
    /// </summary>
    private async Task<bool> DeleteAuthorizedAsync(string path, CancellationToken ct)
    {
        try
        {
            var req = await CreateAuthorizedRequestAsync(HttpMethod.Delete, path, ct);
            if (req is null)
            {
                return false;
            }

            using var response = await _http.SendAsync(req, ct);
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Unlike the POST and GET helpers, failures here are neither logged at warning level nor
    /// passed to NoteRefusal.
    /// </summary>
    private async Task<TOut?> PutAuthorizedJsonAsync<TIn, TOut>(string path, TIn payload, CancellationToken ct)
    {
        try
        {
            var req = await CreateAuthorizedRequestAsync(HttpMethod.Put, path, ct);
            if (req is null)
            {
                return default;
            }
            req.Content = JsonContent.Create(payload);

            using var response = await _http.SendAsync(req, ct);
            if (!response.IsSuccessStatusCode)
            {
                return default;
            }

            return await response.Content.ReadFromJsonAsync<TOut>(ct);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Cloud PUT failed: {Path}", path);
            return default;
        }
    }

    /// <summary>
    /// Builds a request for a path relative to BaseAddress with the bearer token and tracing
    /// headers, or returns null when no token is available, which every caller treats as a skipped
    /// call.
    /// </summary>
    private async Task<HttpRequestMessage?> CreateAuthorizedRequestAsync(HttpMethod method, string path, CancellationToken ct)
    {
        var token = await _auth.GetAccessTokenAsync(ct);
        if (string.IsNullOrWhiteSpace(token))
        {
            return null;
        }

        var req = new HttpRequestMessage(method, path);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // A fresh correlation id per request, while the instance id stays fixed for this client
        // and the device id comes from the auth service.
        req.Headers.TryAddWithoutValidation("X-Correlation-ID", Guid.NewGuid().ToString("N"));
        req.Headers.TryAddWithoutValidation("X-App-Instance-ID", _appInstanceId);
        req.Headers.TryAddWithoutValidation("X-Device-ID", _auth.DeviceId);
        return req;
    }

    /// <summary>
    /// Same as the path overload but takes an absolute Uri, used for background downloads that may
    /// point at a URL outside the base path.
    /// </summary>
    private async Task<HttpRequestMessage?> CreateAuthorizedRequestAsync(HttpMethod method, Uri uri, CancellationToken ct)
    {
        var token = await _auth.GetAccessTokenAsync(ct);
        if (string.IsNullOrWhiteSpace(token))
        {
            return null;
        }

        var req = new HttpRequestMessage(method, uri);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        req.Headers.TryAddWithoutValidation("X-Correlation-ID", Guid.NewGuid().ToString("N"));
        req.Headers.TryAddWithoutValidation("X-App-Instance-ID", _appInstanceId);
        req.Headers.TryAddWithoutValidation("X-Device-ID", _auth.DeviceId);
        return req;
    }

    /// <summary>Raises EntitlementRefused for a 403 answer whose entitlement says the account is blocked.</summary>
    private void NoteRefusal(System.Net.HttpStatusCode statusCode, string? body)
    {
        // Only 403 answers with a non-blank body are examined; every other status returns at once.
        if (statusCode != System.Net.HttpStatusCode.Forbidden || string.IsNullOrWhiteSpace(body))
            return;
        try
        {
            // Web options read camelCase, case-insensitive property names; the event fires only
            // when the body has an entitlement whose Status is exactly "Blocked".
            if (JsonSerializer.Deserialize<DesktopOperationResponseDto>(body, JsonSerializerOptions.Web) is { Entitlement: { Status: "Blocked" } entitlement } refusal)
            {
                // The refusal's code and message are copied onto the entitlement so handlers get
                // them in one object.
                entitlement.FailureCode = refusal.Code;
                entitlement.UserMessage = refusal.Message;
                EntitlementRefused?.Invoke(entitlement);
            }
        }
        catch (JsonException)
        {
        }
    }

    /// <summary>
    /// Example: 401 gives "401_invalid_token", 503 gives "5xx", 404 gives "http_404".
    /// </summary>
    private static string CategorizeResponseFailure(System.Net.HttpStatusCode statusCode)
    {
        var code = (int)statusCode;
        if (code == 401) return "401_invalid_token";
        if (code == 403) return "403_revoked";
        if (code >= 500) return "5xx";
        return $"http_{code}";
    }

    /// <summary>
    /// Maps an exception to a log category. TaskCanceledException is checked first, then message
    /// text for DNS and then SSL/TLS, and only then JsonException, so a message mentioning DNS, SSL
    /// or TLS decides the category before the type does.
    /// </summary>
    private static string CategorizeExceptionFailure(Exception ex)
    {
        if (ex is TaskCanceledException)
        {
            return "network_timeout";
        }

        var msg = ex.Message;
        if (msg.Contains("No such host is known", StringComparison.OrdinalIgnoreCase) ||
            msg.Contains("Name or service not known", StringComparison.OrdinalIgnoreCase) ||
            msg.Contains("DNS", StringComparison.OrdinalIgnoreCase))
        {
            return "dns";
        }

        if (msg.Contains("SSL", StringComparison.OrdinalIgnoreCase) ||
            msg.Contains("TLS", StringComparison.OrdinalIgnoreCase))
        {
            return "tls";
        }

        if (ex is JsonException)
        {
            return "deserialize_error";
        }

        return "unknown_exception";
    }

    /// <summary>
    /// Exact, case-insensitive match against the one ping path.
    /// </summary>
    private static bool IsPingPath(string path)
    {
        return string.Equals(path, "api/desktop/v1/me/ping", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// One structured warning for every ping failure, carrying the category, path, optional status
    /// code and exception text, and this client's instance id.
    /// </summary>
    private void LogPingFailure(string category, string path, int? statusCode = null, string? exceptionMessage = null)
    {
        _logger.LogWarning(
            "auth_event={AuthEvent} reason_category={Category} path={Path} status_code={StatusCode} exception={ExceptionMessage} app_instance_id={AppInstanceId}",
            "ping_failure",
            category,
            path,
            statusCode,
            exceptionMessage,
            _appInstanceId);
    }

    /// <summary>
    /// Uses the innermost exception's message, which usually names the root cause, and falls back
    /// to the outer exception's type name when that message is blank.
    /// </summary>
    private static string SummarizeException(Exception ex)
    {
        var baseEx = ex.GetBaseException();
        var message = baseEx.Message;
        if (!string.IsNullOrWhiteSpace(message))
        {
            return message;
        }

        return ex.GetType().Name;
    }
}
