/*
 * Turns text into fixed-length unit vectors by running a local ONNX transformer. EmbedAsync goes
 * through EmbedBatchAsync, which runs Embed on the thread pool. Embed first calls EnsureLoaded,
 * which loads the tokenizer and inference session once under a lock and keeps them in fields that
 * every later call shares. The texts are then tokenised, truncated and zero-padded into one batch
 * tensor and run through the model. Each output row is averaged over its real tokens and scaled to
 * length 1. Dispose releases the session.
 */
using Microsoft.Extensions.Logging;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using Microsoft.ML.Tokenizers;
using TelriRix.Application.Interfaces;

namespace TelriRix.Infrastructure.Services;

/// <summary>
/// Sentence embeddings from the all-MiniLM-L6-v2 ONNX model (384 dimensions) with its WordPiece
/// vocabulary, both from the models folder: the token vectors are mean-pooled over the attention
/// mask and L2-normalised. The model loads on first use; without it every call throws, so the
/// verse search stays on its keyword path.
/// </summary>
public sealed class OnnxEmbeddingService : ITextEmbeddingService, IDisposable
{
    public const string ModelFileName = "all-MiniLM-L6-v2.onnx";
    public const string VocabFileName = "vocab.txt";
    /// <summary>
    /// Per-text token cap applied by Truncate: a 300-id input keeps its first 255 ids plus its last
    /// id, giving 256.
    /// </summary>
    private const int MaxTokens = 256;

    private readonly ILogger<OnnxEmbeddingService> _logger;
    /// <summary>
    /// Serialises the one-time load so that concurrent first calls do not each build a session.
    /// </summary>
    private readonly object _loadLock = new();
    /// <summary>
    /// _session and _tokenizer stay null until a load succeeds. EnsureLoaded needs both to be set,
    /// so if the session constructor throws after the tokenizer is set, the next call tries again.
    /// </summary>
    private InferenceSession? _session;
    private BertTokenizer? _tokenizer;

    public OnnxEmbeddingService(ILogger<OnnxEmbeddingService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Fixed at 384 and used as the size of the last axis when Embed reads the model output, so it
    /// must equal the model's hidden size.
    /// </summary>
    public int Dimension => 384;

    /// <summary>
    /// A single text is embedded as a batch of one, and element 0 is returned.
    /// </summary>
    public async Task<float[]> EmbedAsync(string text, CancellationToken ct = default) =>
        (await EmbedBatchAsync([text], ct))[0];

    public Task<IReadOnlyList<float[]>> EmbedBatchAsync(IReadOnlyList<string> texts, CancellationToken ct = default)
    {
        // An empty batch returns at once without loading the model, so it does not throw when the
        // model files are absent; Embed would also fail on Max over an empty list.
        if (texts.Count == 0)
            return Task.FromResult<IReadOnlyList<float[]>>([]);

        // The token only stops the work if it is cancelled before the task starts; once Embed
        // runs, it runs to the end.
        return Task.Run<IReadOnlyList<float[]>>(() => Embed(texts), ct);
    }

    private float[][] Embed(IReadOnlyList<string> texts)
    {
        var (session, tokenizer) = EnsureLoaded();

        // A null text is encoded as the empty string, and each id list is cut to MaxTokens.
        var encoded = texts.Select(t => Truncate(tokenizer.EncodeToIds(t ?? string.Empty))).ToList();
        var batch = encoded.Count;
        // Every row is padded to the longest sequence. For lengths 5 and 8 the tensors are 2×8,
        // and row 0 keeps ids 0 and attention 0 at positions 5 to 7.
        var length = encoded.Max(ids => ids.Count);
        var inputIds = new DenseTensor<long>([batch, length]);
        var attention = new DenseTensor<long>([batch, length]);
        // Left all zeros, so every token belongs to the first segment.
        var tokenTypes = new DenseTensor<long>([batch, length]);
        for (var b = 0; b < batch; b++)
        {
            for (var i = 0; i < encoded[b].Count; i++)
            {
                inputIds[b, i] = encoded[b][i];
                attention[b, i] = 1;
            }
        }

        var inputs = new List<NamedOnnxValue>();
        // Only the inputs the model declares are fed, matched by name; a model without
        // token_type_ids still works, and any other input name throws.
        foreach (var name in session.InputMetadata.Keys)
        {
            var tensor = name switch
            {
                "input_ids" => inputIds,
                "attention_mask" => attention,
                "token_type_ids" => tokenTypes,
                _ => throw new InvalidOperationException($"Unexpected embedding model input '{name}'.")
            };
            inputs.Add(NamedOnnxValue.CreateFromTensor(name, tensor));
        }

        using var results = session.Run(inputs);
        // The first output is read as hidden states shaped [batch, length, Dimension].
        var hidden = results.First().AsTensor<float>();
        var vectors = new float[batch][];
        for (var b = 0; b < batch; b++)
        {
            var vector = new float[Dimension];
            // Only the row's real tokens are summed, so padding is left out of the mean exactly as
            // the attention mask would leave it out.
            var count = encoded[b].Count;
            for (var i = 0; i < count; i++)
            {
                for (var d = 0; d < Dimension; d++)
                    vector[d] += hidden[b, i, d];
            }

            var norm = 0f;
            for (var d = 0; d < Dimension; d++)
            {
                vector[d] /= count;
                norm += vector[d] * vector[d];
            }

            // The vector is divided by its Euclidean length; a mean of (3, 4) has norm 5 and
            // becomes (0.6, 0.8). An all-zero vector is left as it is, which avoids dividing by
            // zero.
            norm = MathF.Sqrt(norm);
            if (norm > 0)
            {
                for (var d = 0; d < Dimension; d++)
                    vector[d] /= norm;
            }

            vectors[b] = vector;
        }

        return vectors;
    }

    /// <summary>Keeps the first tokens and the closing [SEP] of an input longer than the model takes.</summary>
    private static IReadOnlyList<int> Truncate(IReadOnlyList<int> ids) =>
        ids.Count <= MaxTokens ? ids : [.. ids.Take(MaxTokens - 1), ids[^1]];

    private (InferenceSession Session, BertTokenizer Tokenizer) EnsureLoaded()
    {
        lock (_loadLock)
        {
            if (_session is not null && _tokenizer is not null)
                return (_session, _tokenizer);

            // If neither folder holds both files, this throws and the fields stay null, so every
            // call searches the folders again and throws again.
            var folder = FindModelFolder()
                ?? throw new InvalidOperationException(
                    $"Embedding model not found: {ModelFileName} and {VocabFileName} are not in any models folder.");

            _tokenizer = BertTokenizer.Create(Path.Combine(folder, VocabFileName));
            _session = new InferenceSession(Path.Combine(folder, ModelFileName));
            _logger.LogInformation("Embedding model loaded from {Folder}", folder);
            return (_session, _tokenizer);
        }
    }

    /// <summary>
    /// Looks in the app's own models folder first, then in the models folder under the user
    /// profile. The first folder holding both files wins, so the model and vocabulary always come
    /// from the same folder.
    /// </summary>
    private static string? FindModelFolder()
    {
        string[] folders =
        [
            Path.Combine(AppContext.BaseDirectory, "models"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".telririx", "models")
        ];
        return folders.FirstOrDefault(f =>
            File.Exists(Path.Combine(f, ModelFileName)) && File.Exists(Path.Combine(f, VocabFileName)));
    }

    public void Dispose() => _session?.Dispose();
}
