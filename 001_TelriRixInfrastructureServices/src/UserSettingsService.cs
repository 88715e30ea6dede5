/*
 * Keeps each user's app settings as one JSON string in ApplicationUser.SettingsJson, loaded and
 * saved through ASP.NET Core Identity's UserManager. Reads deserialize that string
 * case-insensitively into a UserSettingsDto and return null when the user, the string or a
 * readable payload is missing; a single semaphore makes these reads run one at a time. A full save
 * reads the stored settings, combines them with the incoming DTO field by field in Merge (filling
 * gaps, normalizing option strings, checking ranges, applying defaults, deep-copying the lyrics
 * cue) and writes the result back. Saving the Bible version instead patches one key in the raw
 * JSON and skips Merge.
 */
using Microsoft.AspNetCore.Identity;
using System.Text.Json;
using TelriRix.Application.DTOs;
using TelriRix.Application.Interfaces;
using TelriRix.Infrastructure.Data;

namespace TelriRix.Infrastructure.Services;

/// <summary>
/// Stores per-user app settings as a JSON blob on the ApplicationUser row.
///
/// Why a blob? The shape of settings will grow over time (themes, OBS configuration,
/// microphone preferences, useAI, etc.) and a single per-user row is the simplest
/// place to put all of that without per-setting migrations.
/// </summary>
public class UserSettingsService : IUserSettingsService
{
    /// <summary>
    /// Shared by every instance and every call. Case-insensitive binding lets a stored blob with
    /// camelCase or PascalCase keys fill the same DTO properties. The option does not change how
    /// names are written, so Serialize emits the C# property names as declared, which is what
    /// SaveBibleVersionIdAsync relies on.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// The only way this class reaches the user row: FindByIdAsync loads it and UpdateAsync
    /// persists the changed SettingsJson.
    /// </summary>
    private readonly UserManager<ApplicationUser> _userManager;

    // Multiple controller actions can call GetSettingsAsync concurrently for same user
    private readonly SemaphoreSlim _getSettingsLock = new SemaphoreSlim(1, 1);

    /// <summary>
    /// Besides the UserManager, the only state is the read semaphore, which belongs to this
    /// instance, so it orders reads made through the same instance only.
    /// </summary>
    public UserSettingsService(UserManager<ApplicationUser> userManager)
    {
        _userManager = userManager;
    }

    public async Task<UserSettingsDto?> GetSettingsAsync(string userId, CancellationToken ct = default)
    {
        // The wait sits outside the try on purpose: if the token cancels while waiting, the
        // exception leaves before the lock is held, and the finally never releases a slot this
        // call never took.
        await _getSettingsLock.WaitAsync(ct);
        try
        {
            // The read is awaited inside the try, so the lock stays held until the database read
            // and deserialization finish. Returning the task without awaiting would release it at
            // once. The semaphore is per instance, so reads for different users also wait on each
            // other.
            return await GetSettingsCoreAsync(userId, ct);
        }
        finally
        {
            // Runs whether the read returned or threw, so one failed read cannot leave every later
            // GetSettingsAsync call blocked.
            _getSettingsLock.Release();
        }
    }

    /// <summary>
    /// Produces null in three cases: no user with this id, a user whose SettingsJson is null, or a
    /// blob that fails to parse. Callers such as SaveSettingsAsync treat all three the same way, as
    /// "nothing stored yet".
    /// </summary>
    private async Task<UserSettingsDto?> GetSettingsCoreAsync(
        string userId,
        CancellationToken ct)
    {
        // Just read from database
        var user = await _userManager.FindByIdAsync(userId);
        // The null-conditional covers a missing user and a missing blob in one test.
        if (user?.SettingsJson is null)
            return null;

        try
        {
            // A blob holding the JSON literal null also yields null here. Unknown keys are ignored
            // by default, so blobs carrying extra fields still load.
            return JsonSerializer.Deserialize<UserSettingsDto>(user.SettingsJson, JsonOptions);
        }
        catch
        {
            // Every exception, not only JSON errors, is swallowed into null. For a save, this
            // means a corrupt blob gets replaced by merged defaults rather than causing a failure.
            return null;
        }
    }

