/*
 * Answers verse queries by embedding the query, scoring it against a stored vector for every
 * verse, and merging the best semantic hits with lexical candidates from the local search service
 * before ranking. InitializeAsync loads the verse store, then either reads vectors from a binary
 * cache in the user's profile folder or embeds all verses in batches and writes that cache. A JSON
 * metadata file beside the cache records the schema, embedding type and dimension, verse count and
 * a SHA-256 corpus fingerprint, and any mismatch forces a rebuild. SearchAsync returns nothing
 * until initialization has completed.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TelriRix.Application.Interfaces;
using TelriRix.Domain.Entities;

namespace TelriRix.Infrastructure.Services;

public sealed class HnswVerseSearchService : IVerseEmbeddingService
{
    private readonly BibleVerseStore _store;
    private readonly ITextEmbeddingService _embedding;
    private readonly LocalVerseSearchService _lexicalSearch;
    private readonly SemaphoreSlim _initLock = new(1, 1);
    private readonly ILogger<HnswVerseSearchService> _logger;
    /// <summary>
    /// Holds one vector per verse at the same position as in _verses, which is how SearchAsync maps
    /// a vector index back to its verse.
    /// </summary>
    private float[][]? _vectors;
    private IReadOnlyList<BibleVerse>? _verses;
    private bool _initialized;

    private const string IndexFileName = "hnsw-384.idx";
    private const string IndexMetadataFileName = "hnsw-384.idx.meta.json";
    /// <summary>
    /// Written as the first int of the binary cache and also into the metadata, so a load checks it
    /// in both places.
    /// </summary>
    private const int IndexMetadataSchemaVersion = 1;

    public bool IsReady => _initialized;

    public HnswVerseSearchService(
        BibleVerseStore store,
        ITextEmbeddingService embedding,
        LocalVerseSearchService lexicalSearch,
        ILogger<HnswVerseSearchService> logger)
    {
        _store = store;
        _embedding = embedding;
        _lexicalSearch = lexicalSearch;
        _logger = logger;
    }

    public async Task InitializeAsync(IProgress<EmbeddingProgress>? progress = null)
    {
        // Fast path without the lock; the repeat check after WaitAsync stops a caller that waited
        // while another finished from loading or embedding again.
        if (_initialized) return;

        await _initLock.WaitAsync();
        try
        {
            if (_initialized) return;

            await _store.EnsureLoadedAsync();
            _verses = _store.GetAllVerses();

            var indexPath = GetIndexPath();
            var metadataPath = GetIndexMetadataPath();
            // Built from the freshly loaded verses, so any change to their text, order or fields
            // alters the fingerprint and the cached vectors are rejected.
            var expectedMetadata = BuildExpectedMetadata(_verses);
            if (TryLoadIndex(indexPath, metadataPath, expectedMetadata))
            {
                _initialized = true;
                _logger.LogInformation("HNSW index loaded from disk ({Count} vectors)", _vectors!.Length);
                progress?.Report(new EmbeddingProgress("Ready", _verses.Count, _verses.Count, "Index loaded from cache"));
                return;
            }

            _logger.LogInformation("Building HNSW index for {Count} verses...", _verses.Count);

            _vectors = await EmbedAllVersesAsync(_verses, progress);

            // A save failure is only logged inside SaveIndex, so the service still becomes ready
            // with the in-memory vectors, and the next start embeds again.
            SaveIndex(indexPath, metadataPath, expectedMetadata);
            _initialized = true;
            _logger.LogInformation("HNSW index built and saved ({Count} vectors, {Dim}-dim)",
                _vectors.Length, _embedding.Dimension);
        }
        finally
        {
            _initLock.Release();
        }
    }

    public async Task<IReadOnlyList<VerseMatch>> SearchAsync(string query, int maxResults = 5, float minScore = 0.3f)
    {
        // Before initialization completes, callers get an empty list rather than an exception.
        if (!_initialized || _vectors == null || _verses == null)
            return Array.Empty<VerseMatch>();

        if (string.IsNullOrWhiteSpace(query))
            return Array.Empty<VerseMatch>();

        var queryVec = await _embedding.EmbedAsync(query);
        // Example: maxResults 5 gives a limit of 200 and a pool of 200, and maxResults 1 or less
        // gives 50. The Max lets a maxResults above the limit, such as 500, widen the pool to 500.
        var candidateLimit = ResolveCandidateLimit(maxResults);
        var semanticPoolSize = Math.Max(maxResults, candidateLimit);

        // SortedList rejects duplicate keys; each key is a score with its verse index, kept in
        // descending score order, so the last entry is the weakest.
        var semanticHeap = new SortedList<(float Score, int Index), int>(new DescendingFloatComparer());

        // Scores every stored vector in one linear pass, trimming after each add so the list never
        // holds more than semanticPoolSize entries and ends with the best ones.
        for (var i = 0; i < _vectors.Length; i++)
        {
            var score = CosineSimilarity(queryVec, _vectors[i]);
            // Vectors under minScore never enter the pool, so a high threshold can leave it
            // smaller than its limit or empty.
            if (score < minScore)
                continue;

            // The verse index keeps equal scores (verses of the same text) from colliding as keys.
            semanticHeap.Add((score, i), i);
            if (semanticHeap.Count > semanticPoolSize)
            {
                semanticHeap.RemoveAt(semanticHeap.Count - 1);
            }
        }

        var lexicalOwnedSemanticCandidates = semanticHeap
            .Select(kvp =>
            {
                var verse = _verses[kvp.Value];
                return new SemanticVerseCandidate(verse, kvp.Key.Score);
            })
            .ToList();

        // The lexical side gets the candidate limit rather than maxResults, so both sides feed the
        // merge with wide pools before the final cut.
        var lexicalCandidates = await _lexicalSearch.GetLexicalCandidatesAsync(query, candidateLimit, minScore);
        var hybridCandidates = LocalHybridVerseRanker.MergeCandidates(
            lexicalOwnedSemanticCandidates,
            lexicalCandidates);

        // Ties on final score go to an exact phrase, then in-order words, then semantic score,
        // then book order, chapter and verse. Candidates without lexical data use 999 as their
        // book order.
        var rankedMatches = hybridCandidates
            .OrderByDescending(m => m.FinalScore)
            .ThenByDescending(m => m.Lexical?.ExactPhrase ?? false)
            .ThenByDescending(m => m.Lexical?.InOrder ?? false)
            .ThenByDescending(m => m.SemanticScore ?? 0)
            .ThenBy(m => m.Lexical?.BookOrder ?? 999)
            .ThenBy(m => m.Verse.Chapter)
            .ThenBy(m => m.Verse.Verse)
            .Take(maxResults)
            .Select(m => new VerseMatch(
                m.Verse,
                m.FinalScore))
            .ToList();

        // Diagnostics are logged only for multi-result searches. Top is picked by final score
        // alone, so on ties it can differ from the first returned match.
        if (maxResults > 1)
        {
            var top = hybridCandidates.OrderByDescending(m => m.FinalScore).FirstOrDefault();
            _logger.LogInformation(
                "Local hybrid verse search diagnostics: query_length={QueryLength} vector_candidates={VectorCandidates} lexical_candidates={LexicalCandidates} merged_candidates={MergedCandidates} top_reference={TopReference} top_source={TopSource} top_semantic={TopSemantic:F3} top_lexical={TopLexical:F3} top_final={TopFinal:F3}",
                query.Length,
                semanticHeap.Count,
                lexicalCandidates.Count,
                hybridCandidates.Count,
                top?.Verse.Reference ?? string.Empty,
                top?.Source ?? string.Empty,
                top?.SemanticScore ?? 0,
                top?.Lexical?.Score ?? 0,
                top?.FinalScore ?? 0);
        }

        return rankedMatches;
    }

    /// <summary>
    /// Single-result lookups use a pool of 50, and anything larger, including 2, uses 200.
    /// </summary>
    internal static int ResolveCandidateLimit(int maxResults)
        => maxResults <= 1 ? 50 : 200;

    private async Task<float[][]> EmbedAllVersesAsync(
        IReadOnlyList<BibleVerse> verses,
        IProgress<EmbeddingProgress>? progress)
    {
        var vectors = new float[verses.Count][];
        var total = verses.Count;
        progress?.Report(new EmbeddingProgress("Embedding", 0, total, $"Embedding {total} verses..."));

        // Example: 130 verses give batches starting at 0, 64 and 128, reporting 64, 128 and then
        // 130 done, because Math.Min caps the last count at the total.
        for (var i = 0; i < total; i += 64)
        {
            var batch = verses.Skip(i).Take(64)
                .Select(v => v.Reference + " " + v.Text)
                .ToList();

            var embeddings = await _embedding.EmbedBatchAsync(batch);
            for (var j = 0; j < embeddings.Count; j++)
                vectors[i + j] = embeddings[j];

            var done = Math.Min(i + 64, total);
            progress?.Report(new EmbeddingProgress("Embedding", done, total, $"Embedded {done}/{total} verses"));
        }

        progress?.Report(new EmbeddingProgress("Complete", total, total, "Embedding complete"));
        return vectors;
    }

    /// <summary>
    /// Loops over a's length, so both vectors are expected to share the embedding dimension. A
    /// zero-length or all-zero vector yields 0 instead of dividing by zero.
    /// </summary>
    private static float CosineSimilarity(float[] a, float[] b)
    {
        float dot = 0, magA = 0, magB = 0;
        for (var i = 0; i < a.Length; i++)
        {
            dot += a[i] * b[i];
            magA += a[i] * a[i];
            magB += b[i] * b[i];
        }
        var mag = MathF.Sqrt(magA) * MathF.Sqrt(magB);
        return mag > 0 ? dot / mag : 0;
    }

    /// <summary>
    /// Creates the folder on each call so the later file operations have a directory to work in.
    /// </summary>
    private string GetIndexPath()
    {
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ".telririx");
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, IndexFileName);
    }

    private string GetIndexMetadataPath()
    {
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ".telririx");
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, IndexMetadataFileName);
    }

    /// <summary>
    /// Reads the metadata first and opens the binary file only if it matches. Any read or parse
    /// error, including a truncated file, returns false, and InitializeAsync then rebuilds and
    /// replaces any vectors filled here.
    /// </summary>
    private bool TryLoadIndex(string path, string metadataPath, IndexMetadata expectedMetadata)
    {
        if (!File.Exists(path) || !File.Exists(metadataPath))
            return false;

        try
        {
            var metadataJson = File.ReadAllText(metadataPath);
            var actualMetadata = JsonSerializer.Deserialize<IndexMetadata>(metadataJson);
            if (!IsMetadataCompatible(actualMetadata, expectedMetadata))
            {
                _logger.LogInformation("HNSW cache metadata mismatch; rebuilding local index");
                return false;
            }

            using var fs = File.OpenRead(path);
            using var br = new BinaryReader(fs);

            // The layout written by SaveIndex is schema version, dimension and vector count as
            // 32-bit ints, then count times dim floats, one vector after another.
            var version = br.ReadInt32();
            if (version != IndexMetadataSchemaVersion) return false;

            var dim = br.ReadInt32();
            if (dim != _embedding.Dimension) return false;

            var count = br.ReadInt32();
            // A different count would misalign vectors and verses, so such a cache is refused.
            if (_verses != null && count != _verses.Count) return false;

            _vectors = new float[count][];
            for (var i = 0; i < count; i++)
            {
                _vectors[i] = new float[dim];
                for (var j = 0; j < dim; j++)
                    _vectors[i][j] = br.ReadSingle();
            }

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load HNSW index from {Path}", path);
            return false;
        }
    }

    /// <summary>
    /// Both temp files are fully written before either final file is replaced, so a failure while
    /// writing leaves the previous cache in place, and the catch removes the temps.
    /// </summary>
    private void SaveIndex(string path, string metadataPath, IndexMetadata metadata)
    {
        if (_vectors == null) return;

        var tempPath = path + ".tmp";
        var tempMeta = metadataPath + ".tmp";

        try
        {
            using (var fs = File.Create(tempPath))
            using (var bw = new BinaryWriter(fs))
            {
                bw.Write(IndexMetadataSchemaVersion);
                bw.Write(_embedding.Dimension);
                bw.Write(_vectors.Length);

                for (var i = 0; i < _vectors.Length; i++)
                    for (var j = 0; j < _vectors[i].Length; j++)
                        bw.Write(_vectors[i][j]);

                bw.Flush();
                fs.Flush(true);
            }

            var metadataJson = JsonSerializer.Serialize(metadata, new JsonSerializerOptions
            {
                WriteIndented = false
            });
            File.WriteAllText(tempMeta, metadataJson);

            File.Move(tempPath, path, overwrite: true);
            File.Move(tempMeta, metadataPath, overwrite: true);

            _logger.LogInformation("HNSW index saved to {Path} ({Size:F1} MB)",
                path, new FileInfo(path).Length / 1024.0 / 1024.0);
        }
        catch (Exception ex)
        {
            TryDelete(tempPath);
            TryDelete(tempMeta);
            _logger.LogWarning(ex, "Failed to save HNSW index to {Path}", path);
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch
        {
            // ignore cleanup failures
        }
    }

    /// <summary>
    /// CreatedAtUtc is recorded here, but IsMetadataCompatible never compares it, so the timestamp
    /// has no effect on reuse.
    /// </summary>
    private IndexMetadata BuildExpectedMetadata(IReadOnlyList<BibleVerse> verses)
    {
        return new IndexMetadata
        {
            SchemaVersion = IndexMetadataSchemaVersion,
            EmbeddingModelId = ResolveEmbeddingModelId(),
            EmbeddingDimension = _embedding.Dimension,
            VerseCount = verses.Count,
            CorpusFingerprint = ComputeCorpusFingerprint(verses),
            CreatedAtUtc = DateTime.UtcNow
        };
    }

    /// <summary>
    /// All five compared fields must match exactly, with ordinal string comparison, and a null
    /// metadata object counts as incompatible.
    /// </summary>
    private bool IsMetadataCompatible(IndexMetadata? actual, IndexMetadata expected)
    {
        if (actual == null)
            return false;

        return actual.SchemaVersion == expected.SchemaVersion
            && actual.EmbeddingDimension == expected.EmbeddingDimension
            && string.Equals(actual.EmbeddingModelId, expected.EmbeddingModelId, StringComparison.Ordinal)
            && actual.VerseCount == expected.VerseCount
            && string.Equals(actual.CorpusFingerprint, expected.CorpusFingerprint, StringComparison.Ordinal);
    }

    /// <summary>
    /// Combines the embedding service's runtime type name with its dimension, so swapping the
    /// implementation class invalidates the cache even when the dimension stays the same.
    /// </summary>
    private string ResolveEmbeddingModelId()
    {
        return _embedding.GetType().FullName + "|" + _embedding.Dimension;
    }

    /// <summary>
    /// Hashes five fields per verse in list order, so reordering verses changes the fingerprint
    /// just as editing text does. The result is uppercase hex.
    /// </summary>
    private static string ComputeCorpusFingerprint(IReadOnlyList<BibleVerse> verses)
    {
        using var sha = SHA256.Create();
        foreach (var verse in verses)
        {
            HashLine(sha, verse.Reference);
            HashLine(sha, verse.Text);
            HashLine(sha, verse.BookId ?? string.Empty);
            HashLine(sha, verse.Chapter.ToString(System.Globalization.CultureInfo.InvariantCulture));
            HashLine(sha, verse.Verse.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        sha.TransformFinalBlock([], 0, 0);
        return Convert.ToHexString(sha.Hash ?? []);
    }

    private static void HashLine(HashAlgorithm sha, string value)
    {
        var bytes = Encoding.UTF8.GetBytes(value);
        sha.TransformBlock(bytes, 0, bytes.Length, null, 0);
        // A one-byte separator after each field keeps pairs such as "ab" then "c" and "a" then
        // "bc" from hashing the same.
        var separator = new byte[] { 0x1E };
        sha.TransformBlock(separator, 0, separator.Length, null, 0);
    }

    private sealed class IndexMetadata
    {
        public int SchemaVersion { get; set; }
        public string EmbeddingModelId { get; set; } = string.Empty;
        public int EmbeddingDimension { get; set; }
        public int VerseCount { get; set; }
        public string CorpusFingerprint { get; set; } = string.Empty;
        public DateTime CreatedAtUtc { get; set; }
    }

    /// <summary>
    /// Among equal scores the lower index sorts first, so trimming the last entry drops the later
    /// verse.
    /// </summary>
    private sealed class DescendingFloatComparer : IComparer<(float Score, int Index)>
    {
        /// <summary>
        /// Reverses the default order so the highest score comes first; equal scores go by index.
        /// </summary>
        public int Compare((float Score, int Index) x, (float Score, int Index) y) =>
            (y.Score, x.Index).CompareTo((x.Score, y.Index));
    }
}
