/*
 * Interprets transcript lines as spoken navigation commands rather than sermon content, using
 * regular expressions and small word tables. A version request flows from the command regex into
 * name resolution, which compares normalized, compacted and initialism forms of each installed
 * version's id, abbreviation and name, then tries letters spelled out as words. A verse command
 * needs an explicit verse shape, is rejected when the phrasing is only contextual, and then
 * qualifies either as a bare verse phrase or through a motion verb. Requested verse numbers come
 * from digits or from spoken number words. Every member is static and keeps no state between
 * calls.
 */
using System.Text.RegularExpressions;
using TelriRix.Application.DTOs;

namespace TelriRix.Application.Scripture;

/// <summary>
/// Parses spoken transcript lines that request navigation (verse, chapter, version) rather than preaching content.
/// </summary>
public static class TranscriptCommandParser
{
    /// <summary>
    /// The target group takes 2 to 81 letters, digits, spaces, dots, apostrophes or hyphens. Any
    /// words after the version name stay in the capture and reach name resolution as one string;
    /// for "switch to NKJV" the capture is "NKJV".
    /// </summary>
    private static readonly Regex BibleVersionCommandRegex = new(
        @"\b(?:switch|change|set|select|use)\s+(?:the\s+)?(?:(?:bible|scripture)\s+)?(?:(?:version|translation)\s+)?(?:to\s+|as\s+)?(?<target>[a-z0-9][a-z0-9\s.'-]{1,80})\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>Returns -1/+1 when the transcript requests previous/next verse, otherwise null.</summary>
    public static int? TryParseRelativeVerseDirection(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;

        // "Next verse" is tested first, so a line containing both phrases yields +1.
        if (Regex.IsMatch(text, @"\bnext\s+verse\b", RegexOptions.IgnoreCase))
            return 1;

        if (Regex.IsMatch(text, @"\bprevious\s+verse\b", RegexOptions.IgnoreCase))
            return -1;

        return null;
    }


    /// <summary>Finds a spoken request to switch Bible versions, for example "switch to NKJV".</summary>
    public static bool TryFindBibleVersionCommand(
        string text,
        IReadOnlyCollection<BibleVersionDto> availableVersions,
        out BibleVersionDto? version)
    {
        version = null;
        if (string.IsNullOrWhiteSpace(text) || availableVersions.Count == 0)
            return false;

        // Each non-overlapping command match is tried in turn, and the first one whose target
        // resolves to an installed version wins.
        foreach (Match match in BibleVersionCommandRegex.Matches(text))
        {
            var target = match.Groups["target"].Value;
            // The name lookup sets version to null before trying, so a failed attempt leaves no
            // value from an earlier match.
            if (TryFindBibleVersionByName(target, availableVersions, out version))
                return true;
        }

        return false;
    }

    /// <summary>Resolves a transcript-provided version name against installed versions.</summary>
    public static bool TryFindBibleVersionByName(
        string? candidate,
        IReadOnlyCollection<BibleVersionDto> availableVersions,
        out BibleVersionDto? version)
    {
        version = null;
        if (string.IsNullOrWhiteSpace(candidate) || availableVersions.Count == 0)
            return false;

        // For example, "the King James Version" is lowercased and loses "the" and "version",
        // leaving "king james"; its compact form becomes "kingjames".
        var normalizedCandidate = NormalizeBibleVersionToken(candidate);
        // A candidate made only of filler words, such as "the bible version", normalizes to empty
        // and cannot match.
        if (normalizedCandidate.Length == 0)
            return false;
        var compactCandidate = CompactBibleVersionToken(normalizedCandidate);

        // Versions are scanned in collection order, so when two versions share a token, the first
        // one enumerated is returned.
        foreach (var candidateVersion in availableVersions)
        {
            if (MatchesBibleVersion(candidate, normalizedCandidate, compactCandidate, candidateVersion))
            {
                version = candidateVersion;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Tests one version in three ways: normalized equality, equality with spaces removed, and a
    /// spelled-letter reading of the raw text compared against the abbreviation only.
    /// </summary>
    private static bool MatchesBibleVersion(
        string rawCandidate,
        string normalizedCandidate,
        string compactCandidate,
        BibleVersionDto version)
    {
        // Initialisms let a multi-word name match its first letters; "New King James Version"
        // normalizes to "new king james" and yields "nkj". Blank entries normalize to empty and
        // are skipped.
        string[] tokens =
        [
            version.Id,
            version.Abbreviation,
            version.Name,
            BuildInitialism(version.Abbreviation),
            BuildInitialism(version.Name)
        ];

        foreach (var token in tokens)
        {
            var normalizedToken = NormalizeBibleVersionToken(token);
            if (normalizedToken.Length == 0)
                continue;

            if (string.Equals(normalizedCandidate, normalizedToken, StringComparison.OrdinalIgnoreCase))
                return true;

            // The compact comparison ignores spacing, so both "n k j v" and "nkjv" match an
            // abbreviation of "NKJV".
            if (string.Equals(compactCandidate, CompactBibleVersionToken(normalizedToken), StringComparison.OrdinalIgnoreCase))
                return true;
        }

        // Letter names such as "kay jay vee" become "kjv" here, which catches abbreviations spoken
        // as letter words that the token checks above miss.
        var spokenLetters = NormalizeSpokenLetterSequence(rawCandidate);
        if (spokenLetters.Length > 0)
        {
            var compactAbbreviation = CompactBibleVersionToken(NormalizeBibleVersionToken(version.Abbreviation));
            if (string.Equals(spokenLetters, compactAbbreviation, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    private static string NormalizeBibleVersionToken(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        var normalized = value.Trim().ToLowerInvariant();
        // Filler words are removed before punctuation is stripped, and the word boundaries leave
        // words such as "theology" intact.
        normalized = Regex.Replace(normalized, @"\b(?:bible|version|translation|the)\b", " ");
        // Each run of characters other than lowercase letters and digits becomes one space, so
        // "N.K.J.V." becomes "n k j v".
        normalized = Regex.Replace(normalized, @"[^a-z0-9]+", " ");
        // Splitting and rejoining collapses repeated spaces and trims both ends.
        return string.Join(" ", normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>
    /// Its input is already normalized, so in practice this only removes the single spaces between
    /// words.
    /// </summary>
    private static string CompactBibleVersionToken(string value) =>
        Regex.Replace(value, @"[^a-z0-9]+", string.Empty);

    private static string BuildInitialism(string value)
    {
        var normalized = NormalizeBibleVersionToken(value);
        if (normalized.Length == 0)
            return string.Empty;

        var words = normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // A single-word value is returned whole rather than reduced to one letter, so "KJV" stays
        // "kjv".
        return words.Length > 1
            ? string.Concat(words.Select(w => w[0]))
            : normalized;
    }

    private static string NormalizeSpokenLetterSequence(string value)
    {
        // Digits and punctuation become separators, so only alphabetic tokens are left to map.
        var tokens = Regex.Replace(value.ToLowerInvariant(), @"[^a-z\s]+", " ")
            .Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (tokens.Length == 0)
            return string.Empty;

        var letters = new List<char>();
        foreach (var token in tokens)
        {
            // Letter names map to their letter and any other token passes through unchanged, so
            // bare single letters such as "n" are also accepted.
            var mapped = token switch
            {
                "ay" => "a",
                "bee" or "be" => "b",
                "cee" or "sea" or "see" => "c",
                "dee" => "d",
                "e" => "e",
                "gee" => "g",
                "jay" => "j",
                "kay" => "k",
                "queue" => "q",
                "are" => "r",
                "ess" => "s",
                "tee" => "t",
                "you" => "u",
                "vee" => "v",
                "doubleyou" => "w",
                "why" => "y",
                "zed" => "z",
                _ => token
            };

            // One token that is not a single character rejects the whole sequence; in "kay jay
            // version" the token "version" makes the result empty.
            if (mapped.Length != 1 || !char.IsLetterOrDigit(mapped[0]))
                return string.Empty;

            letters.Add(mapped[0]);
        }

        return new string(letters.ToArray());
    }

    /// <summary>
    /// True when the utterance explicitly targets a verse (e.g. "verse eight", "and verses three to five").
    /// </summary>
    public static bool IsExplicitVerseCommandUtterance(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return false;

        // Only the shape is checked: "verse" or "verses", then any word, optionally followed by a
        // range connector and a second word. "verses three to five" matches without any number
        // being parsed.
        return Regex.IsMatch(
            text,
            @"\b(?:and\s+)?verses?\s+\w+(?:\s*(?:-|–|to|through|thru|until)\s*(?:verses?\s+)?\w+)?\b",
            RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// True when the utterance is a navigation command to change the preaching panel verse,
    /// rather than passing reference context in a sentence about content (e.g. comparing verses).
    /// </summary>
    public static bool IsNavigationalVerseCommandUtterance(string? text)
    {
        if (!IsExplicitVerseCommandUtterance(text))
            return false;

        // Contextual phrasing is checked before the motion-verb test. "as we go to verse five" is
        // rejected here, although the verb pattern would otherwise accept "go … verse five".
        if (IsContextualVerseMention(text))
            return false;

        // text is non-null here, because the explicit-shape check returns true only for non-blank
        // input.
        var t = text!.Trim();

        // Short, command-like: optional "and" + "verse (s) <spoken value>" and no extra prose
        if (Regex.IsMatch(
                t,
                @"^(?:and\s+)?verses?\s+\w+(?:\s*(?:-|–|to|through|thru|until)\s*(?:verses?\s+)?\w+)?[.!?]?$",
                RegexOptions.IgnoreCase))
            return true;

        // e.g. "go to verse a", "move to verses 4 to 7", "jump to verse 12" (not "we will come to verses…")
        return Regex.IsMatch(
            t,
            @"\b(?:(?:let(?:'s|\s+us)|please)\s+)?(?:go|jump|move|turn|open|select|show|take|read|look|return|back)\b[\w\s'.,-]{0,40}\bverses?\s+\w+",
            RegexOptions.IgnoreCase);
    }

    private static bool IsContextualVerseMention(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return false;

        // Two phrasings count as context. One is a time word before a movement verb, as in "when
        // we get to verse nine". The other is "we" or "i" with a future or modal verb, as in "we
        // will come to verses four".
        return Regex.IsMatch(
                   text,
                   @"\b(?:before|until|when|as|after)\s+(?:we\s+)?(?:come|get|go|move|read|look)\s+to\s+verses?\s+\w+",
                   RegexOptions.IgnoreCase)
               || Regex.IsMatch(
                   text,
                   @"\b(?:we|i)\s+(?:will|shall|are\s+going\s+to|'?re\s+going\s+to|can|may|might)\s+(?:come|get|go|move|read|look)\s+to\s+verses?\s+\w+",
                   RegexOptions.IgnoreCase);
    }

    /// <summary>Extracts the requested verse number from commands like "go to verse two" or "switch to verse a".</summary>
    public static int? TryExtractRequestedVerseFromCommand(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;

        // Captures one or two words after each "verse", and hyphens are kept, so "twenty-one"
        // stays one word. For "verses three to five" the capture "three to" fails as a pair, and
        // the first word then gives 3, the start of the range.
        var matches = Regex.Matches(text, @"\bverses?\s+([\w-]+(?:\s+[\w-]+)?)", RegexOptions.IgnoreCase);
        if (matches.Count == 0)
            return null;

        // The last mention wins: "from verse two to verse five" yields 5.
        var spoken = matches[^1].Groups[1].Value.Trim();
        // A null separator array splits on any whitespace. The capture always starts with a word
        // character, so index 0 exists.
        var firstWord = spoken.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)[0];
        // Digits count only from 1 upward. For "verse 0" the code falls through to word parsing,
        // which also returns null.
        if (int.TryParse(firstWord, out var digit) && digit >= 1)
            return digit;

        // A capture such as "eight please" has two parts and no tens word, so the first word
        // alone is parsed and 8 is returned.
        return ParseSmallSpokenNumber(spoken) ?? ParseSmallSpokenNumber(firstWord);
    }

    /// <summary>
    /// Zero is listed, but both single-word lookups below reject values under 1, so "zero" on its
    /// own never parses.
    /// </summary>
    private static readonly Dictionary<string, int> Units = new(StringComparer.OrdinalIgnoreCase)
    {
        ["zero"] = 0, ["one"] = 1, ["two"] = 2, ["three"] = 3, ["four"] = 4, ["five"] = 5,
        ["six"] = 6, ["seven"] = 7, ["eight"] = 8, ["nine"] = 9, ["ten"] = 10, ["eleven"] = 11, ["twelve"] = 12,
        ["thirteen"] = 13, ["fourteen"] = 14, ["fifteen"] = 15, ["sixteen"] = 16,
        ["seventeen"] = 17, ["eighteen"] = 18, ["nineteen"] = 19
    };

    private static readonly Dictionary<string, int> Tens = new(StringComparer.OrdinalIgnoreCase)
    {
        ["twenty"] = 20, ["thirty"] = 30, ["forty"] = 40, ["fifty"] = 50,
        ["sixty"] = 60, ["seventy"] = 70, ["eighty"] = 80, ["ninety"] = 90
    };

    /// <summary>
    /// Accepts one word from either table, or a tens word followed by a unit word, with hyphens
    /// treated as spaces. "forty-two" splits into "forty" and "two" and returns 42.
    /// </summary>
    public static int? ParseSmallSpokenNumber(string? token)
    {
        if (string.IsNullOrWhiteSpace(token))
            return null;

        var normalized = token.Trim().ToLowerInvariant().Replace('-', ' ');
        var parts = normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
            return null;

        if (parts.Length == 1)
        {
            if (Units.TryGetValue(parts[0], out var u) && u >= 1) return u;
            if (Tens.TryGetValue(parts[0], out var te) && te >= 1) return te;
            return null;
        }

        if (parts.Length == 2 && Tens.TryGetValue(parts[0], out var tens)
                              && Units.TryGetValue(parts[1], out var units))
        {
            var v = tens + units;
            return v >= 1 ? v : null;
        }

        // Any other shape returns null, such as three words or a unit word placed before a tens
        // word.
        return null;
    }

    /// <summary>Common greeting and closing phrases that should not trigger an automatic verse search.</summary>
    public static readonly HashSet<string> SkipAutoSearchPhrases = new(StringComparer.OrdinalIgnoreCase)
    {
        // Common greetings and closings
        "Be blessed.", "Be blessed", "Amen.", "Amen", "Glory to God.", "Glory to God",
        "Praise God.", "Praise God", "In Jesus name.", "In Jesus name", "In Jesus' name.", "In Jesus' name",
        "In Jesus name we pray.", "In Jesus name we pray", "In the name of Jesus Christ.", "In the name of Jesus Christ",
        "In Jesus mighty name.", "In Jesus mighty name", "In Jesus' mighty name.", "In Jesus' mighty name",
        "So shall it be in Jesus name.", "So shall it be in Jesus name",
        "So shall it be in Jesus' name.", "So shall it be in Jesus' name",
        "In the name of Jesus.", "In the name of Jesus", "Hallelujah.", "Hallelujah",
        "Thank you Jesus.", "Thank you Jesus", "Thank you Lord.", "Thank you Lord",
        "Let us pray.", "Let us pray", "Let's pray.", "Let's pray",
        "Bow your heads.", "Bow your heads", "God bless you.", "God bless you",
        "God bless you all.", "God bless you all", "May God bless you.", "May God bless you",
        "Good morning.", "Good morning", "Good evening.", "Good evening",
        "Good morning church.", "Good morning church", "Have a blessed week.", "Have a blessed week",
        "Have a blessed day.", "Have a blessed day", "Go in peace.", "Go in peace",
        "We give God the glory.", "We give God the glory", "We thank God.", "We thank God",
        "Can I get an amen.", "Can I get an amen",
    };
}
