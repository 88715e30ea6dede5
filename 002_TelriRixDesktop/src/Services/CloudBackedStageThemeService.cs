/*
 * Wraps a local desktop theme store and adds cloud sync, gated by the auth guard's cloud
 * permission. Every read loads the local copy first. When the cloud answers, its presets get their
 * background image and video downloaded to local files, are merged with the local copy, and are
 * returned, with non-built-in presets cached back locally. Writes and deletes go to the local
 * store first and then to the cloud, and a null or false cloud result leaves the local outcome in
 * place. Before upload, local media paths are swapped for their source URLs, or uploaded as files.
 */
using Microsoft.Extensions.Logging;
using TelriRix.Application.DTOs;
using TelriRix.Application.Interfaces;
using TelriRix.Infrastructure.Services;

namespace TelriRix.Desktop.Services;

/// <summary>
/// Every public method touches the local store before or instead of the cloud, so the local copy
/// stays usable when cloud calls are blocked or fail.
/// </summary>
public sealed class CloudBackedStageThemeService : IStageThemeService
{
    private readonly DesktopStageThemeService _local;
    private readonly ICloudApiClient _cloud;
    /// <summary>
    /// Translates between remote media URLs and the local files downloaded from them, in both
    /// directions; the merge and upload logic rely on both lookups.
    /// </summary>
    private readonly DesktopCloudMediaMaterializer _mediaMaterializer;
    /// <summary>
    /// Its IsCloudAllowed flag is the single gate for every cloud call, and its Reason is only
    /// logged.
    /// </summary>
    private readonly IAuthGuardService _authGuard;
    private readonly ILogger<CloudBackedStageThemeService> _logger;

    /// <summary>
    /// Adds optional cloud-library sync while keeping local behavior.
    /// </summary>
    public CloudBackedStageThemeService(
        DesktopStageThemeService local,
        ICloudApiClient cloud,
        DesktopCloudMediaMaterializer mediaMaterializer,
        IAuthGuardService authGuard,
        ILogger<CloudBackedStageThemeService> logger)
    {
        _local = local;
        _cloud = cloud;
        _mediaMaterializer = mediaMaterializer;
        _authGuard = authGuard;
        _logger = logger;
    }

