/*
 * Semantic search over Bible verses, using a Qdrant vector collection filled from the verse store.
 * InitializeAsync loads the store, picks a collection named after the configured name and the
 * embedding dimension, creates that collection with cosine distance if it is missing, and seeds it
 * when it holds no points. SearchAsync works only after that succeeds: it embeds the query and
 * fetches candidates above the score threshold. It then rebuilds verses from their payloads, adds
 * a phrase-match boost, and re-sorts and trims the list. Failures in either step are logged and
 * give empty results instead of exceptions.
 */
using Google.Protobuf.Collections;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Qdrant.Client;
using Qdrant.Client.Grpc;
using TelriRix.Application.Configuration;
using TelriRix.Application.Interfaces;
using static Qdrant.Client.Grpc.Conditions;
using Vectors = Qdrant.Client.Grpc.Vectors;

namespace TelriRix.Infrastructure.Services;

public class QdrantVerseSearchService : IVerseEmbeddingService
{
    private readonly QdrantClient _client;
    private readonly QdrantOptions _options;
    private readonly BibleVerseStore _store;
    private readonly ITextEmbeddingService _embedding;
    private readonly ILogger<QdrantVerseSearchService> _logger;

    /// <summary>
    /// Both flags are set together only at the end of a successful InitializeAsync; each new
    /// InitializeAsync call first clears _qdrantAvailable, which SearchAsync checks.
    /// </summary>
    private bool _initialized;
    private bool _qdrantAvailable;
    /// <summary>
    /// Stays empty until InitializeAsync runs, so searching before initialization is blocked by
    /// _qdrantAvailable rather than by this name.
    /// </summary>
    private string _collectionName = "";

    /// <summary>
    /// Stopwords (KJV style + common) are ignored for phrase-match boost.
    /// Matched case-insensitively.
    /// </summary>
    private static readonly HashSet<string> Stopwords = new(StringComparer.OrdinalIgnoreCase)
    {
        "a", "an", "and", "are", "art", "as", "at", "be", "been", "being", "but", "by",
        "could", "did", "do", "does", "dost", "doth", "for", "from",
        "had", "hast", "hath", "have", "he", "her", "him", "his",
        "i", "in", "is", "it", "its", "me", "my", "of", "on", "or", "our",
        "saith", "shall", "shalt", "she", "should", "so",
        "that", "the", "thee", "their", "them", "they", "thine", "this", "thou", "thy", "to",
        "us", "was", "wast", "were", "wert", "we", "what", "with", "would", "ye", "you", "your"
    };

    /// <summary>True when embedding model is loaded and Qdrant collection has been populated.</summary>
    public bool IsReady => _initialized && _qdrantAvailable;

    /// <summary>
    /// Normalizes text for phrase matching: lowercase, remove punctuation, collapse spaces.
    /// </summary>
    private static string NormalizeForPhraseMatch(string s)
    {
        var lower = s.ToLowerInvariant();
        // Punctuation and symbols become spaces rather than being dropped, so "Show me, Lord!"
        // becomes "show me lord" and "Lord's" becomes "lord s".
        var chars = lower.Select(c => char.IsPunctuation(c) || char.IsSymbol(c) ? ' ' : c).ToArray();
        return string.Join(" ", new string(chars).Split(' ', StringSplitOptions.RemoveEmptyEntries)).Trim();
    }

    /// <summary>
    /// Extracts content words from query: lowercase, tokenize by space, trim punctuation, remove stopwords.
    /// </summary>
    private static List<string> ExtractContentWords(string text)
    {
        var lower = text.Trim().ToLowerInvariant();
        var words = new List<string>();
        foreach (var token in lower.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            // Only trailing punctuation is removed, and one-letter words are skipped; "Show me thy
            // ways." yields [show, ways] because "me" and "thy" are stopwords.
            var w = token.Trim().TrimEnd('.', ',', ';', ':', '!', '?', '"', '\'');
            if (w.Length <= 1) continue;
            if (Stopwords.Contains(w)) continue;
            words.Add(w);
        }
        return words;
    }

