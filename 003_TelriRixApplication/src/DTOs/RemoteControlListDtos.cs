/*
 * Property-only list items for remote control: Bible versions, stage themes, Bible books, quote
 * drafts, lyrics songs and their sections, and paired clients. None of these classes holds logic
 * or validation. Strings, arrays and lists default to empty values rather than null, except
 * Artist, which stays null until set.
 */
namespace TelriRix.Application.DTOs;

public sealed class RemoteBibleVersionDto
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Abbreviation { get; set; } = string.Empty;
    public bool IsLocal { get; set; }
}

/// <summary>
/// IsBuiltIn, IsFavorite and IsActive are independent flags, and any combination of them can be
/// set.
/// </summary>
public sealed class RemoteStageThemeDto
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public bool IsBuiltIn { get; set; }
    public bool IsFavorite { get; set; }
    public bool IsActive { get; set; }
}

/// <summary>
/// The counts are kept exactly as given; this class does not relate ChapterCount to the length of
/// VerseCounts.
/// </summary>
public sealed class RemoteBibleBookDto
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string[] Aliases { get; set; } = [];
    public int ChapterCount { get; set; }
    public int[] VerseCounts { get; set; } = [];
}

public sealed class RemoteQuoteDraftDto
{
    public string Id { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Text { get; set; } = string.Empty;
    public DateTime Timestamp { get; set; }
}

public sealed class RemoteLyricsSongDto
{
    public string Id { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string? Artist { get; set; }
    public int SectionCount { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
}

/// <summary>
/// Order, IsActive and IsOnStage are plain values set by whoever builds the list; nothing here
/// keeps them unique or consistent with each other.
/// </summary>
public sealed class RemoteLyricsSectionDto
{
    public int Order { get; set; }
    public string Label { get; set; } = string.Empty;
    public string SectionText { get; set; } = string.Empty;
    public bool IsActive { get; set; }
    public bool IsOnStage { get; set; }
    public List<RemoteLyricsLineDto> Lines { get; set; } = new();
}

/// <summary>A phone or browser paired with the desktop's remote-control session.</summary>
public sealed class RemoteConnectedClientDto
{
    public string ClientId { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
}