    /// <summary>
    /// Gets presets with cloud merge fallback to local.
    /// </summary>
    public async Task<List<StageThemePresetDto>> GetPresetsAsync(string userId)
    {
        // Loaded before the cloud check so it is the result on every path where the cloud is
        // blocked or returns null.
        var localThemes = await _local.GetPresetsAsync(userId);
        if (CanUseCloud())
        {
            var cloudThemes = await _cloud.GetThemesAsync();
            if (cloudThemes is not null)
            {
                // The raw cloud versions are kept by Id next to the materialized ones, because the
                // merge compares the raw cloud URL with the URL the local file came from.
                var materializedCloudThemes = await MaterializeThemeMediaAsync(cloudThemes, CancellationToken.None);
                var rawCloudById = cloudThemes.ToDictionary(t => t.Id, t => t);
                var localById = localThemes.ToDictionary(t => t.Id, t => t);
                // Only user presets are cached, one save at a time; a failed save is swallowed so
                // the rest of the list is still cached and returned.
                foreach (var preset in materializedCloudThemes.Where(t => !t.IsBuiltIn))
                {
                    // A blank userId skips caching but still returns the merged cloud list.
                    if (!string.IsNullOrWhiteSpace(userId))
                    {
                        try
                        {
                            rawCloudById.TryGetValue(preset.Id, out var cloudRaw);
                            var toCache = localById.TryGetValue(preset.Id, out var localPreset)
                                ? MergePresetForDesktop(preset, cloudRaw ?? preset, localPreset)
                                : preset;
                            await _local.SavePresetAsync(userId, toCache);
                        }
                        catch
                        {
                            // Ignore cache refresh failures.
                        }
                    }
                }

                // The returned list is built from cloud presets merged with their local twins, so
                // local-only presets are not in it. Built-ins come first, then names ignoring
                // case: built-in "Zed" precedes user "alpha", which precedes user "Beta".
                return materializedCloudThemes
                    .Select(t => localById.TryGetValue(t.Id, out var localPreset)
                        ? MergePresetForDesktop(t, rawCloudById.TryGetValue(t.Id, out var cloudRaw) ? cloudRaw : t, localPreset)
                        : t)
                    .ToDictionary(p => p.Id, p => p)
                    .Values
                    .OrderBy(p => p.IsBuiltIn ? 0 : 1)
                    .ThenBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
        }
        else
        {
            _logger.LogDebug("Cloud theme list blocked_by_auth_state ({Reason})", _authGuard.Reason);
        }

        return localThemes;
    }

    /// <summary>
    /// Gets one preset from cloud first, local fallback.
    /// </summary>
    public async Task<StageThemePresetDto?> GetPresetAsync(Guid id, string userId)
    {
        // The local read comes first so it can feed the merge and serve as the fallback; when
        // local is null the merge returns the cloud preset as is.
        var local = await _local.GetPresetAsync(id, userId);
        if (CanUseCloud())
        {
            var cloud = await _cloud.GetThemeAsync(id);
            if (cloud is not null)
            {
                var cloudRaw = cloud;
                cloud = await MaterializeThemeMediaAsync(cloud, CancellationToken.None);
                return MergePresetForDesktop(cloud, cloudRaw, local);
            }
        }

        return local;
    }

    /// <summary>
    /// Saves locally first, then syncs to cloud when allowed.
    /// </summary>
    public async Task<StageThemePresetDto> SavePresetAsync(string userId, StageThemePresetDto preset)
    {
        // Always save locally for offline-first behavior.
        var localSaved = await _local.SavePresetAsync(userId, preset);
        // Diagnostic logging at each save stage traces the strip full-width flags through the
        // round-trip.
        LogStripFullWidthFlags("theme_save_local", localSaved);

        if (!CanUseCloud())
        {
            _logger.LogDebug("Cloud theme save deferred: offline_grace_local_only ({Reason})", _authGuard.Reason);
            return localSaved;
        }

        // The payload replaces local media paths with their remote sources or uploaded URLs, so
        // the cloud never stores paths that exist only on this machine.
        var cloudPayload = await BuildCloudPresetAsync(localSaved, CancellationToken.None);
        LogStripFullWidthFlags("theme_save_cloud_payload", cloudPayload);
        var cloudSaved = await _cloud.SaveThemeAsync(cloudPayload);
        // A null response means the cloud save did not happen, so the local result is returned
        // unchanged.
        if (cloudSaved is null)
        {
            _logger.LogInformation("Cloud theme save deferred; local copy retained.");
            return localSaved;
        }

        LogStripFullWidthFlags("theme_save_cloud_response", cloudSaved);
        var cloudSavedRaw = cloudSaved;
        cloudSaved = await MaterializeThemeMediaAsync(cloudSaved, CancellationToken.None);
        // preferLocal is true here because the caller just saved these flags, so a differing cloud
        // value must not overwrite them.
        var merged = MergePresetForDesktop(cloudSaved, cloudSavedRaw, localSaved, preferLocalStripFullWidth: true);
        LogStripFullWidthFlags("theme_save_merged", merged);
        try
        {
            // The cache refresh stores the merged version; if it fails, the merged preset is still
            // returned.
            await _local.SavePresetAsync(userId, merged);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to refresh local theme cache after cloud save for preset {PresetId}", merged.Id);
        }

        return merged;
    }

    /// <summary>
    /// Deletes locally and attempts cloud delete when allowed.
    /// </summary>
    public async Task DeletePresetAsync(Guid id, string userId)
    {
        // The local delete happens regardless of cloud state; a false cloud result is only logged,
        // not retried.
        await _local.DeletePresetAsync(id, userId);
        if (!CanUseCloud())
        {
            return;
        }

        var deleted = await _cloud.DeleteThemeAsync(id);
        if (!deleted)
        {
            _logger.LogInformation("Cloud theme delete deferred; local delete applied.");
        }
    }

    /// <summary>
    /// Duplicates cloud first, local fallback.
    /// </summary>
    public async Task<StageThemePresetDto> DuplicatePresetAsync(Guid id, string userId, string newName)
    {
        if (CanUseCloud())
        {
            // A cloud duplicate gets a cloud-assigned preset, which is then materialized and
            // cached locally.
            var cloudCopy = await _cloud.DuplicateThemeAsync(id, newName);
            if (cloudCopy is not null)
            {
                // Cache duplicated cloud theme locally so immediate local lookups succeed.
                cloudCopy = await MaterializeThemeMediaAsync(cloudCopy, CancellationToken.None);
                try
                {
                    await _local.SavePresetAsync(userId, cloudCopy);
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Failed to cache duplicated cloud theme locally.");
                }

                return cloudCopy;
            }
        }

        try
        {
            // Reached when the cloud is blocked or returned null. The filter catches only when the
            // cloud is currently allowed, so offline callers see the local exception directly.
            return await _local.DuplicatePresetAsync(id, userId, newName);
        }
        catch (InvalidOperationException ex) when (CanUseCloud())
        {
            // Local source theme is gone, but cloud theme may still exist.
            _logger.LogDebug(ex, "Local source theme missing during duplicate; attempting cloud source fallback.");
            var cloudSource = await _cloud.GetThemeAsync(id);
            if (cloudSource is not null)
            {
                cloudSource = await MaterializeThemeMediaAsync(cloudSource, CancellationToken.None);
                // The seed copies only name and settings, not Id or IsBuiltIn, so the local store
                // treats it as a new user preset.
                var seed = new StageThemePresetDto
                {
                    Name = newName,
                    SettingsJson = cloudSource.SettingsJson
                };
                return await _local.SavePresetAsync(userId, seed);
            }

            // A bare throw rethrows the original local exception when the cloud has no source
            // either.
            throw;
        }
    }

    private bool CanUseCloud() => _authGuard.IsCloudAllowed;

    /// <summary>
    /// Unparseable settings are sent as they are. Otherwise the normalized settings are
    /// re-serialized even if neither URL changed.
    /// </summary>
    private async Task<StageThemePresetDto> BuildCloudPresetAsync(StageThemePresetDto source, CancellationToken ct)
    {
        if (!StageThemeContract.TryParseAndNormalize(
                source.SettingsJson,
                out var dto,
                out _,
                out _))
        {
            return source;
        }

        dto.Background.ImageUrl = await ResolveCloudMediaPathAsync(dto.Background.ImageUrl, ct);
        dto.Background.VideoUrl = await ResolveCloudMediaPathAsync(dto.Background.VideoUrl, ct);

        return new StageThemePresetDto
        {
            Id = source.Id,
            Name = source.Name,
            IsBuiltIn = source.IsBuiltIn,
            SettingsJson = StageThemeContract.Serialize(dto)
        };
    }

    /// <summary>
    /// The order matters: a file the materializer downloaded maps back to its original URL before
    /// any upload is attempted, so cached cloud media is not uploaded again. Remote values pass
    /// through, and only other local files are uploaded.
    /// </summary>
    private async Task<string?> ResolveCloudMediaPathAsync(string? value, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return value;
        }

        if (_mediaMaterializer.TryGetSourceUrlForLocalPath(value, out var sourceUrl))
        {
            return sourceUrl;
        }

        if (!IsLocalFilePath(value))
        {
            return value;
        }

        return await UploadIfLocalFileAsync(value, ct);
    }

