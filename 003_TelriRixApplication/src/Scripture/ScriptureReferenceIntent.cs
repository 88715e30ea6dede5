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
    // The names the detection service and the live view model use for the same intents.
    Exact = ExplicitVerse,
    BookChapter = ChapterOnly,
    ExplicitRange = VerseRange,
    Command = VerseOnly,
    Verse,
    VerseCommand = VerseOnly,
    ChapterQuery = ChapterOnly,
    VerseQuery = VerseOnly
}
