/*
 * Finds Bible references in spoken or typed text and keeps a short-lived book-and-chapter context
 * so that later phrases such as "verse five" can be resolved. A static constructor builds one
 * regex covering every book name and alias, and a dictionary from those names back to books.
 * DetectReferences runs DetectFullReferences, which tries the inverted "the Nth chapter of" form,
 * the "someone" Psalms form, and then each book mention through ExtractChapterVerse's ordered
 * cascade of patterns. Each reference it finds replaces the stored context. When no full reference
 * appears, verse-only detection runs against the still-valid context or a parsed stage reference.
 * The context lives in one instance field shared by every call and expires after
 * ContextTtlSeconds. DetectPotentialScripture separately scores text by phrase and archaic-word
 * hits.
 */
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using TelriRix.Application.Interfaces;
using TelriRix.Application.Scripture;

namespace TelriRix.Infrastructure.Services;

public class ScriptureDetectionService : IScriptureDetectionService
{
    /// <summary>
    /// Lifetime of a ScriptureContext in seconds. IsValid compares the current UTC time with the
    /// context's Timestamp, so a context created at t=0 applies up to t=9.99 and is treated as
    /// absent from t=10.
    /// </summary>
    private const int ContextTtlSeconds = 10;

    private readonly ILogger<ScriptureDetectionService> _logger;

    /// <summary>
    /// Assigned once in the static constructor. It matches any book name or alias as a whole word,
    /// and group 1 holds the matched name text, which is the key into NameToBookLookup.
    /// </summary>
    private static readonly Regex AnyBookRegex;
    /// <summary>
    /// Case-insensitive map from a lowercase book name or alias to its book. Books register their
    /// own names by overwriting, while aliases are added only if no earlier entry claimed that
    /// text.
    /// </summary>
    private static readonly Dictionary<string, BibleBookInfo> NameToBookLookup;

