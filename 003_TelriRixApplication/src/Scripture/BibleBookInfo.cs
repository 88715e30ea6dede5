namespace TelriRix.Application.Scripture;

/// <summary>Immutable Bible book metadata record used by the scripture parser.</summary>
/// <param name="Id">Unique book identifier (e.g., "GEN").</param>
/// <param name="Name">Full book name (e.g., "Genesis").</param>
/// <param name="Aliases">Alternative spoken names.</param>
/// <param name="ChapterCount">Total chapter count.</param>
/// <param name="VerseCounts">Verse count per chapter (index 0 == chapter 1).</param>
public record BibleBookInfo(
    string Id,
    string Name,
    string[] Aliases,
    int ChapterCount,
    int[] VerseCounts);
