/*
 * Keeps a fixed table of books with ids, names, aliases and per-chapter verse counts. Two
 * case-insensitive lookups are built from the table once, during type initialization: one by id
 * and one by normalized name or alias. Callers find a book by name or id, then check a chapter and
 * verse against its counts or ask for the other books that share its numbered name. No member
 * changes the table or the lookups after they are built.
 */
using System.Text.RegularExpressions;

namespace TelriRix.Application.Scripture;

/// <summary>
/// The 66 books of the Protestant canon in canonical order, with their USFM ids, spoken and
/// written aliases and the verse count of every chapter (King James numbering).
/// </summary>
public static class BibleBookIndex
{
    /// <summary>
    /// Order matters here. BuildNameLookup gives a shared name to the earlier entry, and
    /// GetSisterBooks returns books in this order. Each entry's last list holds one verse count per
    /// chapter, chapter 1 first, which MaxVerses reads at index chapter - 1. Ids must stay unique:
    /// ById's ToDictionary throws on a duplicate key, and that exception would surface from type
    /// initialization and break every member of the class.
    /// </summary>
    public static IReadOnlyList<BibleBookInfo> AllBooks { get; } =
    [
        new("GEN", "Genesis", ["gen", "gn"], 50, [31, 25, 24, 26, 32, 22, 24, 22, 29, 32, 32, 20, 18, 24, 21, 16, 27, 33, 38, 18, 34, 24, 20, 67, 34, 35, 46, 22, 35, 43, 55, 32, 20, 31, 29, 43, 36, 30, 23, 23, 57, 38, 34, 34, 28, 34, 31, 22, 33, 26]),
        new("EXO", "Exodus", ["exod", "exo"], 40, [22, 25, 22, 31, 23, 30, 25, 32, 35, 29, 10, 51, 22, 31, 27, 36, 16, 27, 25, 26, 36, 31, 33, 18, 40, 37, 21, 43, 46, 38, 18, 35, 23, 35, 35, 38, 29, 31, 43, 38]),
        new("LEV", "Leviticus", ["lev"], 27, [17, 16, 17, 35, 19, 30, 38, 36, 24, 20, 47, 8, 59, 57, 33, 34, 16, 30, 37, 27, 24, 33, 44, 23, 55, 46, 34]),
        new("NUM", "Numbers", ["num"], 36, [54, 34, 51, 49, 31, 27, 89, 26, 23, 36, 35, 16, 33, 45, 41, 50, 13, 32, 22, 29, 35, 41, 30, 25, 18, 65, 23, 31, 40, 16, 54, 42, 56, 29, 34, 13]),
        new("DEU", "Deuteronomy", ["deut", "deu"], 34, [46, 37, 29, 49, 33, 25, 26, 20, 29, 22, 32, 32, 18, 29, 23, 22, 20, 22, 21, 20, 23, 30, 25, 22, 19, 19, 26, 68, 29, 20, 30, 52, 29, 12]),
        new("JOS", "Joshua", ["josh"], 24, [18, 24, 17, 24, 15, 27, 26, 35, 27, 43, 23, 24, 33, 15, 63, 10, 18, 28, 51, 9, 45, 34, 16, 33]),
        new("JDG", "Judges", ["judg", "jdg"], 21, [36, 23, 31, 24, 31, 40, 25, 35, 57, 18, 40, 15, 25, 20, 20, 31, 13, 31, 30, 48, 25]),
        new("RUT", "Ruth", [], 4, [22, 23, 18, 22]),
        new("1SA", "1 Samuel", ["first samuel", "1st samuel", "i samuel", "1samuel", "1 sam", "1sam"], 31, [28, 36, 21, 22, 12, 21, 17, 22, 27, 27, 15, 25, 23, 52, 35, 23, 58, 30, 24, 42, 15, 23, 29, 22, 44, 25, 12, 25, 11, 31, 13]),
        new("2SA", "2 Samuel", ["second samuel", "2nd samuel", "ii samuel", "2samuel", "2 sam", "2sam"], 24, [27, 32, 39, 12, 25, 23, 29, 18, 13, 19, 27, 31, 39, 33, 37, 23, 29, 33, 43, 26, 22, 51, 39, 25]),
        new("1KI", "1 Kings", ["first kings", "1st kings", "i kings", "1kings", "1 kgs", "1kgs"], 22, [53, 46, 28, 34, 18, 38, 51, 66, 28, 29, 43, 33, 34, 31, 34, 34, 24, 46, 21, 43, 29, 53]),
        new("2KI", "2 Kings", ["second kings", "2nd kings", "ii kings", "2kings", "2 kgs", "2kgs"], 25, [18, 25, 27, 44, 27, 33, 20, 29, 37, 36, 21, 21, 25, 29, 38, 20, 41, 37, 37, 21, 26, 20, 37, 20, 30]),
        new("1CH", "1 Chronicles", ["first chronicles", "1st chronicles", "i chronicles", "1chronicles", "1 chr", "1 chron", "1chr", "1chron"], 29, [54, 55, 24, 43, 26, 81, 40, 40, 44, 14, 47, 40, 14, 17, 29, 43, 27, 17, 19, 8, 30, 19, 32, 31, 31, 32, 34, 21, 30]),
        new("2CH", "2 Chronicles", ["second chronicles", "2nd chronicles", "ii chronicles", "2chronicles", "2 chr", "2 chron", "2chr", "2chron"], 36, [17, 18, 17, 22, 14, 42, 22, 18, 31, 19, 23, 16, 22, 15, 19, 14, 19, 34, 11, 37, 20, 12, 21, 27, 28, 23, 9, 27, 36, 27, 21, 33, 25, 33, 27, 23]),
        new("EZR", "Ezra", [], 10, [11, 70, 13, 24, 17, 22, 28, 36, 15, 44]),
        new("NEH", "Nehemiah", ["neh"], 13, [11, 20, 32, 23, 19, 19, 73, 18, 38, 39, 36, 47, 31]),
        new("EST", "Esther", ["esth"], 10, [22, 23, 15, 17, 14, 14, 10, 17, 32, 3]),
        new("JOB", "Job", [], 42, [22, 13, 26, 21, 27, 30, 21, 22, 35, 22, 20, 25, 28, 22, 35, 22, 16, 21, 29, 29, 34, 30, 17, 25, 6, 14, 23, 28, 25, 31, 40, 22, 33, 37, 16, 33, 24, 41, 30, 24, 34, 17]),
        new("PSA", "Psalms", ["psalm", "psa", "ps"], 150, [6, 12, 8, 8, 12, 10, 17, 9, 20, 18, 7, 8, 6, 7, 5, 11, 15, 50, 14, 9, 13, 31, 6, 10, 22, 12, 14, 9, 11, 12, 24, 11, 22, 22, 28, 12, 40, 22, 13, 17, 13, 11, 5, 26, 17, 11, 9, 14, 20, 23, 19, 9, 6, 7, 23, 13, 11, 11, 17, 12, 8, 12, 11, 10, 13, 20, 7, 35, 36, 5, 24, 20, 28, 23, 10, 12, 20, 72, 13, 19, 16, 8, 18, 12, 13, 17, 7, 18, 52, 17, 16, 15, 5, 23, 11, 13, 12, 9, 9, 5, 8, 28, 22, 35, 45, 48, 43, 13, 31, 7, 10, 10, 9, 8, 18, 19, 2, 29, 176, 7, 8, 9, 4, 8, 5, 6, 5, 6, 8, 8, 3, 18, 3, 3, 21, 26, 9, 8, 24, 13, 10, 7, 12, 15, 21, 10, 20, 14, 9, 6]),
        new("PRO", "Proverbs", ["prov", "proverb"], 31, [33, 22, 35, 27, 23, 35, 27, 36, 18, 32, 31, 28, 25, 35, 33, 33, 28, 24, 29, 30, 31, 29, 35, 34, 28, 28, 27, 28, 27, 33, 31]),
        new("ECC", "Ecclesiastes", ["eccl", "eccles", "qoheleth"], 12, [18, 26, 22, 16, 20, 12, 29, 17, 18, 20, 10, 14]),
        new("SNG", "Song of Solomon", ["song of songs", "songs of solomon", "canticles", "song"], 8, [17, 17, 11, 16, 16, 13, 13, 14]),
        new("ISA", "Isaiah", ["isa"], 66, [31, 22, 26, 6, 30, 13, 25, 22, 21, 34, 16, 6, 22, 32, 9, 14, 14, 7, 25, 6, 17, 25, 18, 23, 12, 21, 13, 29, 24, 33, 9, 20, 24, 17, 10, 22, 38, 22, 8, 31, 29, 25, 28, 28, 25, 13, 15, 22, 26, 11, 23, 15, 12, 17, 13, 12, 21, 14, 21, 22, 11, 12, 19, 12, 25, 24]),
        new("JER", "Jeremiah", ["jer"], 52, [19, 37, 25, 31, 31, 30, 34, 22, 26, 25, 23, 17, 27, 22, 21, 21, 27, 23, 15, 18, 14, 30, 40, 10, 38, 24, 22, 17, 32, 24, 40, 44, 26, 22, 19, 32, 21, 28, 18, 16, 18, 22, 13, 30, 5, 28, 7, 47, 39, 46, 64, 34]),
        new("LAM", "Lamentations", ["lam"], 5, [22, 22, 66, 22, 22]),
        new("EZK", "Ezekiel", ["ezek", "eze"], 48, [28, 10, 27, 17, 17, 14, 27, 18, 11, 22, 25, 28, 23, 23, 8, 63, 24, 32, 14, 49, 32, 31, 49, 27, 17, 21, 36, 26, 21, 26, 18, 32, 33, 31, 15, 38, 28, 23, 29, 49, 26, 20, 27, 31, 25, 24, 23, 35]),
        new("DAN", "Daniel", [], 12, [21, 49, 30, 37, 31, 28, 28, 27, 27, 21, 45, 13]),
        new("HOS", "Hosea", ["hos"], 14, [11, 23, 5, 19, 15, 11, 16, 14, 17, 15, 12, 14, 16, 9]),
        new("JOL", "Joel", [], 3, [20, 32, 21]),
        new("AMO", "Amos", [], 9, [15, 16, 15, 13, 27, 14, 17, 14, 15]),
        new("OBA", "Obadiah", ["obad"], 1, [21]),
        new("JON", "Jonah", [], 4, [17, 10, 10, 11]),
        new("MIC", "Micah", [], 7, [16, 13, 12, 13, 15, 16, 20]),
        new("NAM", "Nahum", ["nah"], 3, [15, 13, 19]),
        new("HAB", "Habakkuk", ["hab"], 3, [17, 20, 19]),
        new("ZEP", "Zephaniah", ["zeph"], 3, [18, 15, 20]),
        new("HAG", "Haggai", ["hag"], 2, [15, 23]),
        new("ZEC", "Zechariah", ["zech"], 14, [21, 13, 10, 14, 11, 15, 14, 23, 17, 12, 17, 14, 9, 21]),
        new("MAL", "Malachi", ["mal"], 4, [14, 17, 18, 6]),
        new("MAT", "Matthew", ["matt", "mt"], 28, [25, 23, 17, 25, 48, 34, 29, 34, 38, 42, 30, 50, 58, 36, 39, 28, 27, 35, 30, 34, 46, 46, 39, 51, 46, 75, 66, 20]),
        new("MRK", "Mark", ["mk"], 16, [45, 28, 35, 41, 43, 56, 37, 38, 50, 52, 33, 44, 37, 72, 47, 20]),
        new("LUK", "Luke", ["lk"], 24, [80, 52, 38, 44, 39, 49, 50, 56, 62, 42, 54, 59, 35, 35, 32, 31, 37, 43, 48, 47, 38, 71, 56, 53]),
        new("JHN", "John", ["jn"], 21, [51, 25, 36, 54, 47, 71, 53, 59, 41, 42, 57, 50, 38, 31, 27, 33, 26, 40, 42, 31, 25]),
        new("ACT", "Acts", ["acts of the apostles"], 28, [26, 47, 26, 37, 42, 15, 60, 40, 43, 48, 30, 25, 52, 28, 41, 40, 34, 28, 41, 38, 40, 30, 35, 27, 27, 32, 44, 31]),
        new("ROM", "Romans", ["rom"], 16, [32, 29, 31, 25, 21, 23, 25, 39, 33, 21, 36, 21, 14, 23, 33, 27]),
        new("1CO", "1 Corinthians", ["first corinthians", "1st corinthians", "i corinthians", "1corinthians", "1 cor", "1cor"], 16, [31, 16, 23, 21, 13, 20, 40, 13, 27, 33, 34, 31, 13, 40, 58, 24]),
        new("2CO", "2 Corinthians", ["second corinthians", "2nd corinthians", "ii corinthians", "2corinthians", "2 cor", "2cor"], 13, [24, 17, 18, 18, 21, 18, 16, 24, 15, 18, 33, 21, 14]),
        new("GAL", "Galatians", ["gal"], 6, [24, 21, 29, 31, 26, 18]),
        new("EPH", "Ephesians", ["eph"], 6, [23, 22, 21, 32, 33, 24]),
        new("PHP", "Philippians", ["phil"], 4, [30, 30, 21, 23]),
        new("COL", "Colossians", ["col"], 4, [29, 23, 25, 18]),
        new("1TH", "1 Thessalonians", ["first thessalonians", "1st thessalonians", "i thessalonians", "1thessalonians", "1 thess", "1 thes", "1thess", "1thes"], 5, [10, 20, 13, 18, 28]),
        new("2TH", "2 Thessalonians", ["second thessalonians", "2nd thessalonians", "ii thessalonians", "2thessalonians", "2 thess", "2 thes", "2thess", "2thes"], 3, [12, 17, 18]),
        new("1TI", "1 Timothy", ["first timothy", "1st timothy", "i timothy", "1timothy", "1 tim", "1tim"], 6, [20, 15, 16, 16, 25, 21]),
        new("2TI", "2 Timothy", ["second timothy", "2nd timothy", "ii timothy", "2timothy", "2 tim", "2tim"], 4, [18, 26, 17, 22]),
        new("TIT", "Titus", [], 3, [16, 15, 15]),
        new("PHM", "Philemon", ["phlm", "philem"], 1, [25]),
        new("HEB", "Hebrews", ["heb"], 13, [14, 18, 19, 16, 14, 20, 28, 13, 28, 39, 40, 29, 25]),
        new("JAS", "James", ["jas"], 5, [27, 26, 18, 17, 20]),
        new("1PE", "1 Peter", ["first peter", "1st peter", "i peter", "1peter", "1 pet", "1pet"], 5, [25, 25, 22, 19, 14]),
        new("2PE", "2 Peter", ["second peter", "2nd peter", "ii peter", "2peter", "2 pet", "2pet"], 3, [21, 22, 18]),
        new("1JN", "1 John", ["first john", "1st john", "i john", "1john", "1 jn", "1jn"], 5, [10, 29, 24, 21, 21]),
        new("2JN", "2 John", ["second john", "2nd john", "ii john", "2john", "2 jn", "2jn"], 1, [13]),
        new("3JN", "3 John", ["third john", "3rd john", "iii john", "3john", "3 jn", "3jn"], 1, [14]),
        new("JUD", "Jude", [], 1, [25]),
        new("REV", "Revelation", ["revelations", "rev", "the revelation"], 22, [20, 29, 22, 11, 14, 17, 17, 13, 21, 11, 19, 17, 18, 20, 8, 21, 18, 24, 21, 15, 27, 21]),
    ];

