namespace TelriRix.Application.Scripture;

/// <summary>Represents a single parsed Bible verse reference with confidence.</summary>
/// <param name="Book">The matched Bible book metadata.</param>
/// <param name="Chapter">The parsed chapter number.</param>
/// <param name="Verse">The parsed verse number (0 if chapter-only).</param>
/// <param name="Confidence">Match confidence score in [0, 1].</param>
/// <param name="RawMatch">The original text that produced this match.</param>
/// <param name="Intent">Navigation intent for verse behavior in the UI.</param>
/// <param name="RangeEndVerse">Optional end verse when the match is a range (inclusive).</param>
/// <param name="detectionMatchType">Optional name of the pattern that produced this match.</param>
public record ParsedReference(
    BibleBookInfo Book,
    int Chapter,
    int Verse,
    double Confidence,
    string RawMatch,
    ScriptureReferenceIntent Intent = ScriptureReferenceIntent.Unknown,
    int? RangeEndVerse = null,
    string? detectionMatchType = null)
{
    /// <summary>True when the utterance explicitly targeted a verse (for example "verse eight").</summary>
    public bool HasExplicitVerseIntent =>
        Intent is ScriptureReferenceIntent.ExplicitVerse
            or ScriptureReferenceIntent.ExplicitRange
            or ScriptureReferenceIntent.Command;

    /// <summary>True when the utterance only named a chapter.</summary>
    public bool IsChapterOnly => Intent == ScriptureReferenceIntent.ChapterOnly;
}
