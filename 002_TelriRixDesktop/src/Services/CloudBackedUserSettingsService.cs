/*
 * Keeps user settings in a local store and mirrors them to a cloud API whenever the auth guard
 * allows cloud access. Every save goes to the local store first; cloud work then runs under a
 * one-slot semaphore, and a failed or blocked upload keeps a clone as the single pending copy.
 * That copy is retried on the next read or save, or when the auth guard reports an online or grace
 * state. Before upload, local media file paths are swapped for remote URLs; on download, remote
 * media is materialized to local files and merged with the local choice. A JSON fingerprint of the
 * last accepted payload lets an identical payload skip the network.
 */
using System.Linq;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using TelriRix.Application.DTOs;
using TelriRix.Application.Interfaces;
using TelriRix.Infrastructure.Services;

namespace TelriRix.Desktop.Services;

public sealed class CloudBackedUserSettingsService : IUserSettingsService, IDisposable
{
    private readonly DesktopUserSettingsService _local;
    private readonly ICloudApiClient _cloud;
    private readonly DesktopCloudMediaMaterializer _mediaMaterializer;
    private readonly IAuthGuardService _authGuard;
    private readonly ILogger<CloudBackedUserSettingsService> _logger;
    /// <summary>
    /// Clone of the newest settings the cloud has not yet accepted. Only one copy is kept, so a
    /// later failed save replaces an earlier one.
    /// </summary>
    private UserSettingsDto? _pendingCloudSettings;
    /// <summary>
    /// JSON of the last payload the cloud accepted. An equal payload is reported as saved without a
    /// call. Clearing it forces the next save to go out.
    /// </summary>
    private string? _lastSuccessfulCloudSettingsFingerprint;
    /// <summary>
    /// Maps a local file key (full path, size and write time) to the URL the upload returned. Keys
    /// compare without case, so paths differing only in case share one entry.
    /// </summary>
    private readonly Dictionary<string, string> _uploadedMediaCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _uploadedMediaCacheGate = new();
    /// <summary>
    /// One-slot semaphore so only one caller flushes or saves at a time, keeping the pending copy
    /// and the fingerprint consistent. A semaphore is used because the guarded work awaits.
    /// </summary>
    private readonly SemaphoreSlim _saveGate = new(1, 1);

    public CloudBackedUserSettingsService(
        DesktopUserSettingsService local,
        ICloudApiClient cloud,
        DesktopCloudMediaMaterializer mediaMaterializer,
        IAuthGuardService authGuard,
        ILogger<CloudBackedUserSettingsService> logger)
    {
        _local = local;
        _cloud = cloud;
        _mediaMaterializer = mediaMaterializer;
        _authGuard = authGuard;
        _logger = logger;
        // A later online or grace state flushes the pending copy. Dispose removes this handler.
        _authGuard.StateChanged += OnAuthGuardStateChanged;
    }

    public async Task<UserSettingsDto?> GetSettingsAsync(string userId, CancellationToken ct = default)
    {
        // The local copy is read first so every early return below can fall back to it.
        var localSettings = await _local.GetSettingsAsync(userId, ct);
        if (!CanUseCloud())
        {
            _logger.LogDebug("Cloud settings GET blocked_by_auth_state ({Reason})", _authGuard.Reason);
            return localSettings;
        }

        var hasPendingLocalChanges = false;
        await _saveGate.WaitAsync(ct);
        try
        {
            // The pending copy is flushed before reading the cloud. If it is still pending
            // afterwards, the cloud lacks local changes and its copy would overwrite them, so the
            // local copy is returned instead.
            await TryFlushPendingCloudSettingsAsync(ct);
            hasPendingLocalChanges = _pendingCloudSettings is not null;
        }
        finally
        {
            _saveGate.Release();
        }

        if (hasPendingLocalChanges)
        {
            return localSettings;
        }

        // A null cloud result returns the local copy without writing anything.
        var cloudSettings = await _cloud.GetSettingsAsync(ct);
        if (cloudSettings is not null)
        {
            // The raw cloud copy is passed as well, so the merge can compare its source URLs with
            // those behind local files.
            var materializedCloudSettings = await MaterializeSettingsMediaAsync(cloudSettings, ct);
            var merged = MergeCloudAndLocalMediaSettings(materializedCloudSettings, cloudSettings, localSettings);
            // The onboarding flag only moves to true: cloud false and local true gives true.
            merged.HasCompletedOnboardingTour = merged.HasCompletedOnboardingTour || (localSettings?.HasCompletedOnboardingTour ?? false);
            // Written straight to the local store, not through SaveSettingsAsync, so this read
            // never triggers an upload.
            await _local.SaveSettingsAsync(userId, merged, ct);
            return merged;
        }

        return localSettings;
    }

