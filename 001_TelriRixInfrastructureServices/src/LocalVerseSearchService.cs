using Microsoft.Extensions.Logging;
using TelriRix.Application.Interfaces;

namespace TelriRix.Infrastructure.Services;

/// <summary>
/// Primary verse embedding service: tries HNSW-based semantic search first,
/// falls back to keyword search when it is not available.
/// Initializes keyword search first, then loads HNSW search in background.
/// </summary>
public class LocalFallbackVerseSearchService : IVerseEmbeddingService
{
    private readonly IVerseEmbeddingService _primary;
    private readonly IVerseEmbeddingService _fallback;
    private readonly ILogger<LocalFallbackVerseSearchService> _logger;

    public LocalFallbackVerseSearchService(
        HnswVerseSearchService primary,
        LocalVerseSearchService fallback,
        ILogger<LocalFallbackVerseSearchService> logger)
    {
        _primary = primary;
        _fallback = fallback;
        _logger = logger;
    }

    /// <summary>
    /// Ready as soon as keyword search is available.
    /// HNSW search may be used instead when it's ready.
    /// </summary>
    public bool IsReady => _fallback.IsReady;

    public async Task InitializeAsync(IProgress<EmbeddingProgress>? progress = null)
    {
        // Start keyword search first — it only needs the Bible verses loaded
        await _fallback.InitializeAsync(progress);

        // Fire HNSW initialization in the background (non-blocking)
        _ = Task.Run(async () =>
        {
            try
            {
                // The same progress reporter receives updates from both initializations.
                await _primary.InitializeAsync(progress);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[LocalFallback] HNSW init failed; keyword fallback remains active");
            }
        });
    }

    public async Task<IReadOnlyList<VerseMatch>> SearchAsync(string query, int maxResults = 5, float minScore = 0.3f)
    {
        // A null query is passed on as empty, and the keyword search returns no results for it.
        var safeQuery = query ?? string.Empty;
        // IsReady is checked on every call, so HNSW takes over as soon as its background load
        // completes.
        if (!_primary.IsReady)
        {
            _logger.LogInformation(
                "[LocalFallback] diagnostics engine=keyword fallback_reason=hnsw_not_ready query_length={QueryLength} min_score={MinScore}",
                safeQuery.Length,
                minScore);
            return await _fallback.SearchAsync(safeQuery, maxResults, minScore);
        }

        try
        {
            _logger.LogDebug(
                "[LocalFallback] diagnostics engine=hnsw query_length={QueryLength} min_score={MinScore}",
                safeQuery.Length,
                minScore);
            return await _primary.SearchAsync(safeQuery, maxResults, minScore);
        }
        catch (Exception ex)
        {
            _logger.LogInformation(
                ex,
                "[LocalFallback] diagnostics engine=keyword fallback_reason=hnsw_error query_length={QueryLength} min_score={MinScore}",
                safeQuery.Length,
                minScore);
            // Any HNSW exception falls back to keyword search with the same arguments, so callers
            // never see the error.
            return await _fallback.SearchAsync(safeQuery, maxResults, minScore);
        }
    }
}

/// <summary>
/// Keyword-match verse search: scores based on how many content words from
/// the query appear in the verse text. Good enough for translation queries
/// and doesn't need ML models.
/// </summary>
public class LocalVerseSearchService : IVerseEmbeddingService
{
    private readonly BibleVerseStore _store;

    /// <summary>
    /// Stopwords to exclude from matching (common words that would match too broadly).
    /// </summary>
    private static readonly HashSet<string> Stopwords = new(StringComparer.OrdinalIgnoreCase)
    {
        "a", "an", "and", "are", "art", "as", "at", "be", "been", "being",
        "but", "by", "could", "did", "do", "does", "dost", "doth", "for",
        "from", "had", "hast", "hath", "have", "he", "her", "him", "his", "i",
        "in", "is", "it", "its", "me", "my", "of", "on", "or", "our",
        "saith", "shall", "shalt", "she", "should", "so", "that", "the",
        "thee", "their", "them", "they", "thine", "this", "thou", "thy",
        "to", "us", "was", "wast", "were", "wert", "we", "what", "with",
        "would", "ye", "you", "your",
    };