    /// <summary>
    /// Works as read, merge, then write. The read goes through GetSettingsAsync, which loads the
    /// user a second time and takes the read lock; the final write uses the user loaded first.
    /// </summary>
    public async Task SaveSettingsAsync(string userId, UserSettingsDto settings, CancellationToken ct = default)
    {
        var user = await _userManager.FindByIdAsync(userId);
        // Unlike the read path, which returns null for an unknown user, a save for one throws.
        if (user is null)
            throw new InvalidOperationException($"User {userId} not found.");

        // Merge over existing settings rather than overwrite, so older clients (or any
        // code path that only knew about a subset of fields) can't accidentally wipe
        // out settings they never heard of. Most null incoming fields preserve the
        // previously-saved value for that field.
        var existing = await GetSettingsAsync(userId, ct);
        // When existing is null (nothing stored, or unreadable), Merge works against a fresh DTO,
        // so any field the client omitted gets its built-in default.
        var merged = Merge(existing, settings);

        // The whole merged DTO is written, defaults included, so once a save happens the blob
        // holds every field even if the client sent only one.
        user.SettingsJson = JsonSerializer.Serialize(merged, JsonOptions);
        // Only this call persists the change; the assignment above just edits the loaded entity.
        await _userManager.UpdateAsync(user);
    }

    /// <summary>
    /// Touches only the BibleVersionId key and never goes through the DTO or Merge. Every other
    /// key, even one the DTO has no property for, stays exactly as stored, and no defaults are
    /// added.
    /// </summary>
    public async Task SaveBibleVersionIdAsync(string userId, string bibleVersionId, CancellationToken ct = default)
    {
        var user = await _userManager.FindByIdAsync(userId);
        if (user is null) throw new InvalidOperationException($"User {userId} not found.");

        // An empty or whitespace blob, or one holding the JSON literal null, starts from an empty
        // object. Malformed JSON makes Parse throw, and a root that is an array or a scalar makes
        // AsObject throw, so the save fails instead of overwriting.
        var json = string.IsNullOrWhiteSpace(user.SettingsJson)
            ? new System.Text.Json.Nodes.JsonObject()
            : System.Text.Json.Nodes.JsonNode.Parse(user.SettingsJson)?.AsObject() ?? new System.Text.Json.Nodes.JsonObject();

        // The key is spelled as the DTO property name. It matches what Serialize writes, and the
        // case-insensitive read would bind it even under another casing. Any existing value under
        // this exact key is replaced.
        json["BibleVersionId"] = bibleVersionId;
        // Rewrites the full blob as compact JSON with the single key changed.
        user.SettingsJson = json.ToJsonString();
        await _userManager.UpdateAsync(user);
    }

    /// <summary>
    /// Does nothing. The class keeps no cache; every read goes to UserManager.
    /// </summary>
    public void ResetUserCache()
    {
        // Nothing to clear anymore
    }