    public async Task SaveSettingsAsync(string userId, UserSettingsDto settings, CancellationToken ct = default)
    {
        // Local is saved before waiting on the gate, so it is updated even when the cloud is
        // blocked. A cancelled wait leaves local saved with nothing pending.
        await _local.SaveSettingsAsync(userId, settings, ct);

        await _saveGate.WaitAsync(ct);
        try
        {
            if (!CanUseCloud())
            {
                // A clone is stored so that later changes to the caller's object do not alter the
                // pending copy.
                _pendingCloudSettings = Clone(settings);
                _logger.LogDebug("Cloud settings POST deferred: offline_grace_local_only ({Reason})", _authGuard.Reason);
                if (settings.LyricsCue is { Count: > 0 })
                {
                    _logger.LogWarning(
                        "Lyrics cue sync deferred while cloud unavailable. cueItems={CueItems} reason={Reason}",
                        settings.LyricsCue.Count,
                        _authGuard.Reason);
                }
                return;
            }

            // An older pending copy is flushed before the new one. If that flush fails, the new
            // payload is still tried, and a success here sets a new fingerprint. The old pending
            // copy is then cleared on success, or replaced by the new settings on failure.
            await TryFlushPendingCloudSettingsAsync(ct);
            // The payload has its media paths resolved, but on failure the unresolved settings are
            // kept as pending. A retry therefore resolves local paths again and can pick up a new
            // upload.
            var cloudPayload = await PrepareCloudSettingsAsync(settings, ct);
            var succeeded = await TrySaveCloudPayloadAsync(cloudPayload, ct);
            _pendingCloudSettings = succeeded ? null : Clone(settings);
        }
        finally
        {
            _saveGate.Release();
        }
    }

    public async Task SaveBibleVersionIdAsync(string userId, string bibleVersionId, CancellationToken ct = default)
    {
        // Reads through GetSettingsAsync, which may pull from the cloud and flush. A new DTO is
        // used when nothing is stored. The gate is released between the read and the save.
        var current = await GetSettingsAsync(userId, ct) ?? new UserSettingsDto();
        current.BibleVersionId = bibleVersionId;
        await SaveSettingsAsync(userId, current, ct);
    }

    /// <summary>
    /// Drops the upload cache, the fingerprint and any pending changes. Unsynced pending settings
    /// are discarded, though the local store keeps them.
    /// </summary>
    public void ResetUserCache()
    {
        lock (_uploadedMediaCacheGate)
        {
            _uploadedMediaCache.Clear();
        }

        _pendingCloudSettings = null;
        _lastSuccessfulCloudSettingsFingerprint = null;
    }

    public void Dispose()
    {
        _authGuard.StateChanged -= OnAuthGuardStateChanged;
        _saveGate.Dispose();
    }

    /// <summary>
    /// Every cloud step checks this flag at its start, so a state change during an upload only
    /// affects later steps.
    /// </summary>
    private bool CanUseCloud() => _authGuard.IsCloudAllowed;

    private void OnAuthGuardStateChanged(AuthGuardResult result)
    {
        // States other than online or grace are ignored, leaving any pending copy in place.
        if (result.State is not (AuthGuardState.AuthenticatedOnline or AuthGuardState.EntitlementGrace))
            return;

        // Runs off the event thread so the auth guard is not blocked by the upload. Errors are
        // logged inside the task.
        _ = Task.Run(FlushPendingAfterReconnectAsync);
    }