    /// <summary>
    /// Maps each term to its accepted substitutes. Only god and lord are listed, and the pair is
    /// symmetric.
    /// </summary>
    private static readonly Dictionary<string, string[]> EquivalentTerms =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["god"] = new[] { "lord" },
            ["lord"] = new[] { "god" },
        };

    public LocalVerseSearchService(BibleVerseStore store)
    {
        _store = store;
    }

    public bool IsReady => _store.IsLoaded;

    public Task InitializeAsync(IProgress<EmbeddingProgress>? progress = null)
    {
        // Ensure Bible data is loaded
        return _store.EnsureLoadedAsync();
    }

    public async Task<IReadOnlyList<VerseMatch>> SearchAsync(
        string query,
        int maxResults = 5,
        float minScore = 0.3f)
    {
        var candidates = await GetLexicalCandidatesAsync(query, maxResults, minScore);
        return candidates.Select(c => new VerseMatch(c.Verse, c.Score)).ToList();
    }

    internal async Task<IReadOnlyList<LexicalVerseCandidate>> GetLexicalCandidatesAsync(
        string query,
        int maxResults,
        float minScore = 0.3f)
    {
        await _store.EnsureLoadedAsync();

        // A blank query returns an empty list, after the store load has been awaited.
        if (string.IsNullOrWhiteSpace(query))
            return Array.Empty<LexicalVerseCandidate>();

        // 1. Exact phrase check: strip apostrophes, normalize whitespace,
        //    and look for the query as a contiguous word-sequence in the verse text.
        var queryNormalized = NormalizeForExactMatch(query);

        // 2. Extract content words
        var contentWords = ExtractContentWords(query);
        // A query made only of stopwords or single letters, such as "in the", returns nothing,
        // even though it could match as a phrase.
        if (contentWords.Count == 0)
            return Array.Empty<LexicalVerseCandidate>();

        // 3. Score every verse: exact phrase wins, otherwise keyword match.
        var allVerses = _store.GetAllVerses();
        var scored = allVerses
            .Select(v =>
            {
                // The reference is prefixed to the text, so a book name typed in the query counts
                // as a matched word.
                var refAndText = (v.Reference + " " + v.Text).ToLowerInvariant();
                var refAndTextNormalized = NormalizeForExactMatch(refAndText);

                // 3a. Exact phrase: query appears as contiguous word-sequence in verse.
                //     Catches "In the beginning" and "day light" contexts where
                //     stopword-stripping or noun-adjacency would lose the true semantic intent.
                //     Requires the full query as a literal ordered sequence —
                //     "bread of heaven" matches, "bread heaven" does NOT.
                var exactPhrase = !string.IsNullOrEmpty(queryNormalized)
                    && MatchesPhrase(queryNormalized, refAndTextNormalized);

                // 3a-ii. Content-phrase: content words (stopwords stripped) match as an
                // ordered contiguous sequence, but the full query contains stopwords that
                // break the phrase match. Catches "of darkness and light" → words.
                // Requires at least 2 content words to avoid trivial single-word matches.
                var contentPhrase = !exactPhrase
                    && contentWords.Count >= 2
                    && MatchesContentPhrase(contentWords, refAndTextNormalized);

                // A content-phrase match is also recorded as ExactPhrase, so both kinds rank above
                // every keyword-only candidate.
                if (exactPhrase || contentPhrase)
                {
                    // Higher score for longer query; still kept below 1.0 so the
                    // caller can distinguish "confident" from "guessy".
                    var upperQueryLen = queryNormalized.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;
                    // The tier uses the full query's word count, stopwords included: "in the
                    // beginning" has 3 words and scores 0.93.
                    var score = upperQueryLen >= 4 ? 0.95f : upperQueryLen >= 3 ? 0.93f : 0.91f;
                    var bookOrder = GetBookOrder(v.BookId);
                    return new LexicalVerseCandidate(
                        Verse: v,
                        Score: score,
                        BookOrder: bookOrder,
                        ExactPhrase: true,
                        InOrder: true,
                        Matches: contentWords.Count,
                        TotalContentWords: contentWords.Count,
                        MaxGap: 0);
                }

                // 3b. Word-by-word keyword match
                var (matches, inOrder, maxGap) = CountMatches(refAndText, contentWords);
                var matchRatio = (float)matches / contentWords.Count;

                // The raw ratio is checked before scaling. Rejected verses get score 0, which the
                // filter below drops whenever minScore is positive.
                if (matchRatio < minScore)
                {
                    return new LexicalVerseCandidate(
                        Verse: v,
                        Score: 0,
                        BookOrder: 0,
                        ExactPhrase: false,
                        InOrder: false,
                        Matches: matches,
                        TotalContentWords: contentWords.Count,
                        MaxGap: maxGap);
                }

                // Score: base from match ratio, boost for order
                var score2 = ComputeScore(matchRatio, matches, contentWords.Count, inOrder, maxGap);
                var bookOrder2 = GetBookOrder(v.BookId);

                return new LexicalVerseCandidate(
                    Verse: v,
                    Score: score2,
                    BookOrder: bookOrder2,
                    ExactPhrase: false,
                    InOrder: inOrder,
                    Matches: matches,
                    TotalContentWords: contentWords.Count,
                    MaxGap: maxGap);
            })
            .Where(x => x.Score >= minScore)
            .OrderByDescending(x => x.ExactPhrase)
            .ThenByDescending(x => x.InOrder)
            .ThenByDescending(x => x.Score)
            .ThenBy(x => x.BookOrder)
            .ThenBy(x => x.Verse.Chapter)
            .ThenBy(x => x.Verse.Verse)
            .Take(maxResults)
            .ToList();

        return scored;
    }

    /// <summary>
    /// Check if the query's words appear as a **contiguous word-sequence** in the
    /// verse text — i.e. the literal phrase a user is looking for, not merely the
    /// same bag of words scattered across the verse.
    ///
    /// Examples:
    ///   QueryNormalized="in the beginning"
    ///     TextNormalized="in the beginning the word already existed"  → TRUE
    ///     TextNormalized="the beginning was good"                        → FALSE (single word, not phrase)
    ///     TextNormalized="in the middle"                                  → FALSE
    ///   QueryNormalized="bread of heaven"
    ///     TextNormalized="i am the bread of heaven"                      → TRUE
    ///     TextNormalized="i am the bread and i am the heaven"            → FALSE (words scattered)
    ///     TextNormalized="bread"                                          → FALSE (missing "of" and "heaven")
    /// </summary>
    internal static bool MatchesPhrase(string queryNormalized, string textNormalized)
    {
        // Both inputs must already be normalized; words are split on single spaces only.
        var queryWords = queryNormalized.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var textWords = textNormalized.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (queryWords.Length > textWords.Length) return false;

        for (var i = 0; i <= textWords.Length - queryWords.Length; i++)
        {
            var allMatch = true;
            for (var j = 0; j < queryWords.Length; j++)
            {
                var qw = queryWords[j];
                var tw = textWords[i + j];
                if (!IsPhraseTokenMatch(qw, tw))
                {
                    allMatch = false;
                    break;
                }
            }
            if (allMatch) return true;
        }
        return false;
    }

    /// <summary>
    /// Check if the query's content words (stopword-stripped) appear as a contiguous
    /// ordered sequence in the verse text. Used as a fallback when the full query
    /// phrase includes stopwords that break the contiguous-phrase match.
    /// </summary>
    internal static bool MatchesContentPhrase(IReadOnlyList<string> queryContentWords, string textNormalized)
    {
        if (queryContentWords.Count == 0) return false;

        // Text words are filtered by the same rules as ExtractContentWords, so both sides are
        // stopword-free before the positions are aligned.
        var textWords = textNormalized
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(w => w.Length > 1 && !Stopwords.Contains(w))
            .ToArray();

        if (queryContentWords.Count > textWords.Length) return false;

        for (var i = 0; i <= textWords.Length - queryContentWords.Count; i++)
        {
            var allMatch = true;
            for (var j = 0; j < queryContentWords.Count; j++)
            {
                if (!IsPhraseTokenMatch(queryContentWords[j], textWords[i + j]))
                {
                    allMatch = false;
                    break;
                }
            }
            if (allMatch) return true;
        }
        return false;
    }

    /// <summary>
    /// Order matters: an exact or equivalent match wins before the trailing-s rule can reject a
    /// pair.
    /// </summary>
    private static bool IsPhraseTokenMatch(string queryWord, string textWord)
    {
        if (string.Equals(queryWord, textWord, StringComparison.Ordinal))
            return true;

        if (AreEquivalentTerms(queryWord, textWord))
            return true;

        // Keep archaic Bible forms such as "art"/"are" or "dost"/"does" from
        // fuzzy-matching as modern synonyms.
        if (IsTrailingSVariant(queryWord, textWord))
            return false;

        return IsWithinOneEdit(queryWord, textWord);
    }

    private static bool IsTrailingSVariant(string a, string b)
    {
        return (a.Length + 1 == b.Length && b.EndsWith('s') && b.StartsWith(a, StringComparison.Ordinal))
            || (b.Length + 1 == a.Length && a.EndsWith('s') && a.StartsWith(b, StringComparison.Ordinal));
    }

    /// <summary>
    /// An apostrophe before "s" is removed, so "lord's" becomes "lords". Other punctuation becomes
    /// a space, so "don't" becomes "don t".
    /// </summary>
    private static string NormalizeForExactMatch(string s)
    {
        // Lowercase + strip punctuation + collapse whitespace
        var lower = s.ToLowerInvariant();
        // Remove apostrophes before "s" (e.g. "earth’s" → "earths")
        var chars = new List<char>(lower.Length);
        for (var i = 0; i < lower.Length; i++)
        {
            var c = lower[i];
            if ((c == '\'' || c == '\u2019') && i + 1 < lower.Length && lower[i + 1] == 's')
            {
                continue; // skip apostrophe
            }
            chars.Add(char.IsPunctuation(c) || char.IsSymbol(c) ? ' ' : c);
        }
        var result = new string(chars.ToArray());
        // Collapse whitespace
        result = string.Join(" ", result.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        return result.Trim();
    }

    private static List<string> ExtractContentWords(string text)
    {
        var lower = text.Trim().ToLowerInvariant();
        var words = new List<string>();
        foreach (var w in lower.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            // Only trailing punctuation is trimmed, so a leading quote stays on the word and can
            // stop it matching.
            var cleaned = w.Trim().TrimEnd('.', ',', ';', ':', '!', '?', '"', '\'');
            // Single-character words are dropped along with stopwords; the same rule is applied to
            // verse text in MatchesContentPhrase.
            if (cleaned.Length > 1 && !Stopwords.Contains(cleaned))
            {
                words.Add(cleaned);
            }
        }
        return words;
    }

    private static (int matches, bool inOrder, int maxGap) CountMatches(
        string text,
        List<string> contentWords)
    {
        var positions = new List<int>();
        var needsWordTokenPositions = false;

        foreach (var word in contentWords)
        {
            // This is a substring search, so "light" also matches inside "delight".
            var pos = text.IndexOf(word, StringComparison.Ordinal);
            if (pos >= 0)
            {
                positions.Add(pos);
            }
            else
            {
                needsWordTokenPositions = true;
            }
        }

        List<(string Word, int Position)>? wordsWithPositions = null;
        // If any word fails the substring search, all positions are rebuilt. Found words keep
        // their substring offsets, and missing ones try a letter-token fuzzy match.
        if (needsWordTokenPositions)
        {
            wordsWithPositions = GetWordsWithPositions(text);
            positions.Clear();
            foreach (var word in contentWords)
            {
                var pos = text.IndexOf(word, StringComparison.Ordinal);
                var matchPos = pos >= 0
                    ? pos
                    : FindWordPosition(wordsWithPositions, word);

                if (matchPos >= 0)
                {
                    positions.Add(matchPos);
                }
            }
        }

        if (positions.Count == 0)
            return (0, false, int.MaxValue);

        var matches = positions.Count;
        positions.Sort();
        // The gap is measured in characters between the first and last matched offsets, not in
        // words.
        var maxGap = positions[^1] - positions[0];

        // Check if query words appear in order in verse
        var inOrder = true;
        var lastPos = -1;
        foreach (var word in contentWords)
        {
            // Each word must be found after the previous one. A failed search for any word,
            // including an unmatched one, marks the query as not in order.
            var pos = needsWordTokenPositions && wordsWithPositions is not null
                ? FindWordPositionFrom(wordsWithPositions, word, lastPos + 1)
                : text.IndexOf(word, lastPos + 1, StringComparison.Ordinal);

            if (pos < 0)
            {
                inOrder = false;
                break;
            }
            lastPos = pos;
        }

        return (matches, inOrder, maxGap);
    }

    /// <summary>
    /// Splits on any non-letter, so digits and apostrophes separate words. Positions are character
    /// offsets into the original text.
    /// </summary>
    private static List<(string Word, int Position)> GetWordsWithPositions(string text)
    {
        var words = new List<(string, int)>();
        var i = 0;
        for (var j = 0; j <= text.Length; j++)
        {
            if (j == text.Length || !char.IsLetter(text[j]))
            {
                if (j > i)
                {
                    var word = text[i..j].ToLowerInvariant();
                    words.Add((word, i));
                }
                i = j + 1; // skip non-letter
            }
        }
        return words;
    }

    private static int FindWordPosition(
        List<(string Word, int Position)> textWords,
        string queryWord)
    {
        var qw = queryWord.ToLowerInvariant();
        for (var i = 0; i < textWords.Count; i++)
        {
            var (tw, pos) = textWords[i];
            if (string.Equals(tw, qw, StringComparison.Ordinal) || AreEquivalentTerms(tw, qw))
                return pos;

            // Fallback: fuzzy match within 1 edit (note: char position still approximate).
            if (IsWithinOneEdit(tw, qw))
                return pos;
        }
        return -1;
    }

    private static int FindWordPositionFrom(
        List<(string Word, int Position)> textWords,
        string queryWord,
        int minStart)
    {
        var qw = queryWord.ToLowerInvariant();
        foreach (var (tw, pos) in textWords)
        {
            if (pos < minStart) continue;
            if (string.Equals(tw, qw, StringComparison.Ordinal) || AreEquivalentTerms(tw, qw))
                return pos;

            if (IsWithinOneEdit(tw, qw))
                return pos;
        }
        return -1;
    }

    /// <summary>
    /// Allows one insertion, deletion or substitution: "heven"/"heaven" is true. A swap of two
    /// letters counts as two edits.
    /// </summary>
    private static bool IsWithinOneEdit(string s1, string s2)
    {
        if (Math.Abs(s1.Length - s2.Length) > 1) return false;

        var shorter = s1.Length <= s2.Length ? s1 : s2;
        var longer = s1.Length <= s2.Length ? s2 : s1;

        for (var i = 0; i < shorter.Length; i++)
        {
            if (shorter[i] == longer[i])
                continue;

            // Insertion/deletion: skip the extra character in the longer word
            if (shorter.Length != longer.Length)
                return shorter[i..].Equals(longer[(i + 1)..], StringComparison.Ordinal);

            // Substitution: the rest must match
            return shorter[(i + 1)..].Equals(longer[(i + 1)..], StringComparison.Ordinal);
        }

        // Reached only when the shorter word is a prefix of the longer one. That is true for
        // "god"/"gods" and false for identical strings, which callers check first.
        return shorter.Length != longer.Length;
    }

    private static bool AreEquivalentTerms(string left, string right)
    {
        // The lookup key ignores case, but only the left argument is used as the key.
        return EquivalentTerms.TryGetValue(left, out var terms) &&
               terms.Any(term => string.Equals(term, right, StringComparison.OrdinalIgnoreCase));
    }

    private static float ComputeScore(
        float matchRatio,
        int matches,
        int totalContentWords,
        bool inOrder,
        int maxGap)
    {
        // Base score is just the ratio of query words matched.
        // Keyword matches stay below the exact-phrase scores, which makes
        // false positives easy to identify downstream.
        var baseScore = matchRatio * 0.68f;

        // Full match
        if (matches == totalContentWords)
        {
            if (inOrder)
            {
                // Tighter proximity = higher confidence, but still below 1.0
                // (0.88 = "full keyword match but NOT exact phrase")
                if (maxGap <= 25) return 0.88f;
                if (maxGap <= 45) return 0.84f;
                if (maxGap <= 70) return 0.80f;
                if (maxGap <= 100) return 0.76f;
                // All words in order but spread over more than 100 characters scores 0.68 + 0.08 =
                // 0.76, the same as the 100-character tier.
                return baseScore + 0.08f; // long span still reachable but flagged lower confidence
            }

            // All words present but not in ordered sequence. Still decently matched.
            if (maxGap <= 50) return baseScore + 0.06f;
            if (maxGap <= 90) return baseScore + 0.03f;
            return baseScore;
        }

        return baseScore;
    }

    private static int GetBookOrder(string bookId)
    {
        // Empty or unknown ids sort after every known book.
        if (string.IsNullOrEmpty(bookId))
            return 999;

        // Position in the canonical BibleBookIndex — earlier books rank first
        var pos = 0;
        // A linear scan that runs once for each scored verse.
        foreach (var b in TelriRix.Application.Scripture.BibleBookIndex.AllBooks)
        {
            if (string.Equals(b.Id, bookId, StringComparison.OrdinalIgnoreCase))
                break;
            pos++;
        }
        // If not found in index, push to end
        return pos >= TelriRix.Application.Scripture.BibleBookIndex.AllBooks.Count ? 999 : pos;
    }
}
