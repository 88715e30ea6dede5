using System;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using TelriRix.Application.DTOs;

namespace TelriRix.Desktop.ViewModels;

/// <summary>
/// UI model for a single display target entry (index + friendly label).
/// </summary>
public sealed record DisplayTargetOption(int Index, string Label)
{
    /// <summary>
    /// Returns only the label so a list or combo box bound directly to these records shows the
    /// friendly name, not the record's generated text with its index.
    /// </summary>
    public override string ToString() => Label;
}

public sealed record OnboardingStep(string TargetKey, string Title, string Body);

/// <summary>
/// UI model for a single lyrics line in tile mode: contains the text,
/// an "active" flag (currently highlighted line), and an "onStage" flag
/// (shown on the audience display). Used by <see cref="LyricsSectionDisplayItem"/>.
/// </summary>
public partial class LyricsLineDisplayItem : ObservableObject
{
    public int SectionOrder { get; init; }
    public int LineIndex { get; set; }
    [ObservableProperty]
    private string _text = string.Empty;

    /// <summary>True when this is the specifically highlighted line within the section.</summary>
    [ObservableProperty]
    private bool _isActive;

    /// <summary>True when the parent section is the one currently on the audience display.</summary>
    [ObservableProperty]
    private bool _isOnStage;
}

/// <summary>
/// UI model for a lyrics section in tile mode (verse / chorus / etc.). Holds its
/// constituent lines and collapse/active/onStage flags. Also carries
/// <see cref="SectionText"/> — the section's content as a single multi-line string.
/// </summary>
public partial class LyricsSectionDisplayItem : ObservableObject
{
    /// <summary>
    /// Fixed at creation; identifies the section's position within the song.
    /// </summary>
    public int Order { get; init; }
    public bool IsTitleSection { get; init; }

    [ObservableProperty]
    private string _label = string.Empty;

    [ObservableProperty]
    private bool _isCollapsed;
    public ObservableCollection<LyricsLineDisplayItem> Lines { get; } = new();

    /// <summary>True when this is the section currently highlighted for performance.</summary>
    [ObservableProperty]
    private bool _isActive;

    /// <summary>True when this section is the one currently visible on the audience display.</summary>
    [ObservableProperty]
    private bool _isOnStage;

    /// <summary>
    /// Read/write multi-line text for editing this section.
    /// </summary>
    [ObservableProperty]
    private string _sectionText = string.Empty;
}

public partial class PreparedLyricsItemViewModel : ObservableObject
{
    /// <summary>
    /// Each queue entry gets its own id, so the same song queued twice is still two distinct items.
    /// </summary>
    public Guid QueueItemId { get; init; } = Guid.NewGuid();
    public SongDto Song { get; set; } = new();
    /// <summary>
    /// Falls back to "Untitled" for a null, empty or whitespace title, and trims any real title so
    /// padded input reads cleanly in the queue.
    /// </summary>
    public string Title => string.IsNullOrWhiteSpace(Song.Title) ? "Untitled" : Song.Title.Trim();
    /// <summary>
    /// Whitespace-only artists become null rather than an empty string, so the UI can hide the
    /// artist line entirely.
    /// </summary>
    public string? Artist => string.IsNullOrWhiteSpace(Song.Artist) ? null : Song.Artist.Trim();
    /// <summary>
    /// A song with a null section list counts as zero sections instead of throwing.
    /// </summary>
    public int SectionCount => Song.Sections?.Count ?? 0;
    /// <summary>
    /// Picks the singular form only for exactly one section; zero reads "0 sections".
    /// </summary>
    public string SectionCountLabel => SectionCount == 1 ? "1 section" : $"{SectionCount} sections";

    /// <summary>
    /// Observable because the number shown beside a queued song changes whenever the queue is
    /// reordered.
    /// </summary>
    [ObservableProperty]
    private int _orderNumber;

    [ObservableProperty]
    private bool _isActive;
}

public partial class LyricsPreviewLineDraft : ObservableObject
{
    [ObservableProperty]
    private string _text = string.Empty;
}

public partial class LyricsPreviewSectionDraft : ObservableObject
{
    public int Order { get; init; }

    [ObservableProperty]
    private string _label = string.Empty;

    public ObservableCollection<LyricsPreviewLineDraft> Lines { get; } = new();
}

public partial class LyricsPreviewDraft : ObservableObject
{
    [ObservableProperty]
    private string _title = string.Empty;

    [ObservableProperty]
    private string? _artist;

    [ObservableProperty]
    private Guid? _lyricsThemeId;

    /// <summary>
    /// New drafts start in line display mode.
    /// </summary>
    [ObservableProperty]
    private string _lyricsDisplayMode = "line";

    [ObservableProperty]
    private bool _wrapLongLyricsLines;

    public ObservableCollection<LyricsPreviewSectionDraft> Sections { get; } = new();
}