    /// <summary>
    /// Repeats the blank and local checks so it stands on its own. An empty upload result keeps the
    /// local path, so the save still succeeds with an unsynced reference.
    /// </summary>
    private async Task<string?> UploadIfLocalFileAsync(string? value, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return value;
        }

        if (!IsLocalFilePath(value))
        {
            return value;
        }

        var uploadedUrl = await _cloud.UploadBackgroundAsync(value, ct);
        return string.IsNullOrWhiteSpace(uploadedUrl) ? value : uploadedUrl;
    }

    /// <summary>
    /// Presets are materialized one after another, in input order.
    /// </summary>
    private async Task<List<StageThemePresetDto>> MaterializeThemeMediaAsync(
        IEnumerable<StageThemePresetDto> presets,
        CancellationToken ct)
    {
        var results = new List<StageThemePresetDto>();
        foreach (var preset in presets)
        {
            results.Add(await MaterializeThemeMediaAsync(preset, ct));
        }

        return results;
    }

    /// <summary>
    /// Returns the original instance when neither URL changes (ordinal comparison), avoiding a
    /// needless re-serialization. Unparseable settings are also returned untouched.
    /// </summary>
    private async Task<StageThemePresetDto> MaterializeThemeMediaAsync(StageThemePresetDto preset, CancellationToken ct)
    {
        if (!StageThemeContract.TryParseAndNormalize(
                preset.SettingsJson,
                out var dto,
                out _,
                out _))
        {
            return preset;
        }

        var changed = false;
        var imageUrl = await _mediaMaterializer.MaterializeMediaPathAsync(dto.Background.ImageUrl, ct);
        if (!string.Equals(imageUrl, dto.Background.ImageUrl, StringComparison.Ordinal))
        {
            dto.Background.ImageUrl = imageUrl;
            changed = true;
        }

        var videoUrl = await _mediaMaterializer.MaterializeMediaPathAsync(dto.Background.VideoUrl, ct);
        if (!string.Equals(videoUrl, dto.Background.VideoUrl, StringComparison.Ordinal))
        {
            dto.Background.VideoUrl = videoUrl;
            changed = true;
        }

        if (!changed)
        {
            return preset;
        }

        return new StageThemePresetDto
        {
            Id = preset.Id,
            Name = preset.Name,
            IsBuiltIn = preset.IsBuiltIn,
            SettingsJson = StageThemeContract.Serialize(dto)
        };
    }

    /// <summary>
    /// Any absolute URI counts as local unless its scheme is http or https, so only web URLs are
    /// treated as remote here. A non-absolute value is local only if it is rooted or names an
    /// existing file: "bg.png" is local only when that file exists relative to the current
    /// directory.
    /// </summary>
    private static bool IsLocalFilePath(string? value)
    {
        if (Uri.TryCreate(value, UriKind.Absolute, out var uri))
        {
            if (uri.IsFile)
            {
                return true;
            }

            return !string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) &&
                   !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);
        }

        return Path.IsPathRooted(value!) || File.Exists(value!);
    }

    /// <summary>
    /// Combines three versions: cloudMaterialized (cloud JSON with downloaded paths), cloudRaw
    /// (cloud JSON as received) and local. A missing local preset or any parse failure returns
    /// cloudMaterialized unchanged.
    /// </summary>
    private StageThemePresetDto MergePresetForDesktop(
        StageThemePresetDto cloudMaterialized,
        StageThemePresetDto? cloudRaw,
        StageThemePresetDto? local,
        bool preferLocalStripFullWidth = false)
    {
        if (local is null)
        {
            return cloudMaterialized;
        }

        if (!StageThemeContract.TryParseAndNormalize(cloudMaterialized.SettingsJson, out var materialized, out _, out _))
        {
            return cloudMaterialized;
        }

        if (!StageThemeContract.TryParseAndNormalize(cloudRaw!.SettingsJson, out var raw, out _, out _))
        {
            return cloudMaterialized;
        }

        if (!StageThemeContract.TryParseAndNormalize(local.SettingsJson, out var localDefinition, out _, out _))
        {
            return cloudMaterialized;
        }

        // Image and video are resolved independently, so one can keep its local file while the
        // other takes the cloud's.
        var changed = false;
        var imagePath = ResolveMediaPathPreference(
            materialized.Background.ImageUrl,
            raw.Background.ImageUrl,
            localDefinition.Background.ImageUrl,
            "image");
        if (!string.Equals(imagePath, materialized.Background.ImageUrl, StringComparison.Ordinal))
        {
            materialized.Background.ImageUrl = imagePath;
            changed = true;
        }

        var videoPath = ResolveMediaPathPreference(
            materialized.Background.VideoUrl,
            raw.Background.VideoUrl,
            localDefinition.Background.VideoUrl,
            "video");
        if (!string.Equals(videoPath, materialized.Background.VideoUrl, StringComparison.Ordinal))
        {
            materialized.Background.VideoUrl = videoPath;
            changed = true;
        }

        // Strip flags may be dropped on cloud round-trip: preserve local desktop settings.
        var cloudHasMainFlag = HasNestedPropertyIgnoreCase(cloudRaw.SettingsJson, "mainText", "stripFullWidth");
        var localHasMainFlag = HasNestedPropertyIgnoreCase(local.SettingsJson, "mainText", "stripFullWidth");
        if (localHasMainFlag &&
            (!cloudHasMainFlag ||
             (preferLocalStripFullWidth && materialized.MainText.StripFullWidth != localDefinition.MainText.StripFullWidth)))
        {
            _logger.LogInformation(
                "Preserving local main strip full-width flag during theme merge. presetId={PresetId} cloudHas={CloudHas} cloudValue={CloudValue} localValue={LocalValue} preferLocal={PreferLocal}",
                cloudMaterialized.Id,
                cloudHasMainFlag,
                materialized.MainText.StripFullWidth,
                localDefinition.MainText.StripFullWidth,
                preferLocalStripFullWidth);
            materialized.MainText.StripFullWidth = localDefinition.MainText.StripFullWidth;
            changed = true;
        }

        // Same rule as above for the reference text strip.
        var cloudHasReferenceFlag = HasNestedPropertyIgnoreCase(cloudRaw.SettingsJson, "referenceText", "stripFullWidth");
        var localHasReferenceFlag = HasNestedPropertyIgnoreCase(local.SettingsJson, "referenceText", "stripFullWidth");
        if (localHasReferenceFlag &&
            (!cloudHasReferenceFlag ||
             (preferLocalStripFullWidth && materialized.ReferenceText.StripFullWidth != localDefinition.ReferenceText.StripFullWidth)))
        {
            _logger.LogInformation(
                "Preserving local reference strip full-width flag during theme merge. presetId={PresetId} cloudHas={CloudHas} cloudValue={CloudValue} localValue={LocalValue} preferLocal={PreferLocal}",
                cloudMaterialized.Id,
                cloudHasReferenceFlag,
                materialized.ReferenceText.StripFullWidth,
                localDefinition.ReferenceText.StripFullWidth,
                preferLocalStripFullWidth);
            materialized.ReferenceText.StripFullWidth = localDefinition.ReferenceText.StripFullWidth;
            changed = true;
        }

        // An unchanged merge returns the original instance rather than re-serialized JSON.
        if (!changed)
        {
            return cloudMaterialized;
        }

        return new StageThemePresetDto
        {
            Id = cloudMaterialized.Id,
            Name = cloudMaterialized.Name,
            IsBuiltIn = cloudMaterialized.IsBuiltIn,
            SettingsJson = StageThemeContract.Serialize(materialized)
        };
    }

    /// <summary>
    /// Stricter than IsLocalFilePath: the file must also exist now, so a local path to a deleted
    /// file is never preferred.
    /// </summary>
    private static bool IsLocalFilePathSafe(string? value)
    {
        return !string.IsNullOrWhiteSpace(value) && IsLocalFilePath(value) && File.Exists(value);
    }

    private string? ResolveMediaPathPreference(
        string? cloudMaterializedPath,
        string? cloudSourcePath,
        string? localPath,
        string mediaKind)
    {
        // With no cloud media there is nothing to compare, so the cloud value stands even over an
        // existing local file.
        if (string.IsNullOrWhiteSpace(cloudSourcePath))
        {
            return cloudMaterializedPath;
        }

        // A materialized value that is still remote means the download failed, so an existing
        // local file is kept.
        if (IsRemoteMediaPath(cloudMaterializedPath) && IsLocalFilePathSafe(localPath))
        {
            _logger.LogDebug(
                "Cloud theme {MediaKind} materialization unavailable; keeping local fallback path.",
                mediaKind);
            return localPath;
        }

        if (!IsLocalFilePathSafe(localPath))
        {
            return cloudMaterializedPath;
        }

        if (!IsLocalFilePathSafe(cloudMaterializedPath))
        {
            _logger.LogWarning(
                "Cloud theme {MediaKind} unavailable after materialization; preserving local media path.",
                mediaKind);
            return localPath;
        }

        // A local file the materializer cannot trace to a URL cannot be compared, so the cloud's
        // file is used.
        if (!_mediaMaterializer.TryGetSourceUrlForLocalPath(localPath, out var localSource))
        {
            return cloudMaterializedPath;
        }

        if (AreSameMediaSource(localSource, cloudSourcePath))
        {
            return localPath;
        }

        // Theme changed in cloud; keep the newly materialized local file.
        return cloudMaterializedPath;
    }

    /// <summary>
    /// Server-relative paths starting with "api/" or "/api/" count as remote besides absolute http
    /// and https URLs.
    /// </summary>
    private static bool IsRemoteMediaPath(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        if (value.StartsWith("/api/", StringComparison.OrdinalIgnoreCase) ||
            value.StartsWith("api/", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return Uri.TryCreate(value, UriKind.Absolute, out var uri) &&
               (string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase));
    }

    private static bool AreSameMediaSource(string left, string right)
    {
        if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right))
        {
            return false;
        }

        if (string.Equals(left, right, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (Uri.TryCreate(left, UriKind.Absolute, out var leftUri) &&
            Uri.TryCreate(right, UriKind.Absolute, out var rightUri))
        {
            return Uri.Compare(leftUri, rightUri, UriComponents.HttpRequestUrl, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0;
        }

        return false;
    }

    /// <summary>
    /// Logs both the normalized flag values and whether the keys are literally present, which tells
    /// a dropped key apart from a false value.
    /// </summary>
    private void LogStripFullWidthFlags(string stage, StageThemePresetDto preset)
    {
        if (!StageThemeContract.TryParseAndNormalize(preset.SettingsJson, out var definition, out _, out var error))
        {
            _logger.LogWarning(
                "Theme strip full-width diagnostic failed to parse JSON. stage={Stage} presetId={PresetId} error={Error}",
                stage,
                preset.Id,
                error);
            return;
        }

        _logger.LogInformation(
            "Theme strip full-width diagnostic. stage={Stage} presetId={PresetId} main={MainFullWidth} reference={ReferenceFullWidth} mainHasRaw={MainHasRaw} referenceHasRaw={ReferenceHasRaw}",
            stage,
            preset.Id,
            definition.MainText.StripFullWidth,
            definition.ReferenceText.StripFullWidth,
            HasNestedPropertyIgnoreCase(preset.SettingsJson, "mainText", "stripFullWidth"),
            HasNestedPropertyIgnoreCase(preset.SettingsJson, "referenceText", "stripFullWidth"));
    }

    /// <summary>
    /// Checks only top-level parents, matching names ignoring case. Non-object parents with the
    /// matching name are skipped, and the first object parent decides. Presence counts, not value:
    /// {"MainText":{"StripFullWidth":false}} gives true. Blank or malformed JSON gives false.
    /// </summary>
    private static bool HasNestedPropertyIgnoreCase(string? json, string parentName, string childName)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return false;
        }

        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object)
            {
                return false;
            }

            foreach (var property in doc.RootElement.EnumerateObject())
            {
                if (!string.Equals(property.Name, parentName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (property.Value.ValueKind != System.Text.Json.JsonValueKind.Object)
                {
                    continue;
                }

                return property.Value.EnumerateObject().Any(child =>
                    string.Equals(child.Name, childName, StringComparison.OrdinalIgnoreCase));
            }
        }
        catch
        {
            return false;
        }

        return false;
    }
}