    /// <summary>
    /// Uses no token, so it waits for the gate however long a running save takes. Every exception,
    /// including one from the flush, is logged and dropped.
    /// </summary>
    private async Task FlushPendingAfterReconnectAsync()
    {
        try
        {
            await _saveGate.WaitAsync();
            try
            {
                await TryFlushPendingCloudSettingsAsync(CancellationToken.None);
            }
            finally
            {
                _saveGate.Release();
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Cloud settings pending flush after reconnect failed.");
        }
    }

    /// <summary>
    /// Does nothing when the cloud is blocked or nothing is pending. On failure the pending copy
    /// stays for the next trigger.
    /// </summary>
    private async Task TryFlushPendingCloudSettingsAsync(CancellationToken ct)
    {
        if (!CanUseCloud() || _pendingCloudSettings is null)
            return;

        var cloudPayload = await PrepareCloudSettingsAsync(_pendingCloudSettings, ct);
        var succeeded = await TrySaveCloudPayloadAsync(cloudPayload, ct);
        if (succeeded)
        {
            _pendingCloudSettings = null;
        }
    }

    /// <summary>
    /// The checks run in this order: local paths left, then fingerprint, then network. A duplicate
    /// returns true so callers clear their pending copy.
    /// </summary>
    private async Task<bool> TrySaveCloudPayloadAsync(UserSettingsDto cloudPayload, CancellationToken ct)
    {
        // A path still local here means its upload failed. The payload is not sent, and false
        // keeps the settings pending.
        if (HasUnresolvedLocalMediaPath(cloudPayload))
        {
            _logger.LogWarning("Cloud settings save deferred: unresolved local media path present in payload.");
            return false;
        }

        // The whole payload is serialized, so any field change gives a new fingerprint. It is
        // stored only after the cloud reports success.
        var fingerprint = BuildSettingsFingerprint(cloudPayload);
        if (string.Equals(fingerprint, _lastSuccessfulCloudSettingsFingerprint, StringComparison.Ordinal))
        {
            return true;
        }

        var saved = await _cloud.SaveSettingsAsync(cloudPayload, ct);
        if (!saved)
        {
            _logger.LogInformation("Cloud settings save deferred; local cache retained.");
            if (cloudPayload.LyricsCue is { Count: > 0 })
            {
                _logger.LogWarning(
                    "Lyrics cue cloud save failed; pending retry retained. cueItems={CueItems}",
                    cloudPayload.LyricsCue.Count);
            }
            return false;
        }

        _lastSuccessfulCloudSettingsFingerprint = fingerprint;
        return true;
    }

    /// <summary>
    /// Works on a clone, so the source keeps its local paths. Only the three media fields are
    /// changed.
    /// </summary>
    private async Task<UserSettingsDto> PrepareCloudSettingsAsync(UserSettingsDto source, CancellationToken ct)
    {
        var payload = Clone(source);
        payload.StageBg = await ResolveCloudMediaPathAsync(source.StageBg, ct);
        payload.EmptyStageBackgroundImagePath = await ResolveCloudMediaPathAsync(source.EmptyStageBackgroundImagePath, ct);
        payload.EmptyStageBackgroundVideoPath = await ResolveCloudMediaPathAsync(source.EmptyStageBackgroundVideoPath, ct);
        return payload;
    }

    /// <summary>
    /// The reverse of PrepareCloudSettingsAsync: each of the three media fields is turned into a
    /// local path by the materializer.
    /// </summary>
    private async Task<UserSettingsDto> MaterializeSettingsMediaAsync(UserSettingsDto source, CancellationToken ct)
    {
        var materialized = Clone(source);
        materialized.StageBg = await _mediaMaterializer.MaterializeMediaPathAsync(source.StageBg, ct);
        materialized.EmptyStageBackgroundImagePath = await _mediaMaterializer.MaterializeMediaPathAsync(source.EmptyStageBackgroundImagePath, ct);
        materialized.EmptyStageBackgroundVideoPath = await _mediaMaterializer.MaterializeMediaPathAsync(source.EmptyStageBackgroundVideoPath, ct);
        _logger.LogInformation(
            "Settings media materialized: mode={Mode} videoSourceKind={VideoSourceKind} videoMaterializedKind={VideoMaterializedKind}",
            source.EmptyStageBackgroundMode,
            DescribePathKind(source.EmptyStageBackgroundVideoPath),
            DescribePathKind(materialized.EmptyStageBackgroundVideoPath));
        return materialized;
    }

    /// <summary>
    /// Used only for logging. The local check comes before the remote one, but IsLocalFilePath
    /// already rules out remote values.
    /// </summary>
    private static string DescribePathKind(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "empty";
        }
        if (IsLocalFilePath(value))
        {
            return "local";
        }
        if (IsRemoteMediaPath(value))
        {
            return "remote";
        }
        return "other";
    }