    /// <summary>
    /// Computes phrase-match boost: exact contiguous phrase +0.25; all content words in order +0.15; else 0.
    /// </summary>
    private static float ComputePhraseBoost(
        string queryNormalized,
        string textNormalized,
        List<string> contentWords,
        string textLower)
    {
        // A query made only of stopwords gets no boost, even when its normalized text appears word
        // for word in the verse.
        if (string.IsNullOrEmpty(queryNormalized) || contentWords.Count == 0)
            return 0f;

        // Exact contiguous phrase (after normalization)
        if (textNormalized.Contains(queryNormalized))
            return 0.25f;

        // King James second-person: when query ends with "you" or "me", also accept the other pronoun after that content (e.g. "show me" ↔ "shew you", "show you" ↔ "shew me")
        var queryAltPronoun = queryNormalized
            .Replace(" you ", " \u0001 ", StringComparison.Ordinal)
            .Replace(" me ", " you ", StringComparison.Ordinal)
            .Replace(" \u0001 ", " me ", StringComparison.Ordinal);
        // The placeholder lets " you " and " me " trade places without the second Replace undoing
        // the first; only pronouns with a space on both sides swap, so a pronoun at the end of the
        // query is handled by the loop below.
        if (queryNormalized != queryAltPronoun && textNormalized.Contains(queryAltPronoun))
            return 0.25f;
        var tailPronoun = queryNormalized.TrimEnd();
        foreach (var suffix in new[] { " you", " me" })
        {
            if (!tailPronoun.EndsWith(suffix, StringComparison.Ordinal))
                continue;
            // For "show me" the prefix is "show"; only the prefix is tested, by substring, so any
            // verse containing "show" (including "showed") gets 0.25 whatever pronoun follows.
            var prefix = tailPronoun[..^suffix.Length].Trim();
            if (string.IsNullOrEmpty(prefix) || !textNormalized.Contains(prefix))
                continue;
            // Prefix present; accept with either pronoun (e.g. "show me" = "shew me" or "shew you")
            return 0.25f;
        }

        // All content words present in order (each next after previous index)
        var lastIndex = -1;
        foreach (var word in contentWords)
        {
            // Each word is searched by substring in the lowercased reference plus text, starting
            // after the previous match; for [shepherd, want] in "the lord is my shepherd; i shall
            // not want" both are found in order, giving 0.15.
            var idx = textLower.IndexOf(word, lastIndex + 1, StringComparison.Ordinal);
            if (idx < 0)
                return 0f;
            lastIndex = idx;
        }
        return 0.15f;
    }

    /// <summary>
    /// Converts Qdrant payload to VerseMatch. Payload keys: bookId, chapter, verse, reference, text.
    /// </summary>
    private static VerseMatch? PayloadToVerseMatch(MapField<string, Value> payload, float score)
    {
        // A payload without reference or text yields null, and SearchAsync drops that hit.
        if (!payload.TryGetValue("reference", out var refVal) ||
            !payload.TryGetValue("text", out var textVal))
            return null;

        var reference = refVal.StringValue ?? "";
        var text = textVal.StringValue ?? "";
        var bookId = payload.TryGetValue("bookId", out var bookVal) ? (bookVal.StringValue ?? "") : "";
        // Missing chapter or verse keys become 0; the stored integer is a long and is cast down to
        // int.
        var chapter = payload.TryGetValue("chapter", out var chapVal) ? (int)chapVal.IntegerValue : 0;
        var verseNum = payload.TryGetValue("verse", out var verseVal) ? (int)verseVal.IntegerValue : 0;

        // Confidence is fixed at 1.0; the similarity travels separately as the VerseMatch score.
        var verse = new TelriRix.Domain.Entities.BibleVerse
        {
            Reference = reference,
            Text = text,
            Confidence = 1.0,
            Timestamp = DateTime.UtcNow,
            IsInferred = true,
            BookId = bookId,
            Chapter = chapter,
            Verse = verseNum
        };
        return new VerseMatch(verse, score);
    }

    /// <summary>
    /// Only stores the dependencies; nothing contacts Qdrant until InitializeAsync is called.
    /// </summary>
    public QdrantVerseSearchService(
        QdrantClient client,
        IOptions<QdrantOptions> options,
        BibleVerseStore store,
        ITextEmbeddingService embedding,
        ILogger<QdrantVerseSearchService> logger)
    {
        _client = client;
        _options = options.Value;
        _store = store;
        _embedding = embedding;
        _logger = logger;
    }

    public async Task InitializeAsync(IProgress<EmbeddingProgress>? progress = null)
    {
        _qdrantAvailable = false;
        try
        {
            await _store.EnsureLoadedAsync();
            // With CollectionName "verses" and a 384-dimension model this gives "verses-384", so a
            // model with another dimension gets its own collection.
            _collectionName = $"{_options.CollectionName}-{_embedding.Dimension}";

            var exists = await _client.CollectionExistsAsync(_collectionName);
            if (!exists)
            {
                progress?.Report(new EmbeddingProgress("Creating", 0, 1, "Creating Qdrant collection..."));
                await _client.CreateCollectionAsync(_collectionName, new VectorParams
                {
                    Size = (ulong)_embedding.Dimension,
                    Distance = Distance.Cosine
                });
            }

            var info = await _client.GetCollectionInfoAsync(_collectionName);
            // Seeding happens only when the collection is empty; a collection that already holds
            // any points is used as is.
            var pointCountRaw = info.HasPointsCount ? (long)info.PointsCount : 0L;
            if (pointCountRaw == 0)
            {
                await SeedCollectionAsync(progress);
            }

            // Reached only if loading, creation and seeding all finished; any exception leaves
            // _qdrantAvailable false, so IsReady and SearchAsync stay off.
            _qdrantAvailable = true;
            _initialized = true;
        }
        catch (Exception ex)
        {
            // The exception is swallowed here; callers see only IsReady staying false.
            _logger.LogWarning(ex, "[QdrantVerseSearchService] Failed to initialize Qdrant; fallback will use keyword search");
        }
    }