    /// <summary>
    /// Must stay after AllBooks. Static initializers run in textual order, so moving this field
    /// above the AllBooks property would call ToDictionary on a null list. The comparer lets "jhn",
    /// "JHN" and "Jhn" find the same book.
    /// </summary>
    private static readonly Dictionary<string, BibleBookInfo> ById =
        AllBooks.ToDictionary(b => b.Id, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Also built after AllBooks, for the same reason as ById. It is filled once, and every
    /// FindBook call only reads it.
    /// </summary>
    private static readonly Dictionary<string, BibleBookInfo> ByName = BuildNameLookup();

    /// <summary>
    /// Each book contributes its name and every alias, all passed through NormalizeName so the keys
    /// have the same shape as the normalized input FindBook looks up.
    /// </summary>
    private static Dictionary<string, BibleBookInfo> BuildNameLookup()
    {
        var lookup = new Dictionary<string, BibleBookInfo>(StringComparer.OrdinalIgnoreCase);
        // Walking AllBooks in canonical order is what lets the earlier book keep a shared name.
        // TryAdd returns false instead of throwing when the second book offers the same key.
        foreach (var book in AllBooks)
        {
            // A name shared by two books stays with the first in canonical order.
            foreach (var name in book.Aliases.Prepend(book.Name))
                lookup.TryAdd(NormalizeName(name), book);
        }

        return lookup;
    }

    /// <summary>
    /// Trims the ends, drops trailing dots, lowercases and collapses each run of whitespace into
    /// one space. For example, "  1  Cor. " becomes "1  Cor.", then "1  Cor", then "1  cor", then
    /// "1 cor", which is an alias of 1 Corinthians. "1Cor" becomes "1cor", which is a separate
    /// alias of the same book.
    /// </summary>
    private static string NormalizeName(string name) =>
        Regex.Replace(name.Trim().TrimEnd('.').ToLowerInvariant(), @"\s+", " ");

    /// <summary>Finds a book by its name or one of its aliases, ignoring case and extra spaces.</summary>
    public static BibleBookInfo? FindBook(string? name) =>
        string.IsNullOrWhiteSpace(name) ? null : ByName.GetValueOrDefault(NormalizeName(name));

    /// <summary>Finds a book by its USFM id, such as "JHN".</summary>
    public static BibleBookInfo? FindBookById(string? id) =>
        string.IsNullOrWhiteSpace(id) ? null : ById.GetValueOrDefault(id.Trim());

    /// <summary>The number of verses in the chapter, or null when the book has no such chapter.</summary>
    public static int? MaxVerses(this BibleBookInfo book, int chapter) =>
        chapter >= 1 && chapter <= book.VerseCounts.Length ? book.VerseCounts[chapter - 1] : null;

    /// <summary>
    /// MaxVerses gives null for a chapter outside the book, so the property pattern fails and the
    /// result is false. For John, chapter 3 has 36 verses, so verse 16 is valid and verse 37 is
    /// not. John 22:1 is false because John has 21 chapters, and any verse below 1 is false before
    /// the chapter is looked at.
    /// </summary>
    public static bool IsValidReference(BibleBookInfo book, int chapter, int verse) =>
        verse >= 1 && MaxVerses(book, chapter) is { } max && verse <= max;

    /// <summary>
    /// The other books of a numbered set (1 and 2 Corinthians; 1, 2 and 3 John), in canonical
    /// order; empty for a book that has none.
    /// </summary>
    public static IReadOnlyList<BibleBookInfo> GetSisterBooks(BibleBookInfo book)
    {
        // For "1 John" the base name is "John", so the result is 2 John and 3 John. The gospel
        // "John" has no leading digit, so its base name is null and it gets an empty list; it is
        // also never counted as a sister of 1 John.
        var baseName = NumberedBaseName(book.Name);
        if (baseName is null)
            return [];

        // The book itself is excluded by id. Where keeps AllBooks' canonical order, and each call
        // builds a new list.
        return AllBooks
            .Where(b => b.Id != book.Id && NumberedBaseName(b.Name) == baseName)
            .ToList();
    }

    private static string? NumberedBaseName(string name)
    {
        // Accepts exactly one digit, then at least one whitespace character, then the rest of the
        // name. "2 Corinthians" yields "Corinthians", while "Song of Solomon" does not match. Base
        // names are then compared with ==, which is exact and case-sensitive; this holds because
        // both sides come from the same table.
        var match = Regex.Match(name, @"^\d\s+(.+)$");
        return match.Success ? match.Groups[1].Value : null;
    }
}