    /// <summary>
    /// Every regex in this group is anchored at the start of the text following a book name and
    /// allows one leading comma. ExtractChapterVerse tries them in its own fixed order. This one
    /// reads "3:16-18", "3 : 16 to 18" or "3:16–18," into chapter 3, start 16 and end 18. The
    /// terminator requires the end digit to be followed by whitespace, the end of input, a comma or
    /// a period.
    /// </summary>
    private static readonly Regex ColonRangeRegex = new(@"^\s*,?\s*(\d{1,3})\s*:\s*(\d{1,3})\s*(?:-|–|to)\s*(\d{1,3})(?:\s|$|[,\.])", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Range written with a space between chapter and verse, e.g. "3 16 to 18" gives chapter 3,
    /// verses 16 to 18.
    /// </summary>
    private static readonly Regex SpaceRangeRegex = new(@"^\s*,?\s*(\d{1,3})\s+(\d{1,3})\s*(?:-|–|to)\s*(\d{1,3})(?:\s|$|[,\.])", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Range introduced by "v", "vs", "verse" or "verses", e.g. "3 verses 16-18" or "3v16-18".
    /// </summary>
    private static readonly Regex VerseRangeRegex = new(@"^\s*,?\s*(\d{1,3})\s*v(?:erse)?s?\s*(\d{1,3})\s*(?:-|–|to)\s*(\d{1,3})(?:\s|$|[,\.])", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Single verse introduced by a verse word, which must be followed by whitespace, e.g. "3 verse
    /// 16" or "3 v 16".
    /// </summary>
    private static readonly Regex VerseSingleRegex = new(@"^\s*,?\s*(\d{1,3})\s*v(?:erse)?s?\s+(\d{1,3})(?:\s|$|[,\.])", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Has no terminator, so "3:16abc" still yields chapter 3 and verse 16. It is digits-only, so
    /// it needs no IgnoreCase.
    /// </summary>
    private static readonly Regex ColonRegex = new(@"^\s*,?\s*(\d{1,3})\s*:\s*(\d{1,3})", RegexOptions.Compiled);
    private static readonly Regex SlashRegex = new(@"^\s*,?\s*(\d{1,3})\s*/\s*(\d{1,3})", RegexOptions.Compiled);
    /// <summary>
    /// The terminator allows whitespace, end of input or a comma, but not a period. "3.16 "
    /// matches, while "3.16." fails because the regex cannot find a terminator after either "16" or
    /// "1".
    /// </summary>
    private static readonly Regex DotRegex = new(@"^\s*,?\s*(\d{1,3})\s*\.\s*(\d{1,3})(?:\s|$|[,])", RegexOptions.Compiled);
    /// <summary>
    /// "3, 16" reads as chapter 3 verse 16. The comma itself is the separator, so the terminator
    /// accepts a period but not another comma.
    /// </summary>
    private static readonly Regex CommaDigitRegex = new(@"^\s*,?\s*(\d{1,3})\s*,\s*(\d{1,3})(?:\s|$|[\.])", RegexOptions.Compiled);
    /// <summary>
    /// Plain "3 16". It has no terminator, so it also accepts "3 165" as chapter 3 verse 165, and
    /// validation is left to IsValidReference.
    /// </summary>
    private static readonly Regex SpaceRegex = new(@"^\s*,?\s*(\d{1,3})\s+(\d{1,3})", RegexOptions.Compiled);
    /// <summary>
    /// Spoken range such as "chapter three verses one through five" or "chapter 3, from verse 1 to
    /// 5". The word "chapte" without the "r" is also accepted. Each number group holds one \w+
    /// token that ParseNumber interprets.
    /// </summary>
    private static readonly Regex ChapterVerseRangeWordRegex = new(@"^\s*,?\s*chapte(?:r)?\s+(\w+)\s*[,]?\s*(?:from\s+)?verses?\s+(?:number\s+)?(\w+)\s*(?:-|–|to|through|thru|until)\s*(?:verses?\s+)?(?:number\s+)?(\w+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    // A spoken compound number ("twenty eight") is one number, which ParseNumber reads whole.
    private const string NumberWords = @"(?:twenty|thirty|forty|fifty|sixty|seventy|eighty|ninety)[\s-]+(?:one|two|three|four|five|six|seven|eight|nine)\b|\w+";
    /// <summary>
    /// Spoken chapter and verse such as "chapter three and verse twenty eight". NumberWords lets
    /// either group capture a two-word tens-plus-units number.
    /// </summary>
    private static readonly Regex ChapterVerseRegex = new(@"^\s*,?\s*chapte(?:r)?\s+(" + NumberWords + @")\s*[,]?\s*(?:and\s+)?verses?\s+(?:number\s+)?(" + NumberWords + ")", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// "chapter twelve" with nothing verse-like after it. The number must be followed by
    /// whitespace, the end of input or sentence punctuation.
    /// </summary>
    private static readonly Regex ChapterOnlyRegex = new(@"^\s*,?\s*chapte(?:r)?\s+(\w+)(?:\s|$|[,\.\?!])", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// "three, verse sixteen" or "3, verses number 16": chapter, a comma, then a verse word.
    /// </summary>
    private static readonly Regex CommaVerseRegex = new(@"^\s*,?\s*(\w+)\s*,\s*verses?\s+(?:number\s+)?(\w+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// "three verse sixteen" or "three and verse sixteen". There is no comma here, so it is tried
    /// after CommaVerseRegex.
    /// </summary>
    private static readonly Regex AndVerseRegex = new(@"^\s*,?\s*(\w+)\s+(?:and\s+)?verses?\s+(?:number\s+)?(\w+)(?:\s|$|[,\.])", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// "3 and 16" is read as chapter 3 verse 16. HasScripturePattern also uses it as a gate.
    /// </summary>
    private static readonly Regex AndDigitRegex = new(@"^\s*,?\s*(\d{1,3})\s+and\s+(\d{1,3})(?:\s|$|[,\.])", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Word form "three and sixteen". The second group may span two words, e.g. "three and twenty
    /// five", so ParseNumber can read 25.
    /// </summary>
    private static readonly Regex AndWordRegex = new(@"^\s*,?\s*([\w-]+)\s+and\s+([\w-]+(?:\s[\w-]+)?)(?:\s|$|[,\.])", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Both groups are greedy, so the first takes two digits whenever it can: "316" splits as 31
    /// and 6, "23" as 2 and 3, and "1234" as 12 and 34.
    /// </summary>
    private static readonly Regex FusedRegex = new(@"^\s*,?\s*(\d{1,2})(\d{1,2})(?:\s|$|[,\.])", RegexOptions.Compiled);
    /// <summary>
    /// One number of up to three digits, later read as a chapter or, if that fails, split into
    /// chapter and verse digits.
    /// </summary>
    private static readonly Regex SingleRegex = new(@"^\s*,?\s*(\d{1,3})(?:\s|$|[,\.])", RegexOptions.Compiled);
    /// <summary>
    /// The next three regexes accept any word tokens, numeric or not. Only
    /// ParseNumber/ParseNumberWord decide whether the words are numbers, which is why they are
    /// tried last.
    /// </summary>
    private static readonly Regex FourWordRegex = new(@"^\s*,?\s*([\w-]+)\s+([\w-]+)\s+([\w-]+)\s+([\w-]+)(?:\s|$|[,\.?!])", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex ThreeWordRegex = new(@"^\s*,?\s*([\w-]+)\s+([\w-]+)\s+([\w-]+)(?:\s|$|[,\.?!])", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex TwoWordRegex = new(@"^\s*,?\s*([\w-]+)\s+([\w-]+)(?:\s|$|[,\.?!])", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// The patterns from here to MultiDigitPattern capture nothing useful for extraction.
    /// HasScripturePattern uses them only as a quick yes/no gate before the full cascade runs.
    /// </summary>
    private static readonly Regex SlashPattern = new(@"^\s*,?\s*\d+\s*/\s*\d+", RegexOptions.Compiled);
    private static readonly Regex SpaceDigitPattern = new(@"^\s*,?\s*\d+\s+\d+", RegexOptions.Compiled);
    private static readonly Regex DotDigitPattern = new(@"^\s*,?\s*\d+\s*\.\s*\d+", RegexOptions.Compiled);
    private static readonly Regex CommaDigitPattern = new(@"^\s*,?\s*\d+\s*,\s*\d+", RegexOptions.Compiled);
    private static readonly Regex ColonDigitPattern = new(@"^\s*,?\s*\d+\s*:\s*\d+", RegexOptions.Compiled);
    private static readonly Regex ChapterWordPattern = new(@"^\s*,?\s*chapte(?:r)?\s+\w+", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex VersesPattern = new(@"^\s*,?\s*\w+\s*,\s*verses?\s+\w+", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex AndVersesPattern = new(@"^\s*,?\s*\w+\s+(?:and\s+)?verses?\s+\w+", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Letters and hyphens only, so a digit pair like "3 16" never reaches the word-number checks
    /// through this pattern.
    /// </summary>
    private static readonly Regex WordPairPattern = new(@"^\s*,?\s*([a-z-]+)\s+([a-z-]+)(?:\s|$|[,\.?!])", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex WordTriplePattern = new(@"^\s*,?\s*([a-z-]+)\s+([a-z-]+)\s+([a-z-]+)(?:\s|$|[,\.?!])", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Accepts one or two digits followed by a terminator. MultiDigitPattern below covers two or
    /// more, so together they accept any terminated number.
    /// </summary>
    private static readonly Regex SingleDigitPattern = new(@"^\s*,?\s*\d{1,2}(?:\s|$|[,\.])", RegexOptions.Compiled);
    private static readonly Regex MultiDigitPattern = new(@"^\s*,?\s*\d{2,}(?:\s|$|[,\.])", RegexOptions.Compiled);

    /// <summary>
    /// Has no IgnoreCase and is always applied to lowercased text. "someone 19 verse 5" gives group
    /// 1 = 19 and group 2 = 5, while "someone 19" leaves group 2 unmatched.
    /// </summary>
    private static readonly Regex SomeonePsalmsRegex = new(@"(?:someone|some\s+one)\s+(\d{1,2})(?:\s+(?:and\s+|verse\s+)?(\d{1,3}))?(?:\s|$)", RegexOptions.Compiled);
    /// <summary>
    /// Inverted order "the third chapter of the book of ruth verse two". Group 2 is lazy and ends
    /// at an optional verse clause, the end of input, or a comma or period. Group 3 is the optional
    /// verse word.
    /// </summary>
    private static readonly Regex InvertedChapterRegex = new(@"the\s+(first|second|third|fourth|fifth|sixth|seventh|eighth|ninth|tenth|eleventh|twelfth|\d+(?:st|nd|rd|th)?)\s+chapter\s+of\s+(?:the\s+book\s+of\s+)?(.+?)(?:\s+(?:and\s+)?verses?\s+(?:number\s+)?(\w+)|\s*$|[,\.])", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// "verses 3 through 5" or "verse three to verse five", with no book or chapter. Only the
    /// active context supplies those.
    /// </summary>
    private static readonly Regex VerseOnlyRangeRegex = new(@"verses?\s+(?:number\s+)?(\w+)\s*(?:-|–|to|through|thru|until)\s*(?:verses?\s+)?(?:number\s+)?(\w+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Case-sensitive. Its caller passes lowercased text, so "Verse" in the input still matches.
    /// </summary>
    private static readonly Regex VerseOnlyRegex = new(@"verses?\s+(?:number\s+)?(\w+)", RegexOptions.Compiled);
    /// <summary>
    /// "and 12" or "and twenty five" after a verse, with up to two words captured so compound
    /// numbers parse whole.
    /// </summary>
    private static readonly Regex AndNumberRegex = new(@"\band\s+([\w-]+(?:\s[\w-]+)?)(?:\s|$|[,\.])", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// A bare number of two or more digits, which ExtractAmbiguousDigitString reads in every
    /// possible way.
    /// </summary>
    private static readonly Regex AmbiguousDigitRegex = new(@"^\s*,?\s*(\d{2,})(?:\s|$|[,\.])", RegexOptions.Compiled);

    /// <summary>
    /// Resolved once at type load. If the lookup returns null, DetectSomeonePsalmsPattern always
    /// returns null.
    /// </summary>
    private static readonly BibleBookInfo? PsalmsBook = BibleBookIndex.FindBook("Psalms");

    /// <summary>
    /// The last book and chapter seen. DetectReferences and SetContext set it,
    /// ClearDetectedReferences clears it, and all calls on this instance share it. An expired value
    /// stays here until it is overwritten, and IsValid is what hides it.
    /// </summary>
    private ScriptureContext? _currentContext;

    /// <summary>
    /// Each pair is a phrase and the exact lowercase name text it disqualifies. IsFalsePositive
    /// looks for the phrase within 30 characters either side of a match whose text equals the
    /// second item, e.g. "mark twain" near "mark".
    /// </summary>
    private static readonly (string Pattern, string Book)[] FalsePositivePatterns =
    {
        ("march", "matthew"),
        ("job fair", "job"),
        ("job interview", "job"),
        ("job market", "job"),
        ("job search", "job"),
        ("job posting", "job"),
        ("good job", "job"),
        ("mark twain", "mark"),
        ("mark my words", "mark"),
        ("john doe", "john"),
        ("peter pan", "peter"),
        ("song of the", "song"),
        ("king james", "james"),
        ("james version", "james"),
        ("babe ruth", "ruth"),
        ("ruth bader", "ruth"),
        ("ruth chris", "ruth"),
        ("doctor luke", "luke"),
        ("dr luke", "luke"),
        ("brother timothy", "timothy"),
        ("dear timothy", "timothy")
    };

    /// <summary>
    /// Words that, when they follow the first number after a book name, mark the mention as not a
    /// reference. For example, "mark 3 minutes" gives PostNumberWordRegex the word "minutes", and
    /// IsFalsePositive rejects the match.
    /// </summary>
    private static readonly HashSet<string> PostNumberDisqualifiers = new(StringComparer.OrdinalIgnoreCase)
    {
        "am", "pm", "minutes", "minute", "hours", "hour", "days", "day", "weeks", "week",
        "months", "month", "years", "year", "percent", "times", "people", "students",
        "miles", "dollars", "pounds", "feet", "inches", "meters", "seconds", "o'clock"
    };

    /// <summary>
    /// Captures the first word after a leading run of digits, e.g. "3 minutes later" gives
    /// "minutes". Text starting with a word instead of digits does not match.
    /// </summary>
    private static readonly Regex PostNumberWordRegex = new(@"^\s*\d+\s+(\w+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Single-word cardinals only. ParseNumberPhrase combines them, treating a tens value followed
    /// by a units value as a sum and "hundred" as a multiplier.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, int> CardinalWords = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
    {
        ["one"] = 1,
        ["two"] = 2,
        ["three"] = 3,
        ["four"] = 4,
        ["five"] = 5,
        ["six"] = 6,
        ["seven"] = 7,
        ["eight"] = 8,
        ["nine"] = 9,
        ["ten"] = 10,
        ["eleven"] = 11,
        ["twelve"] = 12,
        ["thirteen"] = 13,
        ["fourteen"] = 14,
        ["fifteen"] = 15,
        ["sixteen"] = 16,
        ["seventeen"] = 17,
        ["eighteen"] = 18,
        ["nineteen"] = 19,
        ["twenty"] = 20,
        ["thirty"] = 30,
        ["forty"] = 40,
        ["fifty"] = 50,
        ["sixty"] = 60,
        ["seventy"] = 70,
        ["eighty"] = 80,
        ["ninety"] = 90,
        ["hundred"] = 100
    };

    /// <summary>
    /// Looked up by exact string after lowercasing, so a key matches only input written with the
    /// same hyphen or space between its words.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, int> OrdinalWords = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
    {
        ["first"] = 1,
        ["second"] = 2,
        ["third"] = 3,
        ["fourth"] = 4,
        ["fifth"] = 5,
        ["sixth"] = 6,
        ["seventh"] = 7,
        ["eighth"] = 8,
        ["ninth"] = 9,
        ["tenth"] = 10,
        ["eleventh"] = 11,
        ["twelfth"] = 12,
        ["thirteenth"] = 13,
        ["fourteenth"] = 14,
        ["fifteenth"] = 15,
        ["sixteenth"] = 16,
        ["seventeenth"] = 17,
        ["eighteenth"] = 18,
        ["nineteenth"] = 19,
        ["twentieth"] = 20,
        ["twenty-first"] = 21,
        ["twenty second"] = 22,
        ["twenty-third"] = 23,
        ["twenty-fourth"] = 24,
        ["twenty-fifth"] = 25
    };

    /// <summary>
    /// Each phrase is a plain substring test adding 0.5, so phrases that contain one another both
    /// count. "for it is written" also contains "it is written", which gives two hits and 1.0
    /// before capping.
    /// </summary>
    private static readonly string[] BiblicalTriggerPhrases =
    {
        "it is written", "scripture says", "the scripture says", "the bible says", "bible says",
        "thus saith", "thus says", "the word of the lord", "the lord said", "god said",
        "jesus said", "christ said", "the lord spoke", "as it is written", "for it is written",
        "the scripture saith", "it says", "he said", "the word says"
    };

    /// <summary>
    /// Regex patterns with word boundaries, so "thy" does not match inside "worthy". Each marker
    /// counts once however often it occurs.
    /// </summary>
    private static readonly string[] ArchaicLanguageMarkers =
    {
        @"\bunto\b", @"\bthou\b", @"\bthee\b", @"\bthy\b", @"\bthine\b", @"\bverily\b",
        @"\bbehold\b", @"\bhath\b", @"\bdoth\b", @"\bsaith\b", @"\bshalt\b", @"\bwhoso\b",
        @"\bwherefore\b", @"\byea\b", @"\bhenceforth\b"
    };

    /// <summary>
    /// Each substring hit adds 0.3 and counts as an indicator toward the combination bonus in
    /// DetectPotentialScripture.
    /// </summary>
    private static readonly string[] CommonBiblicalPhrases =
    {
        "blessed are", "woe unto", "in the beginning", "for god so", "the son of man",
        "kingdom of heaven", "kingdom of god", "children of israel", "the covenant",
        "the lord thy god", "the lord your god"
    };

    /// <summary>
    /// Builds NameToBookLookup and AnyBookRegex together from every book in
    /// BibleBookIndex.AllBooks. This happens before any instance exists, so all methods can assume
    /// both are populated.
    /// </summary>
    static ScriptureDetectionService()
    {
        NameToBookLookup = new Dictionary<string, BibleBookInfo>(StringComparer.OrdinalIgnoreCase);
        var patterns = new List<string>();

        foreach (var book in BibleBookIndex.AllBooks)
        {
            var name = book.Name.ToLowerInvariant();
            NameToBookLookup[name] = book;
            patterns.Add(Regex.Escape(name));

            foreach (var alias in book.Aliases)
            {
                var aliasLower = alias.ToLowerInvariant();
                // An alias never displaces an entry that already exists, whether that entry is a
                // book name or an earlier book's alias. A later book's own name, however,
                // overwrites an earlier alias of the same text.
                if (!NameToBookLookup.ContainsKey(aliasLower))
                    NameToBookLookup[aliasLower] = book;
                patterns.Add(Regex.Escape(aliasLower));
            }
        }

        // Sorting longest first means that at any position the alternation tries longer names
        // before shorter names that are their prefixes. Distinct then drops names shared by
        // several aliases or books while keeping that order.
        patterns = patterns.OrderByDescending(p => p.Length).Distinct().ToList();
        // The \b anchors stop a name from matching inside a longer word. Callers match against
        // lowercased text, so IgnoreCase is a second layer.
        AnyBookRegex = new Regex(@"\b(" + string.Join("|", patterns) + @")\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    }

    public ScriptureDetectionService(ILogger<ScriptureDetectionService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// True only while a context exists and is younger than ContextTtlSeconds, so the value can
    /// change from true to false between calls with nothing else happening.
    /// </summary>
    public bool HasActiveContext => _currentContext?.IsValid == true;

    public string? ActiveContextLabel
    {
        get
        {
            // Copies the field once so that the null check, the validity check and the label all
            // read the same context.
            var context = _currentContext;
            if (context is null || !context.IsValid)
                return null;

            return $"{context.Book.Name} {context.Chapter}";
        }
    }

    /// <summary>
    /// The main entry for live transcript text. Ranges are collapsed to one reference carrying
    /// their end verse. Full references update the shared context. If there are none, verse-only
    /// phrases are resolved against the active context or, failing that, against stageReference.
    /// Whitespace-only text returns an empty list without touching the context.
    /// </summary>
    public IReadOnlyList<ParsedReference> DetectReferences(string text, string? stageReference = null)
    {
        if (string.IsNullOrWhiteSpace(text))
            return Array.Empty<ParsedReference>();

        var trimmed = text.Trim();
        if (trimmed.Length == 0)
            return Array.Empty<ParsedReference>();

        var results = DetectFullReferences(trimmed, collapseRangeToFirstVerse: true);
        var referencesWithoutContext = new List<ParsedReference>();

        // Every reference overwrites the context in turn, so the final list entry decides it. For
        // book mentions from the main loop of DetectFullReferences, that is the mention earliest
        // in the text, because that loop walks from the end. An empty result leaves the previous
        // context as it was.
        foreach (var reference in results)
        {
            _currentContext = new ScriptureContext(reference.Book, reference.Chapter, DateTime.UtcNow);
            referencesWithoutContext.Add(reference);
        }

        // The stage reference is consulted only when no valid transcript context exists. It is
        // parsed with ParseDirectInput and kept in a local, never stored in _currentContext, so it
        // influences only this call.
        var context = _currentContext?.IsValid == true ? _currentContext : null;
        if (context is null && !string.IsNullOrWhiteSpace(stageReference))
        {
            var stageParsed = ParseDirectInput(stageReference);
            if (stageParsed is not null)
            {
                context = new ScriptureContext(stageParsed.Book, stageParsed.Chapter, DateTime.UtcNow);
                _logger.LogDebug(
                    "[Scripture] Using stage context (no active transcript context): {Book} {Ch}",
                    stageParsed.Book.Name,
                    stageParsed.Chapter);
            }
        }

        // Verse-only matching runs only when the text produced no full reference. "John 3:16 and
        // verse 5" therefore yields only John 3:16.
        if (referencesWithoutContext.Count == 0 && context is not null)
        {
            var validContext = context;
            // Skipped when the text names a new book or chapter that could not be parsed, so "in
            // Judges chapter" does not resolve a following "verse 4" against the old context.
            if (validContext.IsValid && !ShouldBlockVerseOnlyFallback(trimmed))
            {
                var verseOnly = DetectVerseOnlyReferences(trimmed, validContext);
                foreach (var reference in verseOnly)
                    referencesWithoutContext.Add(reference);
            }
        }

        return referencesWithoutContext;
    }

    /// <summary>
    /// Prevents verse-only fallback when the transcript positively identifies a new book/chapter
    /// but no valid reference could be extracted. Normal continuation
    /// phrases like "And he answered and said" should not be blocked.
    /// </summary>
    private bool ShouldBlockVerseOnlyFallback(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return false;

        // Explicit book + chapter phrase (e.g. "the book of Judges chapter three")
        // indicates a positive context shift; block verse-only fallback.
        if (Regex.IsMatch(text, @"\bbook\s+of\b|\bchapter\s+\w+", RegexOptions.IgnoreCase))
            return true;

        // A recognized book name (not a known false positive) also indicates a context shift.
        var lower = text.ToLowerInvariant();
        // The same book-name, boundary and false-positive checks DetectFullReferences applies are
        // used here. Text such as "good job" therefore does not block the fallback, while a real
        // book mention does.
        foreach (Match match in AnyBookRegex.Matches(lower))
        {
            if (!match.Success)
                continue;

            var bookName = match.Groups[1].Value;
            if (NameToBookLookup.ContainsKey(bookName)
                && IsValidWordBoundary(lower, match.Index, match.Length)
                && !IsFalsePositive(text, bookName, match.Index))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Stateless lookup: it neither reads nor writes the context. With the default
    /// collapseRangeToFirstVerse = false, "John 3:16-18" returns three references, one per valid
    /// verse.
    /// </summary>
    public IReadOnlyList<ParsedReference> GetReferencesForInput(string text, bool collapseRangeToFirstVerse = false)
    {
        var trimmed = text.Trim();
        if (trimmed.Length == 0)
        {
            _logger.LogDebug("[Scripture] GetReferencesForInput empty input");
            return Array.Empty<ParsedReference>();
        }

        return DetectFullReferences(trimmed, collapseRangeToFirstVerse);
    }

    /// <summary>
    /// Returns the single highest-confidence full reference; MaxBy keeps the first among equals.
    /// Otherwise ParseSimpleReference finds the first book name by plain substring search, which
    /// skips the false-positive filter and the HasScripturePattern gate.
    /// </summary>
    public ParsedReference? ParseDirectInput(string input)
    {
        var trimmed = input.Trim();
        if (trimmed.Length == 0)
            return null;

        var fullMatches = DetectFullReferences(trimmed, collapseRangeToFirstVerse: false);
        if (fullMatches.Count > 0)
            return fullMatches.MaxBy(r => r.Confidence);

        return ParseSimpleReference(trimmed);
    }

    /// <summary>
    /// Drops the context immediately, so HasActiveContext becomes false and verse-only detection
    /// stops until the next full reference or SetContext call.
    /// </summary>
    public void ClearDetectedReferences()
    {
        _currentContext = null;
    }

    /// <summary>
    /// Returns a book only when the text holds no full reference and mentions exactly one distinct
    /// book by Id. A name and an alias of the same book count once, while two different books
    /// return null.
    /// </summary>
    public BibleBookInfo? TryDetectStandaloneBook(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;

        var trimmed = text.Trim();
        if (trimmed.Length == 0)
            return null;

        if (DetectFullReferences(trimmed, collapseRangeToFirstVerse: false).Count > 0)
            return null;

        var lower = trimmed.ToLowerInvariant();
        var matches = AnyBookRegex.Matches(lower);
        if (matches.Count == 0)
            return null;

        var bookIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        BibleBookInfo? detected = null;

        for (var i = 0; i < matches.Count; i++)
        {
            var match = matches[i];
            if (!match.Success)
                continue;

            var bookName = match.Groups[1].Value;
            if (NameToBookLookup.TryGetValue(bookName, out var book)
                && IsValidWordBoundary(lower, match.Index, match.Length)
                && !IsFalsePositive(trimmed, bookName, match.Index))
            {
                bookIds.Add(book.Id);
                detected = book;
            }
        }

        if (detected is null || bookIds.Count != 1)
            return null;

        return detected;
    }

    /// <summary>
    /// Installs a fresh context for the book Id if it resolves and chapter is at least 1. The
    /// chapter is not checked against the book's chapter count here.
    /// </summary>
    public void SetContext(string bookId, int chapter)
    {
        var book = BibleBookIndex.FindBookById(bookId);
        if (book is not null && chapter >= 1)
            _currentContext = new ScriptureContext(book, chapter, DateTime.UtcNow);
    }

    /// <summary>
    /// Detects full Bible references (book, chapter and verse) in the given text.
    /// </summary>
    private List<ParsedReference> DetectFullReferences(string text, bool collapseRangeToFirstVerse)
    {
        var results = new List<ParsedReference>();
        // Holds book Ids that already produced references. The first detector that succeeds for a
        // book wins, and the inverted-chapter and "someone" Psalms forms run before the general
        // scan.
        var seenBooks = new HashSet<string>();
        var lower = text.ToLowerInvariant();

        foreach (var invertedMatch in DetectInvertedChapterReferences(lower))
        {
            if (!seenBooks.Contains(invertedMatch.Book.Id))
            {
                results.Add(invertedMatch);
                seenBooks.Add(invertedMatch.Book.Id);
            }
        }

        var someonePsalmsMatch = DetectSomeonePsalmsPattern(text, lower);
        if (someonePsalmsMatch is not null && !seenBooks.Contains(someonePsalmsMatch.Book.Id))
        {
            results.Add(someonePsalmsMatch);
            seenBooks.Add(someonePsalmsMatch.Book.Id);
        }

        var bookMatches = AnyBookRegex.Matches(lower);
        // Walks book matches from last to first. Because seenBooks keeps only the first success
        // per book, a book mentioned twice keeps the reference from its later mention.
        for (var i = bookMatches.Count - 1; i >= 0; i--)
        {
            var match = bookMatches[i];
            var bookName = match.Groups[1].Value;
            if (!NameToBookLookup.TryGetValue(bookName, out var book))
                continue;

            if (seenBooks.Contains(book.Id))
                continue;

            if (!IsValidWordBoundary(lower, match.Index, match.Length))
                continue;

            if (IsFalsePositive(text, bookName, match.Index))
                continue;

            // Slices the original-case text with an index found in the lowercased copy, then
            // strips leading whitespace and one run of dots or commas, so "John, 3:16" leaves
            // "3:16".
            var afterBook = text[(match.Index + match.Length)..].TrimStart().TrimStart('.', ',');
            if (string.IsNullOrWhiteSpace(afterBook))
                continue;

            // Cheap gate: a book name followed by text like "said to them" is skipped before the
            // full pattern cascade is run.
            if (!HasScripturePattern(afterBook))
                continue;

            var chapterVerse = ExtractChapterVerse(afterBook, book, collapseRangeToFirstVerse);
            if (chapterVerse.Count > 0)
            {
                seenBooks.Add(book.Id);
                results.AddRange(chapterVerse);
            }
        }

        // Removes duplicates by book, chapter and verse, keeping the highest-confidence copy.
        // GroupBy keeps groups in order of first appearance, so the result order still follows the
        // detection order above.
        return results
            .GroupBy(r => $"{r.Book.Id}-{r.Chapter}-{r.Verse}")
            .Select(g => g.MaxBy(x => x.Confidence))
            .ToList();
    }

    /// <summary>
    /// Tries patterns in a fixed order and returns the first one that yields a valid reference. The
    /// order is digit ranges, then single verses with explicit separators from colon down to space,
    /// then spoken words, then bare digit strings, then free word groups. A regex that matches but
    /// fails IsValidReference falls through to the next pattern. An empty list means nothing fit.
    /// </summary>
    private static List<ParsedReference> ExtractChapterVerse(string afterBook, BibleBookInfo book, bool collapseRangeToFirstVerse)
    {
        var results = new List<ParsedReference>();

        var colonRange = ColonRangeRegex.Match(afterBook);
        // AddVerseRange returns false when no verse in the range is valid, so a matched but
        // impossible range such as "3:90-95" falls through to later patterns.
        if (colonRange.Success
            && int.TryParse(colonRange.Groups[1].Value, out var colonChapter)
            && int.TryParse(colonRange.Groups[2].Value, out var colonStartVerse)
            && int.TryParse(colonRange.Groups[3].Value, out var colonEndVerse)
            && AddVerseRange(results, book, colonChapter, colonStartVerse, colonEndVerse, 0.95, $"{book.Name} {colonChapter}:{colonStartVerse}-{colonEndVerse}", collapseRangeToFirstVerse))
        {
            return results;
        }

        var spaceRange = SpaceRangeRegex.Match(afterBook);
        if (spaceRange.Success
            && int.TryParse(spaceRange.Groups[1].Value, out var spaceChapter)
            && int.TryParse(spaceRange.Groups[2].Value, out var spaceStartVerse)
            && int.TryParse(spaceRange.Groups[3].Value, out var spaceEndVerse)
            && AddVerseRange(results, book, spaceChapter, spaceStartVerse, spaceEndVerse, 0.9, $"{book.Name} {spaceChapter}:{spaceStartVerse}-{spaceEndVerse}", collapseRangeToFirstVerse))
        {
            return results;
        }

        var verseRange = VerseRangeRegex.Match(afterBook);
        if (verseRange.Success
            && int.TryParse(verseRange.Groups[1].Value, out var vrChapter)
            && int.TryParse(verseRange.Groups[2].Value, out var vrStartVerse)
            && int.TryParse(verseRange.Groups[3].Value, out var vrEndVerse)
            && AddVerseRange(results, book, vrChapter, vrStartVerse, vrEndVerse, 0.9, $"{book.Name} {vrChapter}:{vrStartVerse}-{vrEndVerse}", collapseRangeToFirstVerse))
        {
            return results;
        }

        // Tried before ColonRegex and the others because its explicit verse word makes "3 verse
        // 16" unambiguous.
        var verseSingle = VerseSingleRegex.Match(afterBook);
        if (verseSingle.Success
            && int.TryParse(verseSingle.Groups[1].Value, out var vsChapter)
            && int.TryParse(verseSingle.Groups[2].Value, out var vsVerse)
            && BibleBookIndex.IsValidReference(book, vsChapter, vsVerse))
        {
            results.Add(new ParsedReference(book, vsChapter, vsVerse, 0.93, $"{book.Name} {vsChapter}:{vsVerse}", ScriptureReferenceIntent.Exact, detectionMatchType: "verse-single"));
            return results;
        }

        var colon = ColonRegex.Match(afterBook);
        if (colon.Success
            && int.TryParse(colon.Groups[1].Value, out var colonCh)
            && int.TryParse(colon.Groups[2].Value, out var colonV)
            && BibleBookIndex.IsValidReference(book, colonCh, colonV))
        {
            results.Add(new ParsedReference(book, colonCh, colonV, 0.95, $"{book.Name} {colonCh}:{colonV}", ScriptureReferenceIntent.Exact, detectionMatchType: "colon"));
            return results;
        }

        var slash = SlashRegex.Match(afterBook);
        if (slash.Success
            && int.TryParse(slash.Groups[1].Value, out var slashCh)
            && int.TryParse(slash.Groups[2].Value, out var slashV)
            && BibleBookIndex.IsValidReference(book, slashCh, slashV))
        {
            results.Add(new ParsedReference(book, slashCh, slashV, 0.95, $"{book.Name} {slashCh}:{slashV}", ScriptureReferenceIntent.Exact, detectionMatchType: "slash"));
            return results;
        }

        var dot = DotRegex.Match(afterBook);
        if (dot.Success
            && int.TryParse(dot.Groups[1].Value, out var dotCh)
            && int.TryParse(dot.Groups[2].Value, out var dotV)
            && BibleBookIndex.IsValidReference(book, dotCh, dotV))
        {
            results.Add(new ParsedReference(book, dotCh, dotV, 0.93, $"{book.Name} {dotCh}:{dotV}", ScriptureReferenceIntent.Exact, detectionMatchType: "dot"));
            return results;
        }

        var comma = CommaDigitRegex.Match(afterBook);
        if (comma.Success
            && int.TryParse(comma.Groups[1].Value, out var commaCh)
            && int.TryParse(comma.Groups[2].Value, out var commaV)
            && BibleBookIndex.IsValidReference(book, commaCh, commaV))
        {
            results.Add(new ParsedReference(book, commaCh, commaV, 0.9, $"{book.Name} {commaCh}:{commaV}", ScriptureReferenceIntent.Exact, detectionMatchType: "comma"));
            return results;
        }

        // The bare space form gets the lowest explicit-digit confidence, 0.75, because "3 16"
        // carries no separator at all.
        var space = SpaceRegex.Match(afterBook);
        if (space.Success
            && int.TryParse(space.Groups[1].Value, out var spaceCh)
            && int.TryParse(space.Groups[2].Value, out var spaceV)
            && BibleBookIndex.IsValidReference(book, spaceCh, spaceV))
        {
            results.Add(new ParsedReference(book, spaceCh, spaceV, 0.75, $"{book.Name} {spaceCh}:{spaceV}", ScriptureReferenceIntent.Exact, detectionMatchType: "space"));
            return results;
        }

        var chapterVerseRangeWord = ChapterVerseRangeWordRegex.Match(afterBook);
        if (chapterVerseRangeWord.Success)
        {
            // ParseNumber accepts digits, number words and ordinals, so "chapter 3 verses one to
            // five" and "chapter three verses 1 to 5" both parse.
            var chapter = ParseNumber(chapterVerseRangeWord.Groups[1].Value);
            var startVerse = ParseNumber(chapterVerseRangeWord.Groups[2].Value);
            var endVerse = ParseNumber(chapterVerseRangeWord.Groups[3].Value);
            if (chapter.HasValue && startVerse.HasValue && endVerse.HasValue)
            {
                if (AddVerseRange(results, book, chapter.Value, startVerse.Value, endVerse.Value, 0.92, $"{book.Name} {chapter.Value}:{startVerse.Value}-{endVerse.Value}", collapseRangeToFirstVerse))
                    return results;
            }
        }

        var chapterVerse = ChapterVerseRegex.Match(afterBook);
        if (chapterVerse.Success)
        {
            var chapterWord = chapterVerse.Groups[1].Value;
            var verseWord = chapterVerse.Groups[2].Value;

            var chapter = ParseNumber(chapterWord);
            var verse = ParseNumber(verseWord);

            if (chapter.HasValue && verse.HasValue && BibleBookIndex.IsValidReference(book, chapter.Value, verse.Value))
            {
                results.Add(new ParsedReference(book, chapter.Value, verse.Value, 0.9, $"{book.Name} {chapter.Value}:{verse.Value}", ScriptureReferenceIntent.Exact, detectionMatchType: "chapter-verse"));
                return results;
            }
        }

        var chapterOnly = ChapterOnlyRegex.Match(afterBook);
        if (chapterOnly.Success)
        {
            // The reference points at verse 1 of the chapter with BookChapter intent, meaning the
            // whole chapter was named rather than a verse.
            var chapterNum = ParseNumber(chapterOnly.Groups[1].Value);
            if (chapterNum.HasValue && BibleBookIndex.IsValidReference(book, chapterNum.Value, 1))
            {
                results.Add(new ParsedReference(book, chapterNum.Value, 1, 0.88, $"{book.Name} {chapterNum.Value}:1", ScriptureReferenceIntent.BookChapter, detectionMatchType: "chapter-only"));
                return results;
            }

            // A chapter number beyond the book's range is reinterpreted. For example, for a book
            // where 3:16 is valid and 31:6 is not, "chapter 316" splits into "3"+"16", giving 3:16
            // at 0.86, while "31"+"6" is rejected.
            if (chapterNum.HasValue && chapterNum.Value > book.ChapterCount)
            {
                // A one-chapter book reads the number as a verse of chapter 1, e.g. "chapter 12"
                // becomes 1:12, and this candidate comes before any digit splits.
                if (book.ChapterCount == 1 && BibleBookIndex.IsValidReference(book, 1, chapterNum.Value))
                {
                    results.Add(new ParsedReference(book, 1, chapterNum.Value, 0.87, $"{book.Name} 1:{chapterNum.Value}", ScriptureReferenceIntent.Exact, detectionMatchType: "single-chapter-collapsed"));
                }

                var chapterDigits = chapterNum.Value.ToString();
                for (var i = 1; i < chapterDigits.Length; i++)
                {
                    if (int.TryParse(chapterDigits[..i], out var splitCh)
                        && int.TryParse(chapterDigits[i..], out var splitV)
                        && splitV >= 1
                        && BibleBookIndex.IsValidReference(book, splitCh, splitV)
                        && !results.Any(r => r.Chapter == splitCh && r.Verse == splitV))
                    {
                        // Only the first candidate of this step gets 0.86. Once a single-chapter
                        // reading or an earlier split is present, each further split gets 0.8.
                        var splitConfidence = results.Count == 0 ? 0.86 : 0.8;
                        results.Add(new ParsedReference(book, splitCh, splitV, splitConfidence, $"{book.Name} {splitCh}:{splitV}", ScriptureReferenceIntent.Exact, detectionMatchType: "chapter-verse-split"));
                    }
                }

                if (results.Count > 0)
                    return results;
            }
        }

        var commaVerse = CommaVerseRegex.Match(afterBook);
        if (commaVerse.Success)
        {
            var chapter = ParseNumber(commaVerse.Groups[1].Value);
            var verse = ParseNumber(commaVerse.Groups[2].Value);
            if (chapter.HasValue && verse.HasValue && BibleBookIndex.IsValidReference(book, chapter.Value, verse.Value))
            {
                results.Add(new ParsedReference(book, chapter.Value, verse.Value, 0.9, $"{book.Name} {chapter.Value}:{verse.Value}", ScriptureReferenceIntent.Exact, detectionMatchType: "comma-verse"));
                return results;
            }
        }

        var andVerse = AndVerseRegex.Match(afterBook);
        if (andVerse.Success)
        {
            var chapter = ParseNumber(andVerse.Groups[1].Value);
            var verse = ParseNumber(andVerse.Groups[2].Value);
            if (chapter.HasValue && verse.HasValue && BibleBookIndex.IsValidReference(book, chapter.Value, verse.Value))
            {
                results.Add(new ParsedReference(book, chapter.Value, verse.Value, 0.9, $"{book.Name} {chapter.Value}:{verse.Value}", ScriptureReferenceIntent.Exact, detectionMatchType: "and-verse"));
                return results;
            }
        }

        // Reached only when neither word-based "and" pattern gave a valid reference. "3 and 16"
        // gives 3:16 at 0.85.
        var andDigit = AndDigitRegex.Match(afterBook);
        if (andDigit.Success
            && int.TryParse(andDigit.Groups[1].Value, out var andCh)
            && int.TryParse(andDigit.Groups[2].Value, out var andV)
            && BibleBookIndex.IsValidReference(book, andCh, andV))
        {
            results.Add(new ParsedReference(book, andCh, andV, 0.85, $"{book.Name} {andCh}:{andV}", ScriptureReferenceIntent.Exact, detectionMatchType: "and-digit"));
            return results;
        }

        var andWord = AndWordRegex.Match(afterBook);
        if (andWord.Success)
        {
            var chapter = ParseNumber(andWord.Groups[1].Value);
            var verse = ParseNumber(andWord.Groups[2].Value);
            if (chapter.HasValue && verse.HasValue && BibleBookIndex.IsValidReference(book, chapter.Value, verse.Value))
            {
                // Here the chapter can be a word and the verse a two-word phrase, e.g. "three and
                // twenty five" gives 3:25.
                results.Add(new ParsedReference(book, chapter.Value, verse.Value, 0.85, $"{book.Name} {chapter}:{verse}", ScriptureReferenceIntent.Exact, detectionMatchType: "and-word"));
                return results;
            }
        }

        // Any terminated number of two or more digits is handled here, before FusedRegex and
        // SingleRegex. Those two see such numbers only when none of the readings here was valid.
        var ambiguousResults = ExtractAmbiguousDigitString(afterBook, book);
        if (ambiguousResults.Count > 0)
        {
            results.AddRange(ambiguousResults);
            return results;
        }

        var fused = FusedRegex.Match(afterBook);
        if (fused.Success
            && int.TryParse(fused.Groups[1].Value, out var fusedCh)
            && int.TryParse(fused.Groups[2].Value, out var fusedV)
            && BibleBookIndex.IsValidReference(book, fusedCh, fusedV))
        {
            // Fused digits are accepted only when the whole number is not itself a valid chapter
            // and the book has more than one chapter. For "23" in a book with a chapter 23, this
            // step is skipped and SingleRegex later reads chapter 23.
            if (int.TryParse(fused.Groups[1].Value + fused.Groups[2].Value, out var fusedFull))
            {
                if (!BibleBookIndex.IsValidReference(book, fusedFull, 1) && book.ChapterCount != 1)
                {
                    results.Add(new ParsedReference(book, fusedCh, fusedV, 0.8, $"{book.Name} {fusedCh}:{fusedV}", ScriptureReferenceIntent.Exact, detectionMatchType: "fused"));
                    return results;
                }
            }
        }

        var single = SingleRegex.Match(afterBook);
        if (single.Success && int.TryParse(single.Groups[1].Value, out var singleVal))
        {
            if (BibleBookIndex.IsValidReference(book, singleVal, 1))
            {
                // A lone number is taken as a chapter, reported as verse 1 with BookChapter
                // intent.
                results.Add(new ParsedReference(book, singleVal, 1, 0.85, $"{book.Name} {singleVal}:1", ScriptureReferenceIntent.BookChapter, detectionMatchType: "single"));
                return results;
            }

            // This mirrors the chapter-only handling above with slightly lower confidences. A
            // single-chapter book gives 1:N at 0.84, and each digit split gives 0.83 for the first
            // candidate and 0.78 after that.
            if (singleVal > book.ChapterCount)
            {
                if (book.ChapterCount == 1 && BibleBookIndex.IsValidReference(book, 1, singleVal))
                {
                    results.Add(new ParsedReference(book, 1, singleVal, 0.84, $"{book.Name} 1:{singleVal}", ScriptureReferenceIntent.Exact, detectionMatchType: "single-chapter-collapsed"));
                }

                var digits = singleVal.ToString();
                for (var i = 1; i < digits.Length; i++)
                {
                    if (int.TryParse(digits[..i], out var splitCh)
                        && int.TryParse(digits[i..], out var splitV)
                        && splitV >= 1
                        && BibleBookIndex.IsValidReference(book, splitCh, splitV)
                        && !results.Any(r => r.Chapter == splitCh && r.Verse == splitV))
                    {
                        var splitConfidence = results.Count == 0 ? 0.83 : 0.78;
                        results.Add(new ParsedReference(book, splitCh, splitV, splitConfidence, $"{book.Name} {splitCh}:{splitV}", ScriptureReferenceIntent.Exact, detectionMatchType: "single-split"));
                    }
                }

                if (results.Count > 0)
                    return results;
            }
        }

        var fourWord = FourWordRegex.Match(afterBook);
        if (fourWord.Success)
        {
            // The chapter is read as a two-word phrase, or failing that from the first word alone.
            // For "three and twenty one", "three and" does not parse, so the chapter is 3, and
            // "twenty one" gives verse 21, so the result is 3:21.
            var chapter = ParseNumber(fourWord.Groups[1].Value + " " + fourWord.Groups[2].Value) ?? ParseNumber(fourWord.Groups[1].Value);
            var verse = ParseNumber(fourWord.Groups[3].Value + " " + fourWord.Groups[4].Value) ?? ParseNumber(fourWord.Groups[4].Value);
            if (chapter.HasValue && verse.HasValue && BibleBookIndex.IsValidReference(book, chapter.Value, verse.Value))
            {
                results.Add(new ParsedReference(book, chapter.Value, verse.Value, 0.84, $"{book.Name} {chapter}:{verse}", ScriptureReferenceIntent.Exact, detectionMatchType: "four-word"));
                return results;
            }
        }

        var threeWord = ThreeWordRegex.Match(afterBook);
        if (threeWord.Success)
        {
            var firstTwo = ParseNumber(threeWord.Groups[1].Value + " " + threeWord.Groups[2].Value);
            var lastTwo = ParseNumber(threeWord.Groups[2].Value + " " + threeWord.Groups[3].Value);
            var first = ParseNumber(threeWord.Groups[1].Value);
            var last = ParseNumber(threeWord.Groups[3].Value);

            // The single-word chapter with a two-word verse is tried first. "three twenty one"
            // gives 3:21, because "three twenty" is not a valid phrase for the second reading
            // anyway.
            if (first.HasValue && lastTwo.HasValue && BibleBookIndex.IsValidReference(book, first.Value, lastTwo.Value))
            {
                results.Add(new ParsedReference(book, first.Value, lastTwo.Value, 0.84, $"{book.Name} {first}:{lastTwo}", ScriptureReferenceIntent.Exact, detectionMatchType: "three-word"));
                return results;
            }

            if (firstTwo.HasValue && last.HasValue && BibleBookIndex.IsValidReference(book, firstTwo.Value, last.Value))
            {
                results.Add(new ParsedReference(book, firstTwo.Value, last.Value, 0.84, $"{book.Name} {firstTwo}:{last}", ScriptureReferenceIntent.Exact, detectionMatchType: "three-word"));
                return results;
            }
        }

        var twoWord = TwoWordRegex.Match(afterBook);
        if (twoWord.Success)
        {
            // Uses only exact number words and ordinals, not digits or phrases, so "three sixteen"
            // gives 3:16 and "third sixteen" also parses.
            var first = ParseNumberWord(twoWord.Groups[1].Value);
            var second = ParseNumberWord(twoWord.Groups[2].Value);

            if (first.HasValue && second.HasValue && BibleBookIndex.IsValidReference(book, first.Value, second.Value))
            {
                results.Add(new ParsedReference(book, first.Value, second.Value, 0.85, $"{book.Name} {first}:{second}", ScriptureReferenceIntent.Exact, detectionMatchType: "two-word"));
                return results;
            }
        }

        return results;
    }

    /// <summary>
    /// Adds range references and reports whether any were added. Non-positive numbers are rejected,
    /// reversed ends are swapped ("18-16" becomes 16..18), and every entry carries rangeEnd as the
    /// range end even if later verses do not exist.
    /// </summary>
    private static bool AddVerseRange(
        List<ParsedReference> results,
        BibleBookInfo book,
        int chapter,
        int startVerse,
        int endVerse,
        double confidence,
        string detectedText,
        bool collapseRangeToFirstVerse)
    {
        if (chapter < 1 || startVerse < 1 || endVerse < 1)
            return false;

        var rangeStart = Math.Min(startVerse, endVerse);
        var rangeEnd = Math.Max(startVerse, endVerse);

        // The collapsed form adds one reference at the start verse and succeeds only if that verse
        // is valid. "3:16-18" becomes one entry at verse 16 that carries end verse 18.
        if (collapseRangeToFirstVerse)
        {
            if (!BibleBookIndex.IsValidReference(book, chapter, rangeStart))
                return false;

            results.Add(new ParsedReference(
                book,
                chapter,
                rangeStart,
                confidence,
                detectedText,
                ScriptureReferenceIntent.VerseRange,
                rangeEnd,
                detectionMatchType: "verse-range"));
            return true;
        }

        var added = false;
        // The expanded form adds one reference per valid verse and skips invalid ones. A range
        // that runs past the chapter's end yields only the verses that exist, and returns false
        // only if none exists.
        for (var verse = rangeStart; verse <= rangeEnd; verse++)
        {
            if (!BibleBookIndex.IsValidReference(book, chapter, verse))
                continue;

            results.Add(new ParsedReference(
                book,
                chapter,
                verse,
                confidence,
                detectedText,
                ScriptureReferenceIntent.VerseRange,
                rangeEnd,
                detectionMatchType: "verse-range"));
            added = true;
        }

        return added;
    }

    /// <summary>
    /// Fallback used only by ParseDirectInput. It scans books in index order, takes the first
    /// substring occurrence of the name or else of the first alias found, and returns the first
    /// reference of the first book that yields one. An expanded range therefore returns its first
    /// verse.
    /// </summary>
    private ParsedReference? ParseSimpleReference(string input)
    {
        var lower = input.ToLowerInvariant();
        foreach (var book in BibleBookIndex.AllBooks)
        {
            var startIndex = -1;
            var matchLength = 0;

            var bookName = book.Name.ToLowerInvariant();
            startIndex = lower.IndexOf(bookName, StringComparison.Ordinal);
            if (startIndex >= 0)
            {
                matchLength = bookName.Length;
            }
            else
            {
                foreach (var alias in book.Aliases)
                {
                    var aliasLower = alias.ToLowerInvariant();
                    startIndex = lower.IndexOf(aliasLower, StringComparison.Ordinal);
                    if (startIndex >= 0)
                    {
                        matchLength = aliasLower.Length;
                        break;
                    }
                }
            }

            // Only that single first occurrence is checked. If it sits inside a longer word, the
            // book is skipped even if a later occurrence would have qualified.
            if (startIndex < 0 || !IsValidWordBoundary(lower, startIndex, matchLength))
                continue;

            var afterBook = input[(startIndex + matchLength)..].TrimStart().TrimStart('.', ',');
            var chapterVerse = ExtractChapterVerse(afterBook, book, collapseRangeToFirstVerse: false);
            if (chapterVerse.Count > 0)
                return chapterVerse[0];
        }

        return null;
    }

    private static ParsedReference? DetectSomeonePsalmsPattern(string text, string lower)
    {
        if (PsalmsBook is null)
            return null;

        var match = SomeonePsalmsRegex.Match(lower);
        if (!match.Success || !int.TryParse(match.Groups[1].Value, out var psalmNumber))
            return null;

        // The captured number is added to 100 to give the chapter, so "someone 19 verse 5" gives
        // Psalms 119:5 and "someone 19" gives Psalms 119:1.
        var chapter = 100 + psalmNumber;
        var verse = 1;
        if (match.Groups[2].Success && int.TryParse(match.Groups[2].Value, out var verseNum))
            verse = verseNum;

        if (!BibleBookIndex.IsValidReference(PsalmsBook, chapter, verse))
            return null;

        // With no verse captured, the reference stands for the whole chapter at verse 1.
        var intent = match.Groups[2].Success ? ScriptureReferenceIntent.Exact : ScriptureReferenceIntent.BookChapter;
        return new ParsedReference(
            PsalmsBook,
            chapter,
            verse,
            0.9,
            $"Psalms {chapter}:{verse}",
            intent,
            detectionMatchType: "someone-psalms");
    }

    /// <summary>
    /// Receives lowercased text, so the detected text stored on each reference is lowercase.
    /// Several inverted phrases in one text each produce a reference.
    /// </summary>
    private static List<ParsedReference> DetectInvertedChapterReferences(string text)
    {
        var results = new List<ParsedReference>();
        var matches = InvertedChapterRegex.Matches(text);

        foreach (Match match in matches)
        {
            var chapterOrdinal = match.Groups[1].Value;
            var bookCandidate = match.Groups[2].Value.Trim();

            // The lazy capture may carry trailing words such as "ruth we read", so
            // FindBookFromPrefix drops words from the end until a book name resolves.
            var book = FindBookFromPrefix(bookCandidate);
            if (book is null)
                continue;

            var chapterNum = ParseOrdinalOrNumber(chapterOrdinal);
            // Ordinals such as "third" or "12th" and plain digits become the chapter. Values
            // outside 1..ChapterCount skip the match.
            if (chapterNum is null || chapterNum < 1 || chapterNum > book.ChapterCount)
                continue;

            var verse = 1;
            // If the verse word does not parse, the verse stays 1, but intent is still Exact
            // because the verse group matched.
            if (match.Groups[3].Success)
            {
                var verseNum = ParseNumber(match.Groups[3].Value);
                if (verseNum.HasValue)
                    verse = verseNum.Value;
            }

            if (BibleBookIndex.IsValidReference(book, chapterNum.Value, verse))
            {
                var intent = match.Groups[3].Success ? ScriptureReferenceIntent.Exact : ScriptureReferenceIntent.BookChapter;
                results.Add(new ParsedReference(book, chapterNum.Value, verse, 0.9, match.Value, intent, detectionMatchType: "inverted-chapter"));
            }
        }

        return results;
    }

    /// <summary>
    /// Resolves verse-only phrases against a context's book and chapter. Ranges are read first and
    /// collapsed, and their spans are recorded. Single "verse N" and "and N" matches that start
    /// inside a recorded span are skipped. Results are not deduplicated, so "verse 5 and 6" yields
    /// 5 from the verse-only pass and 6 from the "and" pass.
    /// </summary>
    private List<ParsedReference> DetectVerseOnlyReferences(string text, ScriptureContext context)
    {
        var results = new List<ParsedReference>();
        var rangeText = text.ToLowerInvariant();

        var rangeMatches = new List<(int Start, int End)>();
        foreach (Match match in VerseOnlyRangeRegex.Matches(rangeText))
        {
            var start = ParseNumber(match.Groups[1].Value);
            var end = ParseNumber(match.Groups[2].Value);
            if (start.HasValue && end.HasValue
                && AddVerseRange(results, context.Book, context.Chapter, start.Value, end.Value, 0.82, $"verse {start} to {end}", collapseRangeToFirstVerse: true))
            {
                rangeMatches.Add((match.Index, match.Index + match.Length));
            }
        }

        foreach (Match match in VerseOnlyRegex.Matches(rangeText))
        {
            // Stops "verses 3 to 5" from also adding verse 3 on its own, because the single-verse
            // match starts at the same index as the range.
            if (rangeMatches.Any(span => match.Index >= span.Start && match.Index < span.End))
                continue;

            var verse = ParseNumber(match.Groups[1].Value);
            if (verse.HasValue && BibleBookIndex.IsValidReference(context.Book, context.Chapter, verse.Value))
            {
                results.Add(new ParsedReference(
                    context.Book,
                    context.Chapter,
                    verse.Value,
                    0.80,
                    $"verse {verse}",
                    ScriptureReferenceIntent.VerseOnly,
                    detectionMatchType: "verse-only"));
            }
        }

        foreach (Match match in AndNumberRegex.Matches(rangeText))
        {
            if (rangeMatches.Any(span => match.Index >= span.Start && match.Index < span.End))
                continue;

            var verse = ParseNumber(match.Groups[1].Value);
            if (verse.HasValue && BibleBookIndex.IsValidReference(context.Book, context.Chapter, verse.Value))
            {
                results.Add(new ParsedReference(
                    context.Book,
                    context.Chapter,
                    verse.Value,
                    0.78,
                    $"and {verse}",
                    ScriptureReferenceIntent.VerseOnly,
                    detectionMatchType: "and-number"));
            }
        }

        return results;
    }

    /// <summary>
    /// Only letters count as word characters here, so digits and punctuation may touch the name.
    /// "john3:16" passes this check when ParseSimpleReference finds the name by substring, even
    /// though AnyBookRegex's \b would not match there.
    /// </summary>
    private static bool IsValidWordBoundary(string text, int start, int length)
    {
        if (start > 0 && char.IsLetter(text[start - 1]))
            return false;

        var end = start + length;
        if (end < text.Length && char.IsLetter(text[end]))
            return false;

        return true;
    }

    /// <summary>
    /// Two tests, either of which rejects the match. One looks for a listed phrase for this exact
    /// name text within 30 characters either side of the match. The other checks whether the first
    /// number after the name is followed by a unit word. For example, "mark my words" near "mark"
    /// is rejected, as is "job 5 days".
    /// </summary>
    private static bool IsFalsePositive(string text, string bookName, int matchPosition = 0)
    {
        var lower = text.ToLowerInvariant();
        var bookLower = bookName.ToLowerInvariant();
        var contextWindow = 30;
        var startIdx = Math.Max(0, matchPosition - contextWindow);
        var endIdx = Math.Min(lower.Length, matchPosition + bookName.Length + contextWindow);
        // The window is clamped to the text. A match at index 10 with length 4 inspects characters
        // 0 through 43, provided the text is that long.
        var context = lower[startIdx..endIdx];

        foreach (var (pattern, book) in FalsePositivePatterns)
        {
            if (bookLower != book)
                continue;

            if (context.Contains(pattern))
                return true;
        }

        // The match position comes from the lowercased copy but slices the original text. Dots and
        // commas are trimmed the same way as in DetectFullReferences, so "Mark, 3 minutes" is
        // still checked.
        var afterBook = text[(matchPosition + bookName.Length)..].TrimStart().TrimStart('.', ',');
        var wordMatch = PostNumberWordRegex.Match(afterBook);
        if (wordMatch.Success && PostNumberDisqualifiers.Contains(wordMatch.Groups[1].Value))
            return true;

        return false;
    }

    /// <summary>
    /// Returns true if the text after a book name looks like any chapter or verse form that the
    /// cascade knows. It is deliberately broad, since ExtractChapterVerse still has to produce a
    /// valid reference.
    /// </summary>
    private static bool HasScripturePattern(string afterBook)
    {
        if (string.IsNullOrWhiteSpace(afterBook))
            return false;

        var trimmed = afterBook.Trim().TrimStart('.', ',');
        if (trimmed.Length == 0)
            return false;

        // A colon anywhere, not only right after a number, passes the gate, e.g. "John: he said".
        // The cascade then decides whether a reference exists.
        if (trimmed.Contains(':'))
            return true;

        if (SlashPattern.IsMatch(trimmed))
            return true;

        if (SpaceDigitPattern.IsMatch(trimmed))
            return true;

        if (DotDigitPattern.IsMatch(trimmed))
            return true;

        if (CommaDigitPattern.IsMatch(trimmed))
            return true;

        if (ColonDigitPattern.IsMatch(trimmed))
            return true;

        if (ChapterWordPattern.IsMatch(trimmed))
            return true;

        if (VersesPattern.IsMatch(trimmed))
            return true;

        if (AndVersesPattern.IsMatch(trimmed))
            return true;

        if (AndDigitRegex.IsMatch(trimmed))
            return true;

        // Word-based forms pass only when both sides actually parse as numbers, so "john and mary"
        // is rejected while "three and sixteen" passes.
        var andWord = AndWordRegex.Match(trimmed);
        if (andWord is not null && andWord.Success)
        {
            var first = ParseNumber(andWord.Groups[1].Value);
            var second = ParseNumber(andWord.Groups[2].Value);
            if (first.HasValue && second.HasValue)
                return true;
        }

        var twoWord = WordPairPattern.Match(trimmed);
        if (twoWord is not null && twoWord.Success)
        {
            var first = ParseNumber(twoWord.Groups[1].Value);
            var second = ParseNumber(twoWord.Groups[2].Value);
            if (first.HasValue && second.HasValue)
                return true;
        }

        var threeWord = WordTriplePattern.Match(trimmed);
        if (threeWord is not null && threeWord.Success)
        {
            var firstPair = ParseNumber(threeWord.Groups[1].Value + " " + threeWord.Groups[2].Value);
            var lastPair = ParseNumber(threeWord.Groups[2].Value + " " + threeWord.Groups[3].Value);
            // Each end of the triple may be one word or a two-word phrase, so "twenty three
            // sixteen" and "three twenty one" both pass.
            if ((ParseNumber(threeWord.Groups[1].Value).HasValue || firstPair.HasValue) &&
                (ParseNumber(threeWord.Groups[3].Value).HasValue || lastPair.HasValue))
                return true;
        }

        // These last two checks accept any terminated number, so "Romans 8." passes the gate and
        // reaches the single-number handling.
        if (SingleDigitPattern.IsMatch(trimmed))
            return true;

        if (MultiDigitPattern.IsMatch(trimmed))
            return true;

        return false;
    }

    /// <summary>
    /// Returns every valid reading of a bare digit string. The whole number is read first: a
    /// single-chapter book gives 1:N at 0.87, and any other book gives chapter N at 0.9. Then each
    /// split point gives chapter:verse at 0.72, e.g. "316" tries 3:16 and 31:6. seenRefs prevents
    /// the same chapter and verse from being added twice.
    /// </summary>
    private static List<ParsedReference> ExtractAmbiguousDigitString(string afterBook, BibleBookInfo book)
    {
        var results = new List<ParsedReference>();
        var match = AmbiguousDigitRegex.Match(afterBook);
        if (!match.Success)
            return results;

        var digits = match.Groups[1].Value;
        var seenRefs = new HashSet<(int Chapter, int Verse)>();

        // Interpret the full digit string as either a chapter digit (book only) or a chapter:verse digit string.
        if (int.TryParse(digits, out var fullNumber))
        {
            if (book.ChapterCount == 1 && BibleBookIndex.IsValidReference(book, 1, fullNumber)
                && !seenRefs.Contains((1, fullNumber)))
            {
                seenRefs.Add((1, fullNumber));
                results.Add(new ParsedReference(book, 1, fullNumber, 0.87, $"{book.Name} 1:{fullNumber}", ScriptureReferenceIntent.Exact, detectionMatchType: "ambiguous-single-chapter"));
            }
            else if (BibleBookIndex.IsValidReference(book, fullNumber, 1)
                && !seenRefs.Contains((fullNumber, 1)))
            {
                seenRefs.Add((fullNumber, 1));
                results.Add(new ParsedReference(book, fullNumber, 1, 0.9, $"{book.Name} {fullNumber}:1", ScriptureReferenceIntent.BookChapter, detectionMatchType: "ambiguous-chapter-only"));
            }
        }

        for (var i = 1; i < digits.Length; i++)
        {
            // The verse part may have leading zeros: "105" tries "1"+"05", which parses as 1:5, as
            // well as 10:5.
            var chapterStr = digits[..i];
            var verseStr = digits[i..];

            if (!int.TryParse(chapterStr, out var chapter) || !int.TryParse(verseStr, out var verse))
                continue;

            if (seenRefs.Contains((chapter, verse)))
                continue;

            if (BibleBookIndex.IsValidReference(book, chapter, verse))
            {
                seenRefs.Add((chapter, verse));
                results.Add(new ParsedReference(book, chapter, verse, 0.72, $"{book.Name} {chapter}:{verse}", ScriptureReferenceIntent.Exact, detectionMatchType: "ambiguous-split"));
            }
        }

        return results;
    }

    /// <summary>
    /// Tries the forms in order: plain digits, compound cardinal phrases ("twenty five" gives 25),
    /// single number words or ordinals ("three", "third"), and finally digit ordinals ("21st" gives
    /// 21). Blank input returns null.
    /// </summary>
    private static int? ParseNumber(string s)
    {
        if (string.IsNullOrWhiteSpace(s))
            return null;

        if (int.TryParse(s, out var val))
            return val;

        var phrase = ParseNumberPhrase(s);
        if (phrase.HasValue)
            return phrase;

        return ParseNumberWord(s) ?? ParseOrdinalOrNumber(s);
    }

    /// <summary>
    /// Parses compound cardinal phrases from STT (e.g. "twenty five", "one hundred five")
    /// used in verse-after-book patterns ("Genesis chapter three verse twenty five").
    /// </summary>
    private static int? ParseNumberPhrase(string s)
    {
        // Hyphens become spaces and "and" is dropped, so "twenty-five" gives 25 and "one hundred
        // and five" gives 105.
        var normalized = s.Trim().ToLowerInvariant().Replace("-", " ");
        if (normalized.Length == 0)
            return null;

        var parts = normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(p => p != "and")
            .ToArray();

        // Only two- or three-part phrases are handled here. Single words go to ParseNumberWord
        // through ParseNumber.
        if (parts.Length < 2 || parts.Length > 3)
            return null;

        if (parts.Length == 2)
        {
            if (!CardinalWords.TryGetValue(parts[0], out var first))
                return null;
            if (!CardinalWords.TryGetValue(parts[1], out var second))
                return null;

            // "twenty five" -> 25
            if (first >= 20 && first % 10 == 0 && second >= 1 && second <= 9)
                return first + second;

            // "five hundred" -> 500
            if (first >= 1 && first <= 9 && second == 100)
                return first * second;

            return null;
        }

        // "one hundred five" -> 105
        if (!CardinalWords.TryGetValue(parts[0], out var hundreds))
            return null;
        if (!CardinalWords.TryGetValue(parts[1], out var multiplier))
            return null;
        if (multiplier != 100 || hundreds < 1 || hundreds > 9)
            return null;
        if (!CardinalWords.TryGetValue(parts[2], out var remainder))
            return null;
        if (remainder < 1 || remainder > 99)
            return null;

        return hundreds * 100 + remainder;
    }

    /// <summary>
    /// Exact-match lookup in cardinals first, then ordinals. Any input that is not exactly one
    /// listed word returns null.
    /// </summary>
    private static int? ParseNumberWord(string s)
    {
        var lower = s.Trim().ToLowerInvariant();

        if (CardinalWords.TryGetValue(lower, out var val))
            return val;

        if (OrdinalWords.TryGetValue(lower, out val))
            return val;

        return null;
    }

    private static int? ParseOrdinalOrNumber(string s)
    {
        var lower = s.Trim().ToLowerInvariant();

        if (int.TryParse(lower, out var val))
            return val;

        // Removes every "st", "nd", "rd" and "th" anywhere in the string before parsing, so "21st"
        // gives 21 and "3rd" gives 3. Words that still fail to parse fall through to the word
        // tables.
        if (int.TryParse(lower.Replace("st", "").Replace("nd", "").Replace("rd", "").Replace("th", ""), out val))
            return val;

        return ParseNumberWord(lower);
    }

    /// <summary>
    /// Heuristic score for whether text sounds like scripture, independent of references and
    /// context. Trigger phrases add 0.5 each. Archaic markers add 0.15 each, capped at 0.4. Common
    /// phrases add 0.3 each. There is a 0.2 bonus for two or more phrase hits, or one phrase hit
    /// plus any archaic marker. The total is capped at 0.95 and counts as scripture at 0.5 or
    /// above.
    /// </summary>
    public (bool HasPotentialScripture, double Confidence) DetectPotentialScripture(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return (false, 0);

        var lower = text.ToLowerInvariant();
        var confidence = 0.0;
        var indicatorCount = 0;

        foreach (var phrase in BiblicalTriggerPhrases)
        {
            if (lower.Contains(phrase))
            {
                indicatorCount++;
                confidence += 0.5;
                _logger.LogDebug("Found biblical trigger phrase: {Phrase}", phrase);
            }
        }

        var archaicCount = 0;
        foreach (var marker in ArchaicLanguageMarkers)
        {
            if (Regex.IsMatch(lower, marker, RegexOptions.IgnoreCase))
            {
                archaicCount++;
                _logger.LogDebug("Found archaic language marker: {Pattern}", marker);
            }
        }

        if (archaicCount > 0)
        {
            confidence += Math.Min(archaicCount * 0.15, 0.4);
        }

        foreach (var phrase in CommonBiblicalPhrases)
        {
            if (lower.Contains(phrase))
            {
                indicatorCount++;
                confidence += 0.3;
                _logger.LogDebug("Found common biblical phrase: {Phrase}", phrase);
            }
        }

        if (indicatorCount > 1 || (indicatorCount > 0 && archaicCount > 0))
        {
            confidence += 0.2;
        }

        confidence = Math.Min(confidence, 0.95);
        var hasPotential = confidence >= 0.5;

        if (hasPotential)
        {
            _logger.LogInformation(
                "Potential scripture detected with confidence {Confidence:F2}. TextLength={TextLength}",
                confidence, text.Length);
        }

        return (hasPotential, confidence);
    }

    /// <summary>
    /// Drops trailing words one at a time until BibleBookIndex.FindBook resolves a book, so
    /// "genesis we read" tries the whole string, then "genesis we", then "genesis". Returns null if
    /// no prefix resolves.
    /// </summary>
    private static BibleBookInfo? FindBookFromPrefix(string text)
    {
        var candidate = text.Trim();
        while (candidate.Length > 0)
        {
            var book = BibleBookIndex.FindBook(candidate);
            if (book is not null)
                return book;

            var lastSpace = candidate.LastIndexOf(' ');
            if (lastSpace < 0)
                break;
            candidate = candidate[..lastSpace].Trim();
        }

        return null;
    }

    /// <summary>
    /// The stored book and chapter, with their creation time. IsValid is recomputed on every read,
    /// so an unchanged context expires by itself once ContextTtlSeconds have passed, with no timer
    /// or cleanup involved.
    /// </summary>
    private record ScriptureContext(BibleBookInfo Book, int Chapter, DateTime Timestamp)
    {
        public bool IsValid => (DateTime.UtcNow - Timestamp).TotalSeconds < ContextTtlSeconds;
    }
}