    /// <summary>
    /// Builds a new DTO and changes neither input. Most reference-type fields use incoming, then
    /// stored, then a default. Range fields keep incoming only if in range, else stored if in
    /// range, else a default: an overlay opacity of 150 with 60 stored gives 60, and both out of
    /// range gives 35. Fields that treat 0 as unset (fonts, padding, reference opacity) fall back
    /// the same way: font 0 with 72 stored gives 72, both 0 gives 84. Strip and reference
    /// background opacity need a value above 0, so 0 can never be saved and becomes 100.
    /// </summary>
    private static UserSettingsDto Merge(UserSettingsDto? existing, UserSettingsDto incoming)
    {
        // A missing stored DTO becomes a fresh one, so every fallback chain still ends at its
        // literal default.
        var e = existing ?? new UserSettingsDto();
        // Option strings match case-insensitively and are saved in canonical form; "LOWER-THIRD"
        // becomes "lower-third". An unknown value falls back to the stored one, then a default.
        // Alignment ignores stored: anything but center or right becomes left. Bools, image and
        // video keys, QuoteDefaultTitle and visible tabs take incoming as sent, so false or null
        // replaces what was stored. Consent and onboarding flags are ORed and stay true once set.
        // A null NDI name or one of only spaces keeps the stored name; any other name is trimmed.
        // Favorite theme ids are de-duplicated. A non-null cue, even empty, replaces the stored
        // cue.
        return new UserSettingsDto
        {
            StageBg = incoming.StageBg ?? e.StageBg ?? "#0D283B",
            StageBgType = incoming.StageBgType ?? e.StageBgType ?? "solid",
            StageBgImageKey = incoming.StageBgImageKey,
            StageBgVideoKey = incoming.StageBgVideoKey,
            StageBgOverlayEnabled = incoming.StageBgOverlayEnabled,
            StageBgOverlayOpacity = incoming.StageBgOverlayOpacity is >= 0 and <= 100
                ? incoming.StageBgOverlayOpacity
                : e.StageBgOverlayOpacity is >= 0 and <= 100 ? e.StageBgOverlayOpacity : 35,
            StageBgOverlayColorHex = incoming.StageBgOverlayColorHex ?? e.StageBgOverlayColorHex ?? "#000000",
            StageBgGradientStart = incoming.StageBgGradientStart ?? e.StageBgGradientStart ?? "#0D283B",
            StageBgGradientEnd = incoming.StageBgGradientEnd ?? e.StageBgGradientEnd ?? "#1a3a5c",
            StageBgGradientDirection = incoming.StageBgGradientDirection ?? e.StageBgGradientDirection ?? "to bottom",
            StageContentColor = incoming.StageContentColor ?? e.StageContentColor ?? "#ffffff",
            StageContentOutlineColor = incoming.StageContentOutlineColor ?? e.StageContentOutlineColor ?? "#000000",
            StageContentOutlineWidth = incoming.StageContentOutlineWidth ?? e.StageContentOutlineWidth ?? 0,
            StageContentFont = incoming.StageContentFont != 0 ? incoming.StageContentFont
                : e.StageContentFont != 0 ? e.StageContentFont : 84,
            StageContentFontWeight = incoming.StageContentFontWeight is >= 300 and <= 900
                ? incoming.StageContentFontWeight
                : e.StageContentFontWeight is >= 300 and <= 900 ? e.StageContentFontWeight : 400,
            StageContentAlign = string.Equals(incoming.StageContentAlign, "center", StringComparison.OrdinalIgnoreCase)
                ? "center"
                : string.Equals(incoming.StageContentAlign, "right", StringComparison.OrdinalIgnoreCase)
                    ? "right"
                    : "left",
            StageReferenceColorHex = incoming.StageReferenceColorHex ?? e.StageReferenceColorHex ?? "#FFD700",
            StageReferenceOpacity = incoming.StageReferenceOpacity != 0 ? incoming.StageReferenceOpacity
                : e.StageReferenceOpacity != 0 ? e.StageReferenceOpacity : 90,
            StageReferenceOutlineColor = incoming.StageReferenceOutlineColor ?? e.StageReferenceOutlineColor ?? "#000000",
            StageReferenceOutlineWidth = incoming.StageReferenceOutlineWidth ?? e.StageReferenceOutlineWidth ?? 0,
            StageReferenceFont = incoming.StageReferenceFont != 0 ? incoming.StageReferenceFont
                : e.StageReferenceFont != 0 ? e.StageReferenceFont : 55,
            StageReferenceUnderline = incoming.StageReferenceUnderline,
            StageReferenceUnderlineStyle = incoming.StageReferenceUnderlineStyle ?? e.StageReferenceUnderlineStyle ?? "dotted",
            StageEmptyColorHex = incoming.StageEmptyColorHex ?? e.StageEmptyColorHex ?? "#0D283B",
            EmptyStageBackgroundGradientStartHex = incoming.EmptyStageBackgroundGradientStartHex
                ?? e.EmptyStageBackgroundGradientStartHex ?? "#0D283B",
            EmptyStageBackgroundGradientEndHex = incoming.EmptyStageBackgroundGradientEndHex
                ?? e.EmptyStageBackgroundGradientEndHex ?? "#1A3A5C",
            EmptyStageBackgroundGradientDirection = incoming.EmptyStageBackgroundGradientDirection
                ?? e.EmptyStageBackgroundGradientDirection ?? "to bottom",
            StageEmptyOpacity = incoming.StageEmptyOpacity is >= 0 and <= 100
                ? incoming.StageEmptyOpacity
                : e.StageEmptyOpacity is >= 0 and <= 100 ? e.StageEmptyOpacity : 50,
            StageEmptyHide = incoming.StageEmptyHide,
            EmptyStageBackgroundMode = string.Equals(incoming.EmptyStageBackgroundMode, "Color", StringComparison.OrdinalIgnoreCase) ? "Color"
                : string.Equals(incoming.EmptyStageBackgroundMode, "Image", StringComparison.OrdinalIgnoreCase) ? "Image"
                : string.Equals(incoming.EmptyStageBackgroundMode, "Video", StringComparison.OrdinalIgnoreCase) ? "Video"
                : string.Equals(incoming.EmptyStageBackgroundMode, "Gradient", StringComparison.OrdinalIgnoreCase) ? "Gradient"
                : string.Equals(e.EmptyStageBackgroundMode, "Color", StringComparison.OrdinalIgnoreCase) ? "Color"
                : string.Equals(e.EmptyStageBackgroundMode, "Image", StringComparison.OrdinalIgnoreCase) ? "Image"
                : string.Equals(e.EmptyStageBackgroundMode, "Video", StringComparison.OrdinalIgnoreCase) ? "Video"
                : string.Equals(e.EmptyStageBackgroundMode, "Gradient", StringComparison.OrdinalIgnoreCase) ? "Gradient"
                : "Gradient",
            EmptyStageBackgroundImagePath = incoming.EmptyStageBackgroundImagePath ?? e.EmptyStageBackgroundImagePath,
            EmptyStageBackgroundVideoPath = incoming.EmptyStageBackgroundVideoPath ?? e.EmptyStageBackgroundVideoPath,
            StageFontFamily = incoming.StageFontFamily ?? e.StageFontFamily ?? "inherit",
            StagePadding = incoming.StagePadding != 0 ? incoming.StagePadding
                : e.StagePadding != 0 ? e.StagePadding : 80,
            StageContentStripBgHex = incoming.StageContentStripBgHex ?? e.StageContentStripBgHex ?? "#1356E0",
            StageContentStripBgOpacity = incoming.StageContentStripBgOpacity > 0 ? incoming.StageContentStripBgOpacity
                : e.StageContentStripBgOpacity > 0 ? e.StageContentStripBgOpacity : 100,
            StageContentStripBgType           = incoming.StageContentStripBgType           ?? e.StageContentStripBgType           ?? "solid",
            StageContentStripBgGradientStart  = incoming.StageContentStripBgGradientStart  ?? e.StageContentStripBgGradientStart  ?? "#1356E0",
            StageContentStripBgGradientEnd    = incoming.StageContentStripBgGradientEnd    ?? e.StageContentStripBgGradientEnd    ?? "#0A3993",
            StageContentStripBgGradientDirection = incoming.StageContentStripBgGradientDirection ?? e.StageContentStripBgGradientDirection ?? "to bottom",
            StageReferenceBgHex = incoming.StageReferenceBgHex ?? e.StageReferenceBgHex ?? "#0A3993",
            StageReferenceBgOpacity = incoming.StageReferenceBgOpacity > 0 ? incoming.StageReferenceBgOpacity
                : e.StageReferenceBgOpacity > 0 ? e.StageReferenceBgOpacity : 100,
            StageReferenceBgType           = incoming.StageReferenceBgType           ?? e.StageReferenceBgType           ?? "solid",
            StageReferenceBgGradientStart  = incoming.StageReferenceBgGradientStart  ?? e.StageReferenceBgGradientStart  ?? "#0A3993",
            StageReferenceBgGradientEnd    = incoming.StageReferenceBgGradientEnd    ?? e.StageReferenceBgGradientEnd    ?? "#1356E0",
            StageReferenceBgGradientDirection = incoming.StageReferenceBgGradientDirection ?? e.StageReferenceBgGradientDirection ?? "to bottom",
            StageVerseLayout = string.Equals(incoming.StageVerseLayout, "lower-third", StringComparison.OrdinalIgnoreCase)
                ? "lower-third" : string.Equals(incoming.StageVerseLayout, "full-stage", StringComparison.OrdinalIgnoreCase)
                    ? "full-stage" : string.Equals(e.StageVerseLayout, "lower-third", StringComparison.OrdinalIgnoreCase)
                        ? "lower-third" : "full-stage",
            StageQuoteLayout = string.Equals(incoming.StageQuoteLayout, "full-stage", StringComparison.OrdinalIgnoreCase)
                ? "full-stage" : string.Equals(incoming.StageQuoteLayout, "lower-third", StringComparison.OrdinalIgnoreCase)
                    ? "lower-third" : string.Equals(e.StageQuoteLayout, "full-stage", StringComparison.OrdinalIgnoreCase)
                        ? "full-stage" : "lower-third",
            StageLyricsLayout = string.Equals(incoming.StageLyricsLayout, "full-stage", StringComparison.OrdinalIgnoreCase)
                ? "full-stage" : string.Equals(incoming.StageLyricsLayout, "lower-third", StringComparison.OrdinalIgnoreCase)
                    ? "lower-third" : string.Equals(e.StageLyricsLayout, "full-stage", StringComparison.OrdinalIgnoreCase)
                        ? "full-stage" : "lower-third",
            StageVerseRefPosition = string.Equals(incoming.StageVerseRefPosition, "above", StringComparison.OrdinalIgnoreCase)
                ? "above" : string.Equals(incoming.StageVerseRefPosition, "below", StringComparison.OrdinalIgnoreCase)
                    ? "below" : string.Equals(e.StageVerseRefPosition, "above", StringComparison.OrdinalIgnoreCase)
                        ? "above" : "below",
            StageQuoteRefPosition = string.Equals(incoming.StageQuoteRefPosition, "below", StringComparison.OrdinalIgnoreCase)
                ? "below" : string.Equals(incoming.StageQuoteRefPosition, "above", StringComparison.OrdinalIgnoreCase)
                    ? "above" : string.Equals(e.StageQuoteRefPosition, "below", StringComparison.OrdinalIgnoreCase)
                        ? "below" : "above",
            StageLyricsRefPosition = string.Equals(incoming.StageLyricsRefPosition, "below", StringComparison.OrdinalIgnoreCase)
                ? "below" : string.Equals(incoming.StageLyricsRefPosition, "above", StringComparison.OrdinalIgnoreCase)
                    ? "above" : string.Equals(e.StageLyricsRefPosition, "below", StringComparison.OrdinalIgnoreCase)
                        ? "below" : "above",
            StageQuoteTitleHide = incoming.StageQuoteTitleHide,
            StageLyricsTitleHide = incoming.StageLyricsTitleHide,
            QuoteDefaultTitle = string.IsNullOrWhiteSpace(incoming.QuoteDefaultTitle) ? null : incoming.QuoteDefaultTitle.Trim(),
            Theme = incoming.Theme ?? e.Theme ?? "dark",
            AudioInputDeviceId = incoming.AudioInputDeviceId ?? e.AudioInputDeviceId,
            AutoSendToStage = incoming.AutoSendToStage,
            AutoSendConfidenceThreshold = incoming.AutoSendConfidenceThreshold is >= 0 and <= 1
                ? incoming.AutoSendConfidenceThreshold
                : e.AutoSendConfidenceThreshold is >= 0 and <= 1 ? e.AutoSendConfidenceThreshold : 0.8,
            AutoSendTranscriptOnly = incoming.AutoSendTranscriptOnly,
            EnableTranscriptVoiceControls = incoming.EnableTranscriptVoiceControls,
            DiagnosticsImprovementOptIn = incoming.DiagnosticsImprovementOptIn,
            RemoteControlStartOnStartup = incoming.RemoteControlStartOnStartup,
            RemoteControlEmailSessionDetails = incoming.RemoteControlEmailSessionDetails,
            RemoteControlVisibleTabs = RemoteControlTabContract.NormalizeVisibleTabs(incoming.RemoteControlVisibleTabs),
            BibleVersionId = incoming.BibleVersionId ?? e.BibleVersionId,
            RemoveFromPendingWhenMoved = incoming.RemoveFromPendingWhenMoved,
            SelectedDisplayMode = string.Equals(incoming.SelectedDisplayMode, "NDI", StringComparison.OrdinalIgnoreCase) ? "NDI"
                : string.Equals(incoming.SelectedDisplayMode, "Screen", StringComparison.OrdinalIgnoreCase) ? "Screen"
                : string.Equals(e.SelectedDisplayMode, "NDI", StringComparison.OrdinalIgnoreCase) ? "NDI" : "Screen",
            SelectedScreenIndex = incoming.SelectedScreenIndex ?? e.SelectedScreenIndex,
            NdiStreamName = string.IsNullOrWhiteSpace(incoming.NdiStreamName)
                ? (string.IsNullOrWhiteSpace(e.NdiStreamName) ? null : e.NdiStreamName.Trim())
                : incoming.NdiStreamName.Trim(),
            NdiResolutionPreset = string.Equals(incoming.NdiResolutionPreset, "720p", StringComparison.OrdinalIgnoreCase) ? "720p"
                : string.Equals(incoming.NdiResolutionPreset, "1440p", StringComparison.OrdinalIgnoreCase) ? "1440p"
                : string.Equals(incoming.NdiResolutionPreset, "1080p", StringComparison.OrdinalIgnoreCase) ? "1080p"
                : string.Equals(e.NdiResolutionPreset, "720p", StringComparison.OrdinalIgnoreCase) ? "720p"
                : string.Equals(e.NdiResolutionPreset, "1440p", StringComparison.OrdinalIgnoreCase) ? "1440p" : "1080p",
            NdiFrameRatePreset = string.Equals(incoming.NdiFrameRatePreset, "60", StringComparison.OrdinalIgnoreCase) ? "60"
                : string.Equals(incoming.NdiFrameRatePreset, "30", StringComparison.OrdinalIgnoreCase) ? "30"
                : string.Equals(e.NdiFrameRatePreset, "60", StringComparison.OrdinalIgnoreCase) ? "60" : "30",
            NdiTransparentEnabled = incoming.NdiTransparentEnabled,
            ReplacePendingOnSearch = incoming.ReplacePendingOnSearch,
            StagedSortNewestFirst = incoming.StagedSortNewestFirst,
            ActiveVerseThemeId = incoming.ActiveVerseThemeId ?? e.ActiveVerseThemeId,
            ActiveQuoteThemeId = incoming.ActiveQuoteThemeId ?? e.ActiveQuoteThemeId,
            ActiveLyricsThemeId = incoming.ActiveLyricsThemeId ?? e.ActiveLyricsThemeId,
            FavoriteThemeIds = incoming.FavoriteThemeIds?.Distinct().ToList() ?? e.FavoriteThemeIds?.Distinct().ToList() ?? new List<Guid>(),
            LyricsCue = incoming.LyricsCue is null
                ? CloneLyricsCue(e.LyricsCue)
                : CloneLyricsCue(incoming.LyricsCue),
            WrapLongLyricsLines = incoming.WrapLongLyricsLines,
            ResourceSetupConsentGiven = incoming.ResourceSetupConsentGiven || e.ResourceSetupConsentGiven,
            ResourceSetupCompletedVersion = incoming.ResourceSetupCompletedVersion > 0
                ? incoming.ResourceSetupCompletedVersion
                : e.ResourceSetupCompletedVersion,
            HasCompletedOnboardingTour = incoming.HasCompletedOnboardingTour || e.HasCompletedOnboardingTour
        };
    }

