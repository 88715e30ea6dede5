/*
 * Holds one user's settings as plain get/set properties. Members with a non-nullable type start at
 * a fixed value: numbers and strings start at the value given, and bools start false. Nullable
 * strings, ints, Guids and lists start at null, which keeps "not set" apart from an empty string,
 * a zero or an empty list.
 */
namespace TelriRix.Application.DTOs;

/// <summary>
/// One user's preferences: the stage look, behaviour, output, themes, lyrics cue and onboarding
/// state. Stored as one JSON blob; the starting values are the defaults that a merge falls back to.
/// </summary>
public class UserSettingsDto
{
    // Stage background
    public string? StageBg { get; set; }
    public string? StageBgType { get; set; }
    public string? StageBgImageKey { get; set; }
    public string? StageBgVideoKey { get; set; }
    public bool StageBgOverlayEnabled { get; set; }
    /// <summary>
    /// An int rather than an int?, so an opacity that was never set reads as 35. The overlay itself
    /// starts off, because StageBgOverlayEnabled is a bool.
    /// </summary>
    public int StageBgOverlayOpacity { get; set; } = 35;
    public string? StageBgOverlayColorHex { get; set; }
    public string? StageBgGradientStart { get; set; }
    public string? StageBgGradientEnd { get; set; }
    public string? StageBgGradientDirection { get; set; }

    // Main text
    public string? StageContentColor { get; set; }
    public string? StageContentOutlineColor { get; set; }
    /// <summary>
    /// Nullable, unlike the font sizes below it, so an outline width that was never set stays null
    /// and is not confused with a width of 0.
    /// </summary>
    public int? StageContentOutlineWidth { get; set; }
    public int StageContentFont { get; set; } = 84;
    public int StageContentFontWeight { get; set; } = 400;
    public string StageContentAlign { get; set; } = "left";

    // Reference text
    public string? StageReferenceColorHex { get; set; }
    public int StageReferenceOpacity { get; set; } = 90;
    public string? StageReferenceOutlineColor { get; set; }
    public int? StageReferenceOutlineWidth { get; set; }
    public int StageReferenceFont { get; set; } = 55;
    public bool StageReferenceUnderline { get; set; }
    public string? StageReferenceUnderlineStyle { get; set; }

    // Empty stage
    public string? StageEmptyColorHex { get; set; }
    public string? EmptyStageBackgroundGradientStartHex { get; set; }
    public string? EmptyStageBackgroundGradientEndHex { get; set; }
    public string? EmptyStageBackgroundGradientDirection { get; set; }
    public int StageEmptyOpacity { get; set; } = 50;
    public bool StageEmptyHide { get; set; }
    /// <summary>
    /// Starts as "Gradient", while the gradient colours, image path and video path beside it all
    /// start null.
    /// </summary>
    public string EmptyStageBackgroundMode { get; set; } = "Gradient";
    public string? EmptyStageBackgroundImagePath { get; set; }
    public string? EmptyStageBackgroundVideoPath { get; set; }

    // Layout and strips
    public string? StageFontFamily { get; set; }
    public int StagePadding { get; set; } = 80;
    public string? StageContentStripBgHex { get; set; }
    public int StageContentStripBgOpacity { get; set; } = 100;
    public string? StageContentStripBgType { get; set; }
    public string? StageContentStripBgGradientStart { get; set; }
    public string? StageContentStripBgGradientEnd { get; set; }
    public string? StageContentStripBgGradientDirection { get; set; }
    public string? StageReferenceBgHex { get; set; }
    public int StageReferenceBgOpacity { get; set; } = 100;
    public string? StageReferenceBgType { get; set; }
    public string? StageReferenceBgGradientStart { get; set; }
    public string? StageReferenceBgGradientEnd { get; set; }
    public string? StageReferenceBgGradientDirection { get; set; }
    /// <summary>
    /// Each content kind starts from its own plain strings. Verses start full-stage with the
    /// reference below. Quotes and lyrics start lower-third with the reference above.
    /// </summary>
    public string StageVerseLayout { get; set; } = "full-stage";
    public string StageQuoteLayout { get; set; } = "lower-third";
    public string StageLyricsLayout { get; set; } = "lower-third";
    public string StageVerseRefPosition { get; set; } = "below";
    public string StageQuoteRefPosition { get; set; } = "above";
    public string StageLyricsRefPosition { get; set; } = "above";
    public bool StageQuoteTitleHide { get; set; }
    public bool StageLyricsTitleHide { get; set; }

    // Behaviour
    public string? QuoteDefaultTitle { get; set; }
    public string? Theme { get; set; }
    public string? AudioInputDeviceId { get; set; }
    public bool AutoSendToStage { get; set; }
    /// <summary>
    /// A double starting at 0.8, kept separately from AutoSendToStage, which starts false.
    /// </summary>
    public double AutoSendConfidenceThreshold { get; set; } = 0.8;
    public bool AutoSendTranscriptOnly { get; set; }
    public bool EnableTranscriptVoiceControls { get; set; }
    public bool DiagnosticsImprovementOptIn { get; set; }
    public bool RemoteControlStartOnStartup { get; set; }
    public bool RemoteControlEmailSessionDetails { get; set; }
    /// <summary>
    /// ToList makes a new list for each settings object. Adding or removing tabs on one instance
    /// therefore changes neither the shared DefaultVisibleTabs nor any other instance.
    /// </summary>
    public List<string> RemoteControlVisibleTabs { get; set; } = RemoteControlTabContract.DefaultVisibleTabs.ToList();
    public string? BibleVersionId { get; set; }
    public bool RemoveFromPendingWhenMoved { get; set; }

    // Output
    public string SelectedDisplayMode { get; set; } = "Screen";
    /// <summary>
    /// Nullable, so that "no screen chosen" is null and stays apart from index 0.
    /// </summary>
    public int? SelectedScreenIndex { get; set; }
    public string? NdiStreamName { get; set; }
    public string NdiResolutionPreset { get; set; } = "1080p";
    public string NdiFrameRatePreset { get; set; } = "30";
    public bool NdiTransparentEnabled { get; set; }
    public bool ReplacePendingOnSearch { get; set; }
    public bool StagedSortNewestFirst { get; set; }

    // Themes and lyrics
    public Guid? ActiveVerseThemeId { get; set; }
    public Guid? ActiveQuoteThemeId { get; set; }
    public Guid? ActiveLyricsThemeId { get; set; }
    /// <summary>
    /// Both lists start null rather than empty, so code that reads them must handle null as well as
    /// an empty list.
    /// </summary>
    public List<Guid>? FavoriteThemeIds { get; set; }
    public List<PreparedLyricsItemDto>? LyricsCue { get; set; }
    public bool WrapLongLyricsLines { get; set; }

    // Onboarding and setup
    public bool ResourceSetupConsentGiven { get; set; }
    public int ResourceSetupCompletedVersion { get; set; }
    public bool HasCompletedOnboardingTour { get; set; }
}
