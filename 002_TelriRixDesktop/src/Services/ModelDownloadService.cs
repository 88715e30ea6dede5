/*
 * Fetches a fixed list of model files into a per-user models folder and reports which AI features
 * can run. GetMissingResources compares that list against files on disk. GetReadinessSnapshot
 * turns the result into per-feature flags and adds a probe for a local llama executable.
 * DownloadMissingModelsAsync streams each missing file into a ".downloading" temp file, resuming
 * with a Range request when a partial file exists, then renames it into place. Downloads run in
 * list order, stop at the first failure, and poll a shared volatile pause flag between chunks
 * while reporting per-file and aggregate byte progress.
 */
using System.Net;
using Microsoft.Extensions.Logging;

namespace TelriRix.Desktop.Services;

/// <summary>
/// Downloads AI models on first launch when they are not already present.
/// </summary>
public sealed class ModelDownloadService
{
    private readonly ILogger<ModelDownloadService> _logger;
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Root for the finished model files and their partial ".downloading" siblings, under the user
    /// profile at .telririx/models; the folder is only created when a download starts.
    /// </summary>
    private readonly string _modelsDirectory;

    /// <summary>Whether downloads are currently paused by the user.</summary>
    private volatile bool _isPaused;
    public bool IsPaused => _isPaused;
    private int _llamaRuntimeProbeLogState = -1; // -1 = unknown, 0 = missing last time, 1 = found last time.