    /// <summary>
    /// A null cue gives an empty list, and items without a Song are dropped. An item whose
    /// QueueItemId is Guid.Empty gets a fresh id, so every saved item has a non-empty id. Each song
    /// is deep-copied, so the merged DTO shares no item or list objects with either input.
    /// </summary>
    private static List<PreparedLyricsItemDto> CloneLyricsCue(IEnumerable<PreparedLyricsItemDto>? cue)
    {
        // Deferred LINQ is forced by ToList, so the copy is complete before Merge returns.
        return (cue ?? Array.Empty<PreparedLyricsItemDto>())
            .Where(item => item.Song is not null)
            .Select(item => new PreparedLyricsItemDto
            {
                QueueItemId = item.QueueItemId == Guid.Empty ? Guid.NewGuid() : item.QueueItemId,
                Song = CloneSong(item.Song)
            })
            .ToList();
    }

    /// <summary>
    /// Copies the listed song fields into a new SongDto. The sections list and each section's lines
    /// list are rebuilt, so editing the copy cannot change the source lists.
    /// </summary>
    private static SongDto CloneSong(SongDto song)
    {
        // Null Sections or null Lines become empty lists, so the saved song always has non-null
        // collections. Sections keep their source order and their Order values, and are not
        // re-sorted.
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
            Sections = (song.Sections ?? new List<SongSectionDto>())
                .Select(section => new SongSectionDto
                {
                    Label = section.Label,
                    Order = section.Order,
                    Lines = (section.Lines ?? new List<string>()).ToList()
                })
                .ToList()
        };
    }
}
