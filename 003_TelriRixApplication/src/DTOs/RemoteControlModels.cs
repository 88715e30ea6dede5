/*
 * Data shapes for remote control of the presentation: pairing requests, lyric lines, verse search
 * hits, transcript capture, a full state snapshot and commands. RemoteControlStateDto gathers the
 * other types into one object. RemoteCommandDto carries a CommandId and a Type string along with
 * its optional arguments. In all of these types, a lyrics position is given as a section order
 * plus a line index.
 */
using TelriRix.Domain.Entities;

namespace TelriRix.Application.DTOs;

public sealed class RemotePairingRequestDto
{
    public string RequestId { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    /// <summary>
    /// This is stamped with the time of construction unless it is set.
    /// </summary>
    public DateTime RequestedAtUtc { get; set; } = DateTime.UtcNow;
}

public sealed class RemoteLyricsLineDto
{
    public int SectionOrder { get; set; }
    public int LineIndex { get; set; }
    public string Text { get; set; } = string.Empty;
    public bool IsActive { get; set; }
    /// <summary>
    /// IsActive and IsOnStage are separate flags, matching the separate active and staged lyric
    /// positions kept in RemoteControlStateDto.
    /// </summary>
    public bool IsOnStage { get; set; }
}

public sealed class RemoteSearchResultDto
{
    /// <summary>
    /// The null-forgiving default leaves Verse null on a new instance despite its non-nullable
    /// type, so it has to be assigned before use.
    /// </summary>
    public BibleVerse Verse { get; set; } = null!;
    public double Score { get; set; }
}

public sealed class RemoteTranscriptCaptureDto
{
    public string SourceLabel { get; set; } = string.Empty;
    public string? PartialText { get; set; }
    public string? LastFinalText { get; set; }
}

public sealed class RemoteControlStateDto
{
    public bool AutoPresentEnabled { get; set; }
    public string? ActiveBibleThemeId { get; set; }
    public string? ActiveBibleThemeName { get; set; }
    /// <summary>
    /// CurrentChapter is a plain int that reads 0 when unset, whereas SelectedVerse is nullable and
    /// reads null when no verse is set.
    /// </summary>
    public int CurrentChapter { get; set; }
    public int? SelectedVerse { get; set; }
    public string? StagedType { get; set; }
    public string? StagedReference { get; set; }
    public string? StagedText { get; set; }
    public string? StagedVersion { get; set; }
    public string? ActiveLyricsTitle { get; set; }
    public string? ActiveLyricsArtist { get; set; }
    public int? ActiveLyricsSectionOrder { get; set; }
    public int? ActiveLyricsLineIndex { get; set; }
    public int? StagedLyricsSectionOrder { get; set; }
    public int? StagedLyricsLineIndex { get; set; }
    public string? ActiveLyricsThemeId { get; set; }
    public string? ActiveLyricsThemeName { get; set; }
    public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;
    public string SelectedVersionId { get; set; } = string.Empty;
    public string SelectedVersionLabel { get; set; } = string.Empty;
    public List<RemoteBibleVersionDto> Versions { get; set; } = new();
    public List<RemoteStageThemeDto> BibleThemes { get; set; } = new();
    public List<RemoteBibleBookDto> Books { get; set; } = new();
    public string CurrentBookId { get; set; } = string.Empty;
    public string CurrentBookName { get; set; } = string.Empty;
    /// <summary>
    /// ToList copies the default tab set into a new list for each instance, so changing one state's
    /// tabs leaves the shared default untouched.
    /// </summary>
    public List<string> VisibleTabs { get; set; } = RemoteControlTabContract.DefaultVisibleTabs.ToList();
    public List<BibleVerse> ChapterVerses { get; set; } = new();
    public List<RemoteSearchResultDto> SearchResults { get; set; } = new();
    public List<BibleVerse> DetectedVerses { get; set; } = new();
    public RemoteTranscriptCaptureDto TranscriptCapture { get; set; } = new();
    public List<RemoteQuoteDraftDto> RecentQuoteDrafts { get; set; } = new();
    public string LyricsMode { get; set; } = "line";
    public List<RemoteStageThemeDto> LyricsThemes { get; set; } = new();
    public List<RemoteLyricsSongDto> LyricsLibrary { get; set; } = new();
    public List<RemoteLyricsSectionDto> LyricsSections { get; set; } = new();
}

public sealed class RemoteCommandDto
{
    /// <summary>
    /// Each new command gets a fresh Guid written as 32 hex digits without hyphens, unless
    /// CommandId is overwritten. All fields after Type are nullable and stay null unless set.
    /// </summary>
    public string CommandId { get; set; } = Guid.NewGuid().ToString("N");
    public string Type { get; set; } = string.Empty;
    public string? Query { get; set; }
    public string? BookId { get; set; }
    public string? SongId { get; set; }
    public string? VersionId { get; set; }
    public string? ThemeId { get; set; }
    public string? QuoteId { get; set; }
    public string? Title { get; set; }
    public string? Text { get; set; }
    public string? Source { get; set; }
    public int? Chapter { get; set; }
    public int? Verse { get; set; }
    public string? Mode { get; set; }
    public int? Direction { get; set; }
    public int? SectionOrder { get; set; }
    public int? LineIndex { get; set; }
    public bool? Enabled { get; set; }
}
