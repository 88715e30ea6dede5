/*
 * Decides at startup whether to show release highlights for the running version. It compares that
 * version with versions kept in a JSON state file under the user profile and, only when the
 * version changed and was not yet marked seen, fetches the configured updates feed.
 * EvaluateStartupAsync loads the state, records the launched version, then suppresses the
 * highlights when the feed reports a newer latest release or offers none.
 * MarkCurrentVersionSeenAsync records the current version as seen, so later launches of it show
 * nothing. Feed and file errors are logged or swallowed and become a "don't show" result instead
 * of exceptions.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using TelriRix.Application.Configuration;

namespace TelriRix.Desktop.Services
{
    public sealed class WhatsNewService
    {
        private readonly ILogger<WhatsNewService> _logger;
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly PublicWebOptions _publicWebOptions;
        /// <summary>
        /// One options instance serves both the feed and the state file, so state properties are
        /// written and read with the same web (camelCase) naming.
        /// </summary>
        private readonly JsonSerializerOptions _jsonOptions = new(JsonSerializerDefaults.Web)
        {
            PropertyNameCaseInsensitive = true
        };

        public WhatsNewService(
            ILogger<WhatsNewService> logger,
            IHttpClientFactory httpClientFactory,
            IOptions<PublicWebOptions> publicWebOptions)
        {
            _logger = logger;
            _httpClientFactory = httpClientFactory;
            _publicWebOptions = publicWebOptions.Value;
        }

        /// <summary>
        /// Recomputed by reflection on every access; EvaluateStartupAsync reads it once into a
        /// local so all checks use one value.
        /// </summary>
        public string CurrentVersion => ResolveCurrentVersion();

        public async Task<WhatsNewDecision> EvaluateStartupAsync(CancellationToken ct = default)
        {
            var version = CurrentVersion;
            var state = await LoadStateAsync(ct);

            // A missing file, an unreadable file or an empty value all land here and count as a
            // first run. Both versions are set to the current one, so a fresh install shows
            // nothing now and on its next launch.
            if (string.IsNullOrWhiteSpace(state.LastLaunchedVersion))
            {
                state.LastLaunchedVersion = version;
                state.LastSeenVersion = version;
                await SaveStateAsync(state, ct);
                return new WhatsNewDecision(false, version, null, Array.Empty<string>());
            }

            var isNewVersion = !string.Equals(
                state.LastLaunchedVersion,
                version,
                StringComparison.OrdinalIgnoreCase);

            // Saved before the feed is fetched, so the launch counts even if the fetch fails. For
            // example, with state 1.2.0 and version 1.3.0, 1.3.0 is stored now. The next 1.3.0
            // launch finds no version change and never retries, so each upgrade gets a single
            // chance.
            state.LastLaunchedVersion = version;
            await SaveStateAsync(state, ct);

            // Also skips when the version was already marked seen, such as after
            // MarkCurrentVersionSeenAsync ran and the user went back to an older build and then
            // upgraded again.
            if (!isNewVersion || string.Equals(state.LastSeenVersion, version, StringComparison.OrdinalIgnoreCase))
                return new WhatsNewDecision(false, version, null, Array.Empty<string>());

            var snapshot = await FetchReleaseSnapshotAsync(version, ct);
            // If the installed version is 1.3.0 and the feed's latest is v1.4.0, highlights are
            // skipped. A null or unparsable latest makes IsVersionNewer false, and the check
            // passes through.
            if (IsVersionNewer(snapshot.LatestVersion, version))
            {
                _logger.LogDebug(
                    "Skipping What's New for installed version because a newer release is available. Current={CurrentVersion}, Latest={LatestVersion}",
                    version,
                    snapshot.LatestVersion);
                return new WhatsNewDecision(false, version, null, Array.Empty<string>());
            }

            var release = snapshot.Release;
            if (release is null || release.Highlights.Count == 0)
            {
                _logger.LogInformation(
                    "Skipping What's New because release highlights were unavailable. Version={Version}, Url={UpdatesFeedUrl}",
                    version,
                    _publicWebOptions.UpdatesFeedUrl);
                // A release with an empty highlight list still passes on its URL, but ShouldShow
                // stays false.
                return new WhatsNewDecision(false, version, release?.Url, Array.Empty<string>());
            }

            return new WhatsNewDecision(true, version, release.Url, release.Highlights);
        }

        public async Task MarkCurrentVersionSeenAsync(CancellationToken ct = default)
        {
            var state = await LoadStateAsync(ct);
            state.LastSeenVersion = CurrentVersion;
            state.LastLaunchedVersion = CurrentVersion;
            await SaveStateAsync(state, ct);
        }

        /// <summary>
        /// Returns the matching release from the feed for any version. It ignores the feed's latest
        /// version and the stored state.
        /// </summary>
        public async Task<WhatsNewRelease?> FetchReleaseAsync(string version, CancellationToken ct = default)
        {
            var snapshot = await FetchReleaseSnapshotAsync(version, ct);
            return snapshot.Release;
        }

        /// <summary>
        /// The Release in the snapshot is null on a non-success status, an empty release list, no
        /// matching version or any exception. LatestVersion is kept whenever the payload parsed, so
        /// newer-release detection still works without a release list.
        /// </summary>
        private async Task<UpdatesFeedSnapshot> FetchReleaseSnapshotAsync(string version, CancellationToken ct)
        {
            try
            {
                using var client = _httpClientFactory.CreateClient();
                using var response = await client.GetAsync(_publicWebOptions.UpdatesFeedUrl, ct);
                if (!response.IsSuccessStatusCode)
                {
                    _logger.LogInformation(
                        "Updates feed returned {StatusCode} while fetching release notes. Url={UpdatesFeedUrl}",
                        (int)response.StatusCode,
                        _publicWebOptions.UpdatesFeedUrl);
                    return new UpdatesFeedSnapshot(null, null);
                }

                await using var stream = await response.Content.ReadAsStreamAsync(ct);
                var payload = await JsonSerializer.DeserializeAsync<UpdatesFeedPayload>(stream, _jsonOptions, ct);
                if (payload?.Releases is null || payload.Releases.Count == 0)
                {
                    _logger.LogInformation("Updates feed did not include releases. Url={UpdatesFeedUrl}", _publicWebOptions.UpdatesFeedUrl);
                    return new UpdatesFeedSnapshot(null, payload?.Latest?.Version ?? payload?.Latest?.VersionTag);
                }

                // Both sides are trimmed and stripped of a leading v or V, so "v1.3.0 " matches a
                // feed entry "1.3.0". An entry matches through either Version or VersionTag, and
                // the first match in feed order wins.
                var normalizedVersion = version.Trim().TrimStart('v', 'V');
                var release = payload.Releases.FirstOrDefault(r =>
                    string.Equals((r.Version ?? string.Empty).Trim().TrimStart('v', 'V'), normalizedVersion, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals((r.VersionTag ?? string.Empty).Trim().TrimStart('v', 'V'), normalizedVersion, StringComparison.OrdinalIgnoreCase));
                if (release is null)
                {
                    _logger.LogInformation(
                        "Updates feed did not include requested release. Version={Version}, Url={UpdatesFeedUrl}",
                        version,
                        _publicWebOptions.UpdatesFeedUrl);
                    return new UpdatesFeedSnapshot(null, payload.Latest?.Version ?? payload.Latest?.VersionTag);
                }

                _logger.LogInformation(
                    "Fetched release highlights. Version={Version}, HighlightCount={HighlightCount}, Url={ReleaseUrl}",
                    release.Version ?? normalizedVersion,
                    release.Highlights?.Count ?? 0,
                    release.Url ?? "<none>");

                // When the feed gives no URL, one is built from the options using the version.
                // Null highlights become an empty list, which EvaluateStartupAsync then treats as
                // "nothing to show".
                var releaseResult = new WhatsNewRelease(
                    release.Version ?? normalizedVersion,
                    string.IsNullOrWhiteSpace(release.Url) ? _publicWebOptions.BuildUpdatesVersionUrl(release.Version ?? normalizedVersion) : release.Url,
                    release.Highlights ?? new List<string>());
                return new UpdatesFeedSnapshot(
                    releaseResult,
                    payload.Latest?.Version ?? payload.Latest?.VersionTag);
            }
            catch (Exception ex)
            {
                // Catches network errors, malformed JSON and also cancellation through ct, since
                // OperationCanceledException derives from Exception. All of them give an empty
                // snapshot.
                _logger.LogInformation(ex, "Failed to fetch updates feed. Url={UpdatesFeedUrl}", _publicWebOptions.UpdatesFeedUrl);
                return new UpdatesFeedSnapshot(null, null);
            }
        }

        /// <summary>
        /// Compares numeric parts from left to right, treating missing parts as zero. "1.2" against
        /// "1.2.0" gives false, and "1.10" against "1.9" gives true. If either side fails to parse,
        /// the result is false.
        /// </summary>
        private static bool IsVersionNewer(string? candidate, string? current)
        {
            var left = NormalizeVersion(candidate);
            var right = NormalizeVersion(current);
            if (left is null || right is null)
                return false;

            var max = Math.Max(left.Length, right.Length);
            for (var i = 0; i < max; i++)
            {
                var l = i < left.Length ? left[i] : 0;
                var r = i < right.Length ? right[i] : 0;
                if (l != r)
                    return l > r;
            }

            return false;
        }

        /// <summary>
        /// Strips a leading v or V, keeps the text before the first '-', and splits on dots,
        /// dropping empty parts. "v2.0.1-beta.3" becomes [2, 0, 1]. Any part that is not an int,
        /// such as "3+abc" or "x", makes the whole result null.
        /// </summary>
        private static int[]? NormalizeVersion(string? version)
        {
            var normalized = (version ?? string.Empty).Trim().TrimStart('v', 'V');
            if (string.IsNullOrWhiteSpace(normalized))
                return null;

            var main = normalized.Split('-', 2, StringSplitOptions.None)[0];
            var parts = main.Split('.', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
                return null;

            var values = new int[parts.Length];
            for (var i = 0; i < parts.Length; i++)
            {
                if (!int.TryParse(parts[i], out values[i]))
                    return null;
            }

            return values;
        }

        /// <summary>
        /// "1.4.0+abc123" becomes "1.4.0". Without an informational version it falls back to
        /// Major.Minor.Build, with an unset Build (-1) clamped to 0. With no entry assembly it
        /// returns "dev", which NormalizeVersion cannot parse.
        /// </summary>
        private static string ResolveCurrentVersion()
        {
            var assembly = Assembly.GetEntryAssembly();
            var info = assembly?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            if (!string.IsNullOrWhiteSpace(info))
            {
                var plusIndex = info.IndexOf('+');
                if (plusIndex >= 0)
                    info = info[..plusIndex];
                info = info.Trim();
                if (!string.IsNullOrWhiteSpace(info))
                    return info.TrimStart('v', 'V');
            }

            var version = assembly?.GetName().Version;
            if (version is not null)
                return $"{version.Major}.{version.Minor}.{Math.Max(0, version.Build)}";

            return "dev";
        }

        /// <summary>
        /// A corrupt or unreadable file yields a fresh state, and EvaluateStartupAsync then treats
        /// it as a first run.
        /// </summary>
        private async Task<WhatsNewState> LoadStateAsync(CancellationToken ct)
        {
            try
            {
                var path = GetStateFilePath();
                if (!File.Exists(path))
                    return new WhatsNewState();

                await using var stream = File.OpenRead(path);
                var state = await JsonSerializer.DeserializeAsync<WhatsNewState>(stream, _jsonOptions, ct);
                return state ?? new WhatsNewState();
            }
            catch
            {
                return new WhatsNewState();
            }
        }

        /// <summary>
        /// File.Create truncates an existing file. Failures are only logged at debug level, so the
        /// state may stay stale and the same decision can repeat on the next launch.
        /// </summary>
        private async Task SaveStateAsync(WhatsNewState state, CancellationToken ct)
        {
            try
            {
                var path = GetStateFilePath();
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                await using var stream = File.Create(path);
                await JsonSerializer.SerializeAsync(stream, state, _jsonOptions, ct);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Failed to persist What's New state");
            }
        }

        /// <summary>
        /// The state file sits in a folder named by AppConstants.AppDataFolderNameWithDot under the
        /// user profile. SaveStateAsync creates that folder.
        /// </summary>
        private static string GetStateFilePath()
        {
            var root = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                AppConstants.AppDataFolderNameWithDot);
            return Path.Combine(root, "whats-new-state.json");
        }

        private sealed class UpdatesFeedPayload
        {
            public UpdatesFeedRelease? Latest { get; set; }
            public List<UpdatesFeedRelease>? Releases { get; set; }
        }

        private sealed class UpdatesFeedRelease
        {
            public string? Version { get; set; }
            public string? VersionTag { get; set; }
            public string? Url { get; set; }
            public List<string>? Highlights { get; set; }
        }

        /// <summary>
        /// LastLaunchedVersion changes on every startup evaluation. LastSeenVersion changes only on
        /// a first run or through MarkCurrentVersionSeenAsync.
        /// </summary>
        private sealed class WhatsNewState
        {
            public string? LastSeenVersion { get; set; }
            public string? LastLaunchedVersion { get; set; }
        }

        /// <summary>
        /// LatestVersion takes the feed's latest entry's Version, or its VersionTag when Version is
        /// null.
        /// </summary>
        private sealed record UpdatesFeedSnapshot(WhatsNewRelease? Release, string? LatestVersion);
    }

    /// <summary>
    /// ShouldShow is true only when the feed had a matching release with at least one highlight and
    /// reported no newer latest version.
    /// </summary>
    public sealed record WhatsNewDecision(
        bool ShouldShow,
        string Version,
        string? Url,
        IReadOnlyList<string> Highlights);

    public sealed record WhatsNewRelease(
        string Version,
        string? Url,
        IReadOnlyList<string> Highlights);
}