    private async Task SeedCollectionAsync(IProgress<EmbeddingProgress>? progress)
    {
        var verses = _store.GetAllVerses();
        var total = verses.Count;
        const int batchSize = 100;
        const int throttleBatches = 5;
        const int throttleDelayMs = 500;

        progress?.Report(new EmbeddingProgress("Embedding", 0, total, $"Embedding {total} verses..."));

        var batchNum = 0;
        // Verses go in batches of 100, each embedded as "reference text", the same shape
        // SearchAsync builds when scoring boosts.
        for (var i = 0; i < verses.Count; i += batchSize)
        {
            var batch = verses.Skip(i).Take(batchSize).ToList();
            var texts = batch.Select(v => $"{v.Reference} {v.Text}").ToList();
            var embeddings = await _embedding.EmbedBatchAsync(texts);

            var points = new List<PointStruct>();
            for (var j = 0; j < batch.Count; j++)
            {
                var v = batch[j];
                // Ids are 1-based positions in the store's verse order, so seeding again in that
                // order upserts onto the same points.
                var id = (ulong)(i + j + 1);
                points.Add(new PointStruct
                {
                    Id = id,
                    Vectors = embeddings[j],
                    Payload =
                    {
                        ["bookId"] = v.BookId ?? "",
                        ["chapter"] = v.Chapter,
                        ["verse"] = v.Verse,
                        ["reference"] = v.Reference,
                        ["text"] = v.Text
                    }
                });
            }

            await _client.UpsertAsync(_collectionName, points);
            batchNum++;
            // For 250 verses the third batch starts at i = 200, and Math.Min(300, 250) reports 250
            // done.
            var done = Math.Min(i + batchSize, total);
            progress?.Report(new EmbeddingProgress("Embedding", done, total, $"Embedded {done}/{total} verses"));

            // After every fifth batch, that is every 500 verses, seeding pauses 500 ms.
            if (batchNum % throttleBatches == 0)
                await Task.Delay(throttleDelayMs);
        }

        progress?.Report(new EmbeddingProgress("Embedding", total, total, $"Indexed {total} verses"));
    }

    public async Task<IReadOnlyList<VerseMatch>> SearchAsync(string query, int maxResults = 5, float minScore = 0.3f)
    {
        if (!_qdrantAvailable)
            return Array.Empty<VerseMatch>();

        if (string.IsNullOrWhiteSpace(query))
            return Array.Empty<VerseMatch>();

        try
        {
            var queryVector = await _embedding.EmbedAsync(query);
            var results = await _client.SearchAsync(
                _collectionName,
                queryVector,
                limit: (ulong)Math.Max(maxResults, 20),
                scoreThreshold: minScore);

            var queryNormalized = NormalizeForPhraseMatch(query);
            var contentWords = ExtractContentWords(query);

            // Boosted scores are capped at 1.0 (0.82 + 0.25 gives 1.0), and the list is sorted and
            // cut to maxResults only after the boost, so the final order can differ from Qdrant's.
            var withBoost = results
                .Where(r => r.Score >= minScore)
                .Select(r =>
                {
                    var verse = PayloadToVerseMatch(r.Payload, r.Score);
                    if (verse == null)
                        return (verse: (VerseMatch?)null, boost: 0f);
                    // The reference is included so words like a book name in the query can count
                    // toward the phrase boost.
                    var textLower = (verse.Verse.Reference + " " + verse.Verse.Text).ToLowerInvariant();
                    var textNormalized = NormalizeForPhraseMatch(textLower);
                    var boost = ComputePhraseBoost(queryNormalized, textNormalized, contentWords, textLower);
                    return (verse, boost);
                })
                .Where(x => x.verse != null)
                .Select(x => new VerseMatch(x.verse!.Verse, Math.Min(1.0f, x.verse.Score + x.boost)))
                .OrderByDescending(m => m.Score)
                .Take(maxResults)
                .ToList();

            return withBoost;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[QdrantVerseSearchService] Search failed");
            // Embedding or search errors are logged and reported as no matches, the same result as
            // an empty query.
            return Array.Empty<VerseMatch>();
        }
    }
}