    /// <summary>
    /// The HttpClient is created here once and reused for every request this service makes.
    /// </summary>
    public ModelDownloadService(ILogger<ModelDownloadService> logger)
    {
        _logger = logger;
        _httpClient = new HttpClient();
        _httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("VerseRelay/1.0");
        _modelsDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ".telririx", "models");
    }

    /// <summary>Resources that are required for full AI capability.</summary>
    private static readonly ResourceInfo[] RequiredResources =
    [
        new("whisper-small-en",
            "ggml-small.en.bin",
            "https://huggingface.co/ggerganov/whisper.cpp/resolve/main/ggml-small.en.bin",
            "Whisper STT model",
            ResourceGroup.Stt),
        new("embedding-model",
            "all-MiniLM-L6-v2.onnx",
            "https://huggingface.co/sentence-transformers/all-MiniLM-L6-v2/resolve/main/onnx/model.onnx",
            "Semantic embedding model",
            ResourceGroup.Embedding),
        new("embedding-vocab",
            "vocab.txt",
            "https://huggingface.co/sentence-transformers/all-MiniLM-L6-v2/resolve/main/vocab.txt",
            "Embedding tokenizer vocabulary",
            ResourceGroup.Embedding),
        new("quote-refiner-model",
            "quote-refiner-q4_k_m.gguf",
            "https://huggingface.co/bartowski/Qwen2.5-3B-Instruct-GGUF/resolve/main/Qwen2.5-3B-Instruct-Q4_K_M.gguf",
            "Local quote refinement model",
            ResourceGroup.QuoteRefinement)
    ];

    /// <summary>
    /// Id is the key GetReadinessSnapshot matches against, and FileName is the name on disk, which
    /// need not match the last URL segment. ExpectedBytes seeds the aggregate total before a
    /// response reveals the real size; no entry in RequiredResources sets it, so known totals start
    /// at zero.
    /// </summary>
    public record ResourceInfo(
        string Id,
        string FileName,
        string Url,
        string Description,
        ResourceGroup Group,
        long? ExpectedBytes = null);

    /// <summary>Returns any AI resources that are not yet downloaded.</summary>
    public IReadOnlyList<ResourceInfo> GetMissingResources()
    {
        // A resource counts as present as soon as its final file exists, whatever its size. A
        // leftover ".downloading" file does not count, so an interrupted resource stays missing
        // and is resumed by the next download.
        return RequiredResources
            .Where(r => !File.Exists(Path.Combine(_modelsDirectory, r.FileName)))
            .ToList();
    }

    public ResourceReadinessSnapshot GetReadinessSnapshot()
    {
        var missing = GetMissingResources();
        // The lookup is case-insensitive. The literal ids below must match the Ids in
        // RequiredResources: an id that never appears in the missing set always reads as ready.
        var missingIds = missing.Select(r => r.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);

        bool whisperReady = !missingIds.Contains("whisper-small-en");
        // Embedding needs both the ONNX model and its tokenizer vocabulary.
        bool embeddingReady = !missingIds.Contains("embedding-model") && !missingIds.Contains("embedding-vocab");
        bool quoteRefinerReady = !missingIds.Contains("quote-refiner-model");

        // LlamaRuntimeReady probes the disk on every call, and that probe may also write a log
        // entry when its result changes.
        return new ResourceReadinessSnapshot(
            WhisperReady: whisperReady,
            EmbeddingReady: embeddingReady,
            QuoteModelReady: quoteRefinerReady,
            LlamaRuntimeReady: IsLlamaRuntimeAvailable(),
            MissingResources: missing);
    }

    public async Task DownloadMissingModelsAsync(IProgress<ModelDownloadProgress>? progress = null, CancellationToken ct = default)
    {
        // The missing list is taken once, so files that appear or vanish during the run are not
        // re-checked.
        var missing = GetMissingResources();
        if (missing.Count == 0) return;

        Directory.CreateDirectory(_modelsDirectory);

        // Holds one known size per missing resource, starting from ExpectedBytes or 0, and is
        // filled in as each response reports its length; its sum is the aggregate total, which
        // grows as sizes are learned.
        long[] discoveredSizes = missing
            .Select(r => r.ExpectedBytes ?? 0L)
            .ToArray();
        // Counts only the bytes of finished resources, including any bytes resumed from an earlier
        // run.
        long totalDownloadedBytes = 0;

        for (int index = 0; index < missing.Count; index++)
        {
            ct.ThrowIfCancellationRequested();
            // Pause is honoured before each resource starts as well as between chunks.
            await WaitIfPausedAsync(ct);

            var resource = missing[index];
            var destPath = Path.Combine(_modelsDirectory, resource.FileName);
            var tempPath = destPath + ".downloading";
            // A partial file left by an interrupted run sets the resume offset; a 40 MB partial,
            // for example, asks for bytes from 41943040 onward.
            var existingBytes = File.Exists(tempPath) ? new FileInfo(tempPath).Length : 0L;
            long knownTotalBytes = discoveredSizes.Sum();

            progress?.Report(new ModelDownloadProgress(
                ResourceId: resource.Id,
                ResourceName: resource.Description,
                Group: resource.Group,
                CurrentResource: index + 1,
                TotalResources: missing.Count,
                ResourceFraction: 0,
                AggregateFraction: knownTotalBytes > 0 ? totalDownloadedBytes / (double)knownTotalBytes : 0,
                AggregateDownloadedBytes: totalDownloadedBytes,
                AggregateTotalBytes: knownTotalBytes,
                CurrentResourceBytesDownloaded: null,
                State: DownloadProgressState.Starting,
                IsPaused: IsPaused));

            _logger.LogInformation("Downloading {Resource} from {Url} (resume_bytes={ResumeBytes})",
                resource.FileName, resource.Url, existingBytes);

            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, resource.Url);
                if (existingBytes > 0)
                {
                    // An open-ended range ("bytes=N-") asks for everything from the offset to the
                    // end of the file.
                    request.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(existingBytes, null);
                }

                // ResponseHeadersRead returns once the headers arrive, so the body is streamed to
                // disk rather than buffered in memory.
                using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
                // A non-success status throws HttpRequestException with StatusCode set, which is
                // what makes the catch below delete the partial file.
                response.EnsureSuccessStatusCode();

                // Resume counts only when the server answers 206. A plain 200 means the full body
                // is coming, so the offset is reset and the file is opened with Create below,
                // which truncates the partial.
                bool isResuming = existingBytes > 0 && response.StatusCode == HttpStatusCode.PartialContent;
                if (existingBytes > 0 && !isResuming)
                {
                    existingBytes = 0;
                    _logger.LogInformation("Resume not supported for {Resource}; restarting download from zero", resource.FileName);
                }

                long? contentLength = response.Content.Headers.ContentLength;
                // With a 206, Content-Length covers only the remainder, so the offset is added
                // back: 40 MB on disk plus a 60 MB remainder gives 100 MB. When the length is
                // unknown, totalBytes stays null and the per-resource fraction is reported as
                // null.
                long? totalBytes = contentLength.HasValue ? contentLength.Value + existingBytes : null;
                if (totalBytes is > 0)
                {
                    discoveredSizes[index] = totalBytes.Value;
                }
                // The aggregate denominator covers only the sizes learned so far. For example,
                // after a finished 100 MB file the fraction is 1.0; once the next response reports
                // 50 MB, the total becomes 150 MB and the fraction drops to about 0.67.
                long effectiveKnownTotalBytes = discoveredSizes.Sum();

                await using var contentStream = await response.Content.ReadAsStreamAsync(ct);
                await using var fileStream = new FileStream(
                    tempPath,
                    isResuming ? FileMode.Append : FileMode.Create,
                    FileAccess.Write,
                    FileShare.None,
                    81920,
                    useAsync: true);

                // The buffer is 81920 bytes, the same size as the FileStream's own buffer.
                var buffer = new byte[81920];
                // Starting at the resume offset makes the fractions and the reported size cover
                // the whole file, not just this session's bytes.
                long bytesRead = existingBytes;

                int read;
                while ((read = await contentStream.ReadAsync(buffer, ct)) > 0)
                {
                    ct.ThrowIfCancellationRequested();
                    // The pause check sits after a chunk is read and before it is written, so the
                    // chunk already in hand is kept while paused.
                    await WaitIfPausedAsync(ct);
                    await fileStream.WriteAsync(buffer.AsMemory(0, read), ct);
                    bytesRead += read;

                    double? resourceFraction = totalBytes is > 0
                        ? bytesRead / (double)totalBytes.Value
                        : null;
                    // Aggregate progress is the bytes of finished resources plus the bytes of the
                    // resource in flight.
                    long aggregateDownloadedBytes = totalDownloadedBytes + bytesRead;
                    double aggregateFraction = effectiveKnownTotalBytes > 0
                        ? aggregateDownloadedBytes / (double)effectiveKnownTotalBytes
                        : 0;

                    progress?.Report(new ModelDownloadProgress(
                        ResourceId: resource.Id,
                        ResourceName: resource.Description,
                        Group: resource.Group,
                        CurrentResource: index + 1,
                        TotalResources: missing.Count,
                        ResourceFraction: resourceFraction,
                        AggregateFraction: aggregateFraction,
                        AggregateDownloadedBytes: aggregateDownloadedBytes,
                        AggregateTotalBytes: effectiveKnownTotalBytes,
                        CurrentResourceBytesDownloaded: FormatBytes(bytesRead),
                        State: DownloadProgressState.Downloading,
                        IsPaused: IsPaused));
                }

                File.Move(tempPath, destPath, overwrite: true);
                totalDownloadedBytes += bytesRead;
                progress?.Report(new ModelDownloadProgress(
                    ResourceId: resource.Id,
                    ResourceName: resource.Description,
                    Group: resource.Group,
                    CurrentResource: index + 1,
                    TotalResources: missing.Count,
                    ResourceFraction: 1,
                    AggregateFraction: effectiveKnownTotalBytes > 0 ? totalDownloadedBytes / (double)effectiveKnownTotalBytes : 1,
                    AggregateDownloadedBytes: totalDownloadedBytes,
                    AggregateTotalBytes: effectiveKnownTotalBytes,
                    CurrentResourceBytesDownloaded: FormatBytes(bytesRead),
                    State: DownloadProgressState.Completed,
                    IsPaused: IsPaused));
                _logger.LogInformation("Downloaded {Resource} ({Size})", resource.FileName, FormatBytes(bytesRead));
            }
            catch (OperationCanceledException)
            {
                // The partial file is kept so the next run can resume it with a Range request.
                throw;
            }
            catch (Exception ex)
            {
                // A failure status from the server removes the partial file; connection and IO
                // failures keep it for a later resume. Either way Failed is reported with the error
                // text and the exception rethrown, so later resources in the list are not attempted.
                if (ex is HttpRequestException { StatusCode: not null }) CleanupTemp(tempPath);
                _logger.LogError(ex, "Failed to download {Resource}", resource.FileName);
                progress?.Report(new ModelDownloadProgress(
                    ResourceId: resource.Id,
                    ResourceName: resource.Description,
                    Group: resource.Group,
                    CurrentResource: index + 1,
                    TotalResources: missing.Count,
                    ResourceFraction: null,
                    AggregateFraction: knownTotalBytes > 0 ? totalDownloadedBytes / (double)knownTotalBytes : 0,
                    AggregateDownloadedBytes: totalDownloadedBytes,
                    AggregateTotalBytes: knownTotalBytes,
                    CurrentResourceBytesDownloaded: null,
                    State: DownloadProgressState.Failed,
                    IsPaused: IsPaused,
                    ErrorMessage: ex.Message));
                // Rethrowing ends the loop, so the final summary report below is sent only when
                // every missing resource has completed.
                throw;
            }
        }

        // A synthetic "all" entry under the General group signals that the whole run finished;
        // AggregateFraction is fixed at 1 whatever the byte totals are.
        progress?.Report(new ModelDownloadProgress(
            ResourceId: "all",
            ResourceName: "All resources",
            Group: ResourceGroup.General,
            CurrentResource: missing.Count,
            TotalResources: missing.Count,
            ResourceFraction: 1,
            AggregateFraction: 1,
            AggregateDownloadedBytes: totalDownloadedBytes,
            AggregateTotalBytes: discoveredSizes.Sum(),
            CurrentResourceBytesDownloaded: FormatBytes(totalDownloadedBytes),
            State: DownloadProgressState.Completed,
            IsPaused: IsPaused));
    }

    /// <summary>Pauses downloads at the next safe checkpoint.</summary>
    public void PauseDownloads() => _isPaused = true;

    /// <summary>Resumes paused downloads.</summary>
    public void ResumeDownloads() => _isPaused = false;
    public string GetModelsDirectory() => _modelsDirectory;

    public bool IsLlamaRuntimeAvailable()
    {
        var baseDir = AppContext.BaseDirectory;
        // Each folder is checked for both the llama-cli name and the older main name, with ".exe"
        // added on Windows.
        var candidateNames = OperatingSystem.IsWindows()
            ? new[] { "llama-cli.exe", "main.exe" }
            : new[] { "llama-cli", "main" };

        var candidateDirs = new[]
        {
            Path.Combine(baseDir, "RuntimeAssets", "LlamaCpp"),
            Path.Combine(baseDir, "RuntimeAssets", "llama.cpp"),
            Path.Combine(baseDir, "llama")
        };

        // Paths are ordered folder by folder, with both names tried in each folder before moving
        // on; the first file that exists wins.
        var candidates = candidateDirs
            .SelectMany(dir => candidateNames.Select(name => Path.Combine(dir, name)))
            .ToList();

        foreach (var candidate in candidates)
        {
            if (File.Exists(candidate))
            {
                // Exchange returns the previous state, so the detection message is logged only
                // when the result changes. Repeated successful probes log once, and the first
                // call, starting from -1, always logs.
                if (Interlocked.Exchange(ref _llamaRuntimeProbeLogState, 1) != 1)
                {
                    _logger.LogInformation(
                        "[ModelDownload] llama runtime detected at {RuntimePath} (baseDir={BaseDir})",
                        candidate,
                        baseDir);
                }
                return true;
            }
        }

        // The same transition rule applies to the not-found warning, which lists every path tried
        // and a short summary of each folder's contents.
        if (Interlocked.Exchange(ref _llamaRuntimeProbeLogState, 0) != 0)
        {
            var dirSummaries = candidateDirs.Select(dir =>
            {
                if (!Directory.Exists(dir)) return $"{dir} (missing)";
                // The listing is capped at 12 entries so a crowded folder does not flood the
                // warning.
                var names = Directory.EnumerateFileSystemEntries(dir)
                    .Select(Path.GetFileName)
                    .Where(name => !string.IsNullOrWhiteSpace(name))
                    .Take(12)
                    .ToArray();
                return names.Length == 0 ? $"{dir} (empty)" : $"{dir} ({string.Join(", ", names)})";
            }).ToArray();

            _logger.LogWarning(
                "[ModelDownload] llama runtime not found. baseDir={BaseDir}; lookedFor={Candidates}; dirContents={DirSummaries}",
                baseDir,
                string.Join(" | ", candidates),
                string.Join(" || ", dirSummaries));
        }

        return false;
    }

    /// <summary>Waits until download is unpaused, checking cancellation.</summary>
    private async Task WaitIfPausedAsync(CancellationToken ct)
    {
        // Polls every 150 ms. A cancellation during the delay throws TaskCanceledException, which
        // the download loop's OperationCanceledException handler also catches.
        while (_isPaused)
        {
            ct.ThrowIfCancellationRequested();
            await Task.Delay(150, ct);
        }
    }

    /// <summary>
    /// Deletion errors are swallowed so that cleanup never replaces the download error being
    /// reported.
    /// </summary>
    private static void CleanupTemp(string path)
    {
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch
        {
            // Best effort cleanup.
        }
    }

    /// <summary>
    /// Uses 1024-based units with one decimal place: 1023 gives "1023 B", 1536 gives "1.5 KB" and
    /// 2621440 gives "2.5 MB". There is no GB tier, so larger sizes stay in MB.
    /// </summary>
    private static string FormatBytes(long bytes) =>
        bytes < 1024 ? $"{bytes} B" : bytes < 1024 * 1024 ? $"{bytes / 1024.0:F1} KB" : $"{bytes / (1024.0 * 1024):F1} MB";

    /// <summary>
    /// General is used only for the final "all" progress report; each resource carries its own
    /// feature group.
    /// </summary>
    public enum ResourceGroup
    {
        General,
        Stt,
        Embedding,
        QuoteRefinement
    }

    /// <summary>
    /// Failed is reported just before the exception is rethrown; Completed is used both per
    /// resource and for the final summary.
    /// </summary>
    public enum DownloadProgressState
    {
        Starting,
        Downloading,
        Completed,
        Failed
    }

    /// <summary>
    /// MissingResources is the same list GetMissingResources returned, so it reflects the disk at
    /// the moment the snapshot was taken.
    /// </summary>
    public record ResourceReadinessSnapshot(
        bool WhisperReady,
        bool EmbeddingReady,
        bool QuoteModelReady,
        bool LlamaRuntimeReady,
        IReadOnlyList<ResourceInfo> MissingResources);

    /// <summary>
    /// Progress payload for first-run model download.
    /// <para><paramref name="ResourceName"/> is the resource label (for example model name).</para>
    /// <para><paramref name="ResourceFraction"/> is null while content size is unknown.</para>
    /// <para><paramref name="AggregateDownloadedBytes"/> is expected to increase monotonically across completed+in-flight resources.</para>
    /// <para><paramref name="CurrentResourceBytesDownloaded"/> uses B/KB/MB formatting and may be null before the first chunk.</para>
    /// </summary>
    public record ModelDownloadProgress(
        string ResourceId,
        string ResourceName,
        ResourceGroup Group,
        int CurrentResource,
        int TotalResources,
        double? ResourceFraction,
        double AggregateFraction,
        long AggregateDownloadedBytes,
        long AggregateTotalBytes,
        string? CurrentResourceBytesDownloaded,
        DownloadProgressState State,
        bool IsPaused,
        string? ErrorMessage = null);
}
