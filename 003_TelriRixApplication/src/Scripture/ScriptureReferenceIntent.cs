namespace TelriRix.Application.Scripture;

/// <summary>
/// Describes what a parsed reference specified, such as chapter only, a single verse, a range, or a
/// verse without a chapter.
/// </summary>
public enum ScriptureReferenceIntent
{
    Unknown,
    ChapterOnly,
    ExplicitVerse,
    VerseRange,
    VerseOnly,
    Exact,
    BookChapter,
    ExplicitRange,
    Command,
    Verse,
    VerseCommand,
    ChapterQuery,
    VerseQuery
}