    /// <summary>
    /// Order: empty values are returned as they are; then a local file the materializer knows maps
    /// back to its source URL without uploading; then non-local values pass through. Only unknown
    /// local files are uploaded.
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
    /// When the upload returns nothing, the local path is returned. HasUnresolvedLocalMediaPath
    /// then defers the save, and no cache entry is written, so the next attempt uploads again.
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

        var cacheKey = BuildMediaCacheKey(value);
        // The lock is held only for the lookup, not across the upload await.
        lock (_uploadedMediaCacheGate)
        {
            if (_uploadedMediaCache.TryGetValue(cacheKey, out var cached))
            {
                return cached;
            }
        }

        var uploaded = await _cloud.UploadBackgroundAsync(value, ct);
        if (string.IsNullOrWhiteSpace(uploaded))
        {
            return value;
        }

        lock (_uploadedMediaCacheGate)
        {
            _uploadedMediaCache[cacheKey] = uploaded;
        }

        return uploaded;
    }

    /// <summary>
    /// Size and write time are part of the key, so a file edited in place is uploaded again. For
    /// example "C:\bg.png" of 2048 bytes gives "C:\bg.png|2048|" followed by the ticks. A missing
    /// file keys on the full path alone, and a path that cannot be resolved keys on the raw value.
    /// </summary>
    private static string BuildMediaCacheKey(string value)
    {
        try
        {
            var fullPath = Path.GetFullPath(value);
            var info = new FileInfo(fullPath);
            if (!info.Exists)
            {
                return fullPath;
            }

            return $"{fullPath}|{info.Length}|{info.LastWriteTimeUtc.Ticks}";
        }
        catch
        {
            return value;
        }
    }

    /// <summary>
    /// An absolute URI counts as local when it is a file URI or has any scheme other than http or
    /// https. A non-URI counts as local when it is rooted or names an existing file.
    /// </summary>
    private static bool IsLocalFilePath(string value)
    {
        // Server-relative API paths are remote, never files on this machine.
        if (IsRemoteMediaPath(value))
        {
            return false;
        }

        if (System.Uri.TryCreate(value, UriKind.Absolute, out var uri))
        {
            if (uri.IsFile)
            {
                return true;
            }

            return !string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
                   && !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);
        }

        return Path.IsPathRooted(value) || File.Exists(value);
    }

    /// <summary>
    /// Only the three media fields are merged, and they are written into cloudMaterialized, which
    /// is returned. With no local copy the materialized cloud settings are used as they are.
    /// </summary>
    private UserSettingsDto MergeCloudAndLocalMediaSettings(
        UserSettingsDto cloudMaterialized,
        UserSettingsDto cloudRaw,
        UserSettingsDto? local)
    {
        if (local is null)
        {
            return cloudMaterialized;
        }

        cloudMaterialized.StageBg = ResolveMediaPathPreference(
            cloudMaterialized.StageBg,
            cloudRaw.StageBg,
            local.StageBg,
            "stage background");
        cloudMaterialized.EmptyStageBackgroundImagePath = ResolveMediaPathPreference(
            cloudMaterialized.EmptyStageBackgroundImagePath,
            cloudRaw.EmptyStageBackgroundImagePath,
            local.EmptyStageBackgroundImagePath,
            "image");
        cloudMaterialized.EmptyStageBackgroundVideoPath = ResolveMediaPathPreference(
            cloudMaterialized.EmptyStageBackgroundVideoPath,
            cloudRaw.EmptyStageBackgroundVideoPath,
            local.EmptyStageBackgroundVideoPath,
            "video");
        return cloudMaterialized;
    }

    /// <summary>
    /// Example: the local file was downloaded earlier from URL U and the cloud still points at U,
    /// so the local path is kept. If the cloud now points at V, the newly materialized file wins.
    /// An empty cloud source always takes the materialized value.
    /// </summary>
    private string? ResolveMediaPathPreference(
        string? cloudMaterializedPath,
        string? cloudSourcePath,
        string? localPath,
        string mediaKind)
    {
        if (string.IsNullOrWhiteSpace(cloudSourcePath))
        {
            return cloudMaterializedPath;
        }

        // The materialized value is still remote, so the download did not produce a file. An
        // existing local file is preferred over it.
        if (IsRemoteMediaPath(cloudMaterializedPath) && IsLocalFilePathSafe(localPath))
        {
            _logger.LogDebug("Cloud settings {MediaKind} materialization unavailable; keeping local fallback path.", mediaKind);
            return localPath;
        }

        if (!IsLocalFilePathSafe(localPath))
        {
            return cloudMaterializedPath;
        }

        // Reached only when the local file exists. If the materialized file is missing, the local
        // path is kept.
        if (!IsLocalFilePathSafe(cloudMaterializedPath))
        {
            _logger.LogWarning("Cloud settings {MediaKind} unavailable after materialization; preserving local media path.", mediaKind);
            return localPath;
        }

        // Without a known source URL for the local file there is no way to tell whether it matches
        // the cloud, so the cloud version is used.
        if (!_mediaMaterializer.TryGetSourceUrlForLocalPath(localPath!, out var localSourceUrl))
        {
            return cloudMaterializedPath;
        }

        if (AreSameMediaSource(localSourceUrl!, cloudSourcePath))
        {
            return localPath;
        }

        return cloudMaterializedPath;
    }

    /// <summary>
    /// Stricter than IsLocalFilePath: the file must also exist on disk now.
    /// </summary>
    private static bool IsLocalFilePathSafe(string? value)
    {
        return !string.IsNullOrWhiteSpace(value)
               && IsLocalFilePath(value)
               && File.Exists(value);
    }

    /// <summary>
    /// Server API paths, with or without a leading slash, and absolute http or https URLs count as
    /// remote. Empty values never do.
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

        return Uri.TryCreate(value, UriKind.Absolute, out var uri)
               && (string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
                   || string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase));
    }

    private static bool AreSameMediaSource(string? a, string? b)
    {
        if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b))
        {
            return false;
        }

        if (string.Equals(a, b, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return Uri.TryCreate(a, UriKind.Absolute, out var ua)
               && Uri.TryCreate(b, UriKind.Absolute, out var ub)
               && Uri.Compare(ua, ub, UriComponents.HttpRequestUrl, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0;
    }

    /// <summary>
    /// Checks the same three fields that PrepareCloudSettingsAsync resolves.
    /// </summary>
    private static bool HasUnresolvedLocalMediaPath(UserSettingsDto payload)
    {
        if (!string.IsNullOrWhiteSpace(payload.EmptyStageBackgroundImagePath) && IsLocalFilePath(payload.EmptyStageBackgroundImagePath))
        {
            return true;
        }

        if (!string.IsNullOrWhiteSpace(payload.EmptyStageBackgroundVideoPath) && IsLocalFilePath(payload.EmptyStageBackgroundVideoPath))
        {
            return true;
        }

        if (!string.IsNullOrWhiteSpace(payload.StageBg) && IsLocalFilePath(payload.StageBg))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Copies field by field and also normalizes: favorite theme ids are deduplicated into a new
    /// list, the lyrics cue is deep-copied, and visible tabs are normalized. A property missing
    /// here is lost from pending, uploaded and merged settings.
    /// </summary>
    private static UserSettingsDto Clone(UserSettingsDto source)
    {
        return new UserSettingsDto
        {
            StageBg = source.StageBg,
            StageBgType = source.StageBgType,
            StageBgImageKey = source.StageBgImageKey,
            StageBgVideoKey = source.StageBgVideoKey,
            StageBgOverlayEnabled = source.StageBgOverlayEnabled,
            StageBgOverlayOpacity = source.StageBgOverlayOpacity,
            StageBgOverlayColorHex = source.StageBgOverlayColorHex,
            StageBgGradientStart = source.StageBgGradientStart,
            StageBgGradientEnd = source.StageBgGradientEnd,
            StageBgGradientDirection = source.StageBgGradientDirection,
            StageContentColor = source.StageContentColor,
            StageContentOutlineColor = source.StageContentOutlineColor,
            StageContentOutlineWidth = source.StageContentOutlineWidth,
            StageContentFont = source.StageContentFont,
            StageContentFontWeight = source.StageContentFontWeight,
            StageContentAlign = source.StageContentAlign,
            StageReferenceColorHex = source.StageReferenceColorHex,
            StageReferenceOpacity = source.StageReferenceOpacity,
            StageReferenceOutlineColor = source.StageReferenceOutlineColor,
            StageReferenceOutlineWidth = source.StageReferenceOutlineWidth,
            StageReferenceFont = source.StageReferenceFont,
            StageReferenceUnderline = source.StageReferenceUnderline,
            StageReferenceUnderlineStyle = source.StageReferenceUnderlineStyle,
            StageEmptyColorHex = source.StageEmptyColorHex,
            EmptyStageBackgroundGradientStartHex = source.EmptyStageBackgroundGradientStartHex,
            EmptyStageBackgroundGradientEndHex = source.EmptyStageBackgroundGradientEndHex,
            EmptyStageBackgroundGradientDirection = source.EmptyStageBackgroundGradientDirection,
            EmptyStageBackgroundMode = source.EmptyStageBackgroundMode,
            EmptyStageBackgroundImagePath = source.EmptyStageBackgroundImagePath,
            EmptyStageBackgroundVideoPath = source.EmptyStageBackgroundVideoPath,
            StageEmptyOpacity = source.StageEmptyOpacity,
            StageEmptyHide = source.StageEmptyHide,
            StageFontFamily = source.StageFontFamily,
            StagePadding = source.StagePadding,
            StageContentStripBgHex = source.StageContentStripBgHex,
            StageContentStripBgOpacity = source.StageContentStripBgOpacity,
            StageContentStripBgType = source.StageContentStripBgType,
            StageContentStripBgGradientStart = source.StageContentStripBgGradientStart,
            StageContentStripBgGradientEnd = source.StageContentStripBgGradientEnd,
            StageContentStripBgGradientDirection = source.StageContentStripBgGradientDirection,
            StageReferenceBgHex = source.StageReferenceBgHex,
            StageReferenceBgOpacity = source.StageReferenceBgOpacity,
            StageReferenceBgType = source.StageReferenceBgType,
            StageReferenceBgGradientStart = source.StageReferenceBgGradientStart,
            StageReferenceBgGradientEnd = source.StageReferenceBgGradientEnd,
            StageReferenceBgGradientDirection = source.StageReferenceBgGradientDirection,
            StageVerseLayout = source.StageVerseLayout,
            StageQuoteLayout = source.StageQuoteLayout,
            StageLyricsLayout = source.StageLyricsLayout,
            StageVerseRefPosition = source.StageVerseRefPosition,
            StageQuoteRefPosition = source.StageQuoteRefPosition,
            StageLyricsRefPosition = source.StageLyricsRefPosition,
            StageQuoteTitleHide = source.StageQuoteTitleHide,
            StageLyricsTitleHide = source.StageLyricsTitleHide,
            QuoteDefaultTitle = source.QuoteDefaultTitle,
            Theme = source.Theme,
            AudioInputDeviceId = source.AudioInputDeviceId,
            AutoSendToStage = source.AutoSendToStage,
            AutoSendConfidenceThreshold = source.AutoSendConfidenceThreshold,
            AutoSendTranscriptOnly = source.AutoSendTranscriptOnly,
            EnableTranscriptVoiceControls = source.EnableTranscriptVoiceControls,
            FavoriteThemeIds = source.FavoriteThemeIds?.Distinct().ToList(),
            BibleVersionId = source.BibleVersionId,
            RemoveFromPendingWhenMoved = source.RemoveFromPendingWhenMoved,
            SelectedDisplayMode = source.SelectedDisplayMode,
            SelectedScreenIndex = source.SelectedScreenIndex,
            NdiStreamName = source.NdiStreamName,
            NdiResolutionPreset = source.NdiResolutionPreset,
            NdiFrameRatePreset = source.NdiFrameRatePreset,
            NdiTransparentEnabled = source.NdiTransparentEnabled,
            ReplacePendingOnSearch = source.ReplacePendingOnSearch,
            StagedSortNewestFirst = source.StagedSortNewestFirst,
            ActiveVerseThemeId = source.ActiveVerseThemeId,
            ActiveQuoteThemeId = source.ActiveQuoteThemeId,
            ActiveLyricsThemeId = source.ActiveLyricsThemeId,
            LyricsCue = source.LyricsCue is null ? null : CloneLyricsCue(source.LyricsCue),
            WrapLongLyricsLines = source.WrapLongLyricsLines,
            ResourceSetupConsentGiven = source.ResourceSetupConsentGiven,
            ResourceSetupCompletedVersion = source.ResourceSetupCompletedVersion,
            HasCompletedOnboardingTour = source.HasCompletedOnboardingTour,
            DiagnosticsImprovementOptIn = source.DiagnosticsImprovementOptIn,
            RemoteControlStartOnStartup = source.RemoteControlStartOnStartup,
            RemoteControlEmailSessionDetails = source.RemoteControlEmailSessionDetails,
            RemoteControlVisibleTabs = RemoteControlTabContract.NormalizeVisibleTabs(source.RemoteControlVisibleTabs),
        };
    }

    /// <summary>
    /// Uses default serializer options, so two DTOs with equal property values give equal strings.
    /// </summary>
    private static string BuildSettingsFingerprint(UserSettingsDto payload)
    {
        return JsonSerializer.Serialize(payload);
    }

    /// <summary>
    /// Items without a song are dropped, a null cue gives an empty list, and an empty queue id is
    /// given a fresh Guid.
    /// </summary>
    private static List<PreparedLyricsItemDto> CloneLyricsCue(IEnumerable<PreparedLyricsItemDto> cue)
    {
        return cue?
            .Where(item => item.Song is not null)
            .Select(item => new PreparedLyricsItemDto
            {
                QueueItemId = item.QueueItemId == Guid.Empty ? Guid.NewGuid() : item.QueueItemId,
                Song = CloneSong(item.Song!),
            })
            .ToList()
            ?? [];
    }

    /// <summary>
    /// Sections and their lines are copied into new lists, with null sections or lines becoming
    /// empty lists.
    /// </summary>
    private static SongDto CloneSong(SongDto song)
    {
        return new SongDto
        {
            Id = song.Id,
            Title = song.Title,
            Artist = song.Artist,
            LyricsThemeId = song.LyricsThemeId,
            LyricsDisplayMode = song.LyricsDisplayMode,
            WrapLongLyricsLines = song.WrapLongLyricsLines,
            CreatedAt = song.CreatedAt,
            UpdatedAt = song.UpdatedAt,
            Sections = (song.Sections ?? [])
                .Select(section => new SongSectionDto
                {
                    Label = section.Label,
                    Order = section.Order,
                    Lines = section.Lines?.ToList() ?? [],
                })
                .ToList(),
        };
    }
}
