/*
 * Turns a stream of 16 kHz mono float audio chunks into transcript events using a local Whisper
 * model. Callers push chunks through ProcessAudioChunk into a bounded concurrent queue, and a
 * background loop started by StartAsync drains it into a rolling buffer. The loop tracks energy
 * against an adaptive noise floor, schedules partial passes on a sliding window, and schedules
 * final passes when a pause is detected or the buffer hits its cap. At most one inference runs at
 * a time; a final that arrives while one is busy is held and run afterwards. StopAsync cancels the
 * loop, waits for pending inference, then releases the model.
 */
using System.Buffers;
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TelriRix.Application.Configuration;
using TelriRix.Application.DTOs;
using TelriRix.Application.Interfaces;
using TelriRix.Domain.Entities;
using Whisper.net;

namespace TelriRix.Infrastructure.Services;

/// <summary>
/// Local STT provider backed by Whisper.net.
/// Queues audio chunks and runs inference on silence boundaries.
/// </summary>
public sealed class WhisperSttService : ISttService, IRealtimeAudioSink, IDisposable
{
    private const string LegacyModelFileName = "ggml-large-v3-turbo.bin";
    private const string BaseEnglishModelFileName = "ggml-base.en.bin";
    private const string SmallEnglishModelFileName = "ggml-small.en.bin";
    private const int SampleRate = 16000;
    /// <summary>
    /// Base RMS level below which a chunk counts as silence; the live threshold never drops under
    /// it.
    /// </summary>
    private const float SilenceThreshold = 0.01f;
    /// <summary>
    /// Partial passes are skipped when a window's RMS is below this and too few samples are voiced.
    /// </summary>
    private const float MinInferenceRms = 0.0035f;
    private const float MinVoicedRatio = 0.010f;
    /// <summary>
    /// Chunks beyond this count push out the oldest queued chunks, so a stalled loop can't grow the
    /// queue without bound.
    /// </summary>
    private const int MaxQueuedChunks = 25;
    /// <summary>
    /// 8000 samples; also the minimum buffer length for a pause-triggered or end-of-stream final.
    /// </summary>
    private const int HangoverSamples = SampleRate / 2; // 0.5s trailing buffer

    private readonly ILogger<WhisperSttService> _logger;
    private readonly SttOptions _sttOptions;
    private readonly int _windowSamples;
    private readonly int _silenceSamples;
    private readonly int _strideSamples;
    private readonly int _finalWindowSamples;
    private readonly int _maxBufferSamples;
    private readonly bool _pseudoStreamingEnabled;
    private readonly bool _emitPartials;
    private readonly object _inferenceStateLock = new();
    private readonly object _deferredFinalLock = new();
    /// <summary>
    /// Adaptive estimate of background level; starts at SilenceThreshold and is updated by an
    /// exponential moving average in ProcessLoop.
    /// </summary>
    private float _noiseFloor = SilenceThreshold;

    private WhisperFactory? _factory;
    private WhisperProcessor? _processor;
    private CancellationTokenSource? _processingCts;
    private Task? _processingTask;
    private Task? _inferenceTask;
    /// <summary>
    /// Holds only the most recent final window that arrived while inference was busy; a newer one
    /// overwrites an older one.
    /// </summary>
    private float[]? _deferredFinalAudio;
    /// <summary>
    /// Buffer length when the last partial was scheduled, used to measure how much new audio
    /// arrived since; shifted down when the buffer is trimmed at the front.
    /// </summary>
    private int _lastInferenceBufferSize;
    /// <summary>
    /// 0 or 1 gate set by Interlocked.Exchange so only one inference runs at once.
    /// </summary>
    private int _isInferencing;
    /// <summary>
    /// Counted separately from the queue so the backpressure check needs no enumeration; updated
    /// with Interlocked on both sides.
    /// </summary>
    private int _queueSize;

    // Audio queue shared between the feeding thread and the processing thread
    private readonly ConcurrentQueue<float[]> _audioQueue = new();
    private bool _isActive;
    private string _lastPartialTranscript = string.Empty;

    public event EventHandler<TranscriptSegment>? TranscriptReceived;

    public bool IsActive => _isActive;

    public WhisperSttService(
        ILogger<WhisperSttService> logger,
        IOptions<SttOptions> sttOptions)
    {
        _logger = logger;
        _sttOptions = sttOptions.Value;
        _pseudoStreamingEnabled = _sttOptions.EnablePseudoStreaming;
        _emitPartials = _sttOptions.EnableWhisperPartials;

        // Each setting is clamped to a floor. Example: WhisperWindowMs 100 gives 250 ms, i.e. 4000
        // samples; stride 1000 with window 250 gives Min 250 then Max 500, so the stride can
        // exceed the window.
        var windowMs = Math.Max(250, _sttOptions.WhisperWindowMs);
        var strideMs = Math.Max(500, Math.Min(windowMs, _sttOptions.WhisperStrideMs));
        var silenceMs = Math.Max(300, _sttOptions.WhisperSilenceMs);
        // Final window is at least the partial window, and the buffer cap at least the final
        // window, so the tail copies never ask for more than the cap.
        var finalWindowMs = Math.Max(windowMs, _sttOptions.WhisperFinalWindowMs);
        var maxBufferMs = Math.Max(finalWindowMs, _sttOptions.WhisperMaxBufferMs);

        _windowSamples = MsToSamples(windowMs);
        _strideSamples = MsToSamples(strideMs);
        _silenceSamples = MsToSamples(silenceMs);
        _finalWindowSamples = MsToSamples(finalWindowMs);
        _maxBufferSamples = MsToSamples(maxBufferMs);
    }

    public Task StartAsync(CancellationToken cancellationToken = default)
    {
        if (_isActive)
            return Task.CompletedTask;

        var modelPath = ResolveModelPath();
        if (!File.Exists(modelPath))
        {
            _logger.LogError(
                "Whisper model not found at {Path}.",
                modelPath);
            throw new FileNotFoundException(
                $"Whisper model not found at '{modelPath}'");
        }

        _factory = WhisperFactory.FromPath(modelPath);
        // Language is fixed to English and inference uses half the logical cores, with at least
        // one.
        _processor = _factory.CreateBuilder()
            .WithLanguage("en")
            .WithThreads(Math.Max(1, Environment.ProcessorCount / 2))
            .Build();

        _isActive = true;
        _lastPartialTranscript = string.Empty;
        _lastInferenceBufferSize = 0;
        // Linked to the caller's token so either the caller or StopAsync can end the loop.
        _processingCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _processingTask = Task.Run(() => ProcessLoop(_processingCts.Token), _processingCts.Token);

        _logger.LogInformation("Whisper STT started (model: {Path})", modelPath);
        return Task.CompletedTask;
    }

    public async Task StopAsync()
    {
        if (!_isActive)
            return;

        // Cleared first so ProcessAudioChunk stops enqueueing while the loop winds down.
        _isActive = false;
        _processingCts?.Cancel();

        if (_processingTask is not null)
        {
            // Awaiting the loop first lets its end-of-stream final be scheduled before the drain
            // below looks for pending inference.
            try { await _processingTask; } catch (OperationCanceledException) { }
        }

        // The processor must outlive any running inference, so it is disposed only after the
        // drain.
        await WaitForInferenceDrainAsync();

        _processor?.Dispose();
        _processor = null;
        _factory?.Dispose();
        _factory = null;
        _processingCts?.Dispose();
        _processingCts = null;

        _logger.LogInformation("Whisper STT stopped");
    }

    public Task<SpeechConfigDto> GetSpeechConfigAsync(CancellationToken cancellationToken = default)
    {
        return Task.FromResult(new SpeechConfigDto
        {
            Provider = "whisper",
            SampleRate = SampleRate
        });
    }

    public void ProcessAudioChunk(float[] samples)
    {
        if (!_isActive || samples.Length == 0)
            return;

        // Drop oldest chunk if queue is full (backpressure)
        while (Volatile.Read(ref _queueSize) >= MaxQueuedChunks && _audioQueue.TryDequeue(out _))
        {
            Interlocked.Decrement(ref _queueSize);
        }

        _audioQueue.Enqueue(samples);
        Interlocked.Increment(ref _queueSize);
    }

    private async Task ProcessLoop(CancellationToken ct)
    {
        var buffer = new List<float>(_windowSamples * 4);
        var silenceCount = 0;

        while (!ct.IsCancellationRequested)
        {
            if (_audioQueue.TryDequeue(out var chunk))
            {
                Interlocked.Decrement(ref _queueSize);
                buffer.AddRange(chunk);

                // Keeps only the newest _maxBufferSamples samples; _lastInferenceBufferSize moves
                // back by the same amount so the stride check stays relative to the current
                // contents.
                if (buffer.Count > _maxBufferSamples)
                {
                    var overflow = buffer.Count - _maxBufferSamples;
                    buffer.RemoveRange(0, overflow);
                    _lastInferenceBufferSize = Math.Max(0, _lastInferenceBufferSize - overflow);
                }

                // Compute RMS energy of this chunk
                var rms = 0f;
                for (var i = 0; i < chunk.Length; i++)
                    rms += chunk[i] * chunk[i];
                // Energy is measured per chunk, not over the whole buffer, so one loud chunk
                // resets silence tracking quickly.
                rms = MathF.Sqrt(rms / chunk.Length);

                // Noise floor: track slowly while the chunk stays near the current floor
                if (rms < _noiseFloor * 1.2f)
                    _noiseFloor = _noiseFloor * 0.98f + rms * 0.02f;

                // Threshold is 1.5 times the floor but never below 0.01; with floor 0.012 it
                // becomes 0.018.
                var dynamicThreshold = Math.Max(SilenceThreshold, _noiseFloor * 1.5f);

                if (rms < dynamicThreshold)
                {
                    // Silence is counted in samples, so the pause test in silenceMs holds for any
                    // chunk size.
                    silenceCount += chunk.Length;
                }
                else
                {
                    // Slow decay during speech so pauses don't trigger premature cut
                    silenceCount = Math.Max(0, silenceCount - HangoverSamples);
                }

                // Clamped at zero because the buffer can be cleared or trimmed after
                // _lastInferenceBufferSize was set.
                var samplesSinceLastInference = Math.Max(0, buffer.Count - _lastInferenceBufferSize);

                // A partial needs both settings on, a full window buffered and at least one stride
                // of new audio since the last scheduled partial.
                if (_pseudoStreamingEnabled && _emitPartials && buffer.Count >= _windowSamples && samplesSinceLastInference >= _strideSamples)
                {
                    // Takes window plus stride samples from the end, giving overlap with the
                    // previous partial's audio.
                    var windowLength = Math.Min(buffer.Count, _windowSamples + _strideSamples);
                    var partialWindow = CopyTail(buffer, windowLength);

                    if (TryScheduleInference(partialWindow, isFinal: false))
                    {
                        // Updated only when scheduling succeeds, so a partial rejected while
                        // inference is busy is retried on the next chunk.
                        _lastInferenceBufferSize = buffer.Count;
                    }
                }

                // Once buffered audio has enough trailing silence, run a final pass on a rolling tail.
                var hasPause = buffer.Count >= HangoverSamples && silenceCount >= _silenceSamples;
                if (hasPause)
                {
                    var finalWindow = CopyTail(buffer, Math.Min(buffer.Count, _finalWindowSamples));
                    // The buffer is cleared even if scheduling is refused, because a refused final
                    // is stored as deferred audio rather than dropped.
                    TryScheduleInference(finalWindow, isFinal: true);
                    buffer.Clear();
                    _lastInferenceBufferSize = 0;
                    silenceCount = 0;
                }

                // Hard safety valve for continuous speech; still use a tail window instead of flushing full history.
                if (buffer.Count >= _maxBufferSamples)
                {
                    var finalWindow = CopyTail(buffer, Math.Min(buffer.Count, _finalWindowSamples));
                    TryScheduleInference(finalWindow, isFinal: true);
                    buffer.Clear();
                    _lastInferenceBufferSize = 0;
                    silenceCount = 0;
                }
            }
            else
            {
                // The loop polls an empty queue every 50 ms. Cancellation during the delay ends
                // the loop, so the remaining audio below is still processed.
                try { await Task.Delay(50, ct); } catch (OperationCanceledException) { break; }
            }
        }

        // Process any remaining audio
        if (buffer.Count >= HangoverSamples)
        {
            var finalWindow = CopyTail(buffer, Math.Min(buffer.Count, _finalWindowSamples));
            TryScheduleInference(finalWindow, isFinal: true);
        }
    }

    private bool TryScheduleInference(float[] audio, bool isFinal)
    {
        // Exchange returns the previous value, so a result of 1 means another inference already
        // holds the gate.
        if (Interlocked.Exchange(ref _isInferencing, 1) == 1)
        {
            // Busy partials are dropped, busy finals are kept for later.
            if (isFinal)
            {
                lock (_deferredFinalLock)
                {
                    _deferredFinalAudio = audio;
                }
            }

            return false;
        }

        var inferenceTask = Task.Run(async () =>
        {
            try
            {
                await RunInference(audio, isFinal);
            }
            finally
            {
                // The gate is released before checking the deferred slot so the reschedule below
                // can acquire it.
                Interlocked.Exchange(ref _isInferencing, 0);

                float[]? deferredAudio;
                lock (_deferredFinalLock)
                {
                    deferredAudio = _deferredFinalAudio;
                    _deferredFinalAudio = null;
                }

                // Promote the latest pause-boundary snapshot that arrived while inference was busy.
                if (deferredAudio is not null)
                {
                    // This replaces _inferenceTask while the current task is still finishing,
                    // which the drain loop relies on to see the follow-up work.
                    TryScheduleInference(deferredAudio, isFinal: true);
                }
            }
        });

        // Only the latest task is recorded; the drain loop waits on it and then rechecks for newer
        // ones.
        lock (_inferenceStateLock)
        {
            _inferenceTask = inferenceTask;
        }

        return true;
    }

    private async Task WaitForInferenceDrainAsync()
    {
        // Loops because awaiting one task can cause a deferred final to start a new one; it ends
        // only when no task is recorded.
        while (true)
        {
            Task? pending;
            lock (_inferenceStateLock)
            {
                pending = _inferenceTask;
            }

            if (pending is null)
                break;

            try
            {
                await pending;
            }
            catch
            {
                // RunInference logs its own failures; keep drain path best-effort.
            }

            lock (_inferenceStateLock)
            {
                // Cleared only if nothing newer was recorded while awaiting; otherwise the next
                // iteration waits on the newer task.
                if (ReferenceEquals(_inferenceTask, pending))
                {
                    _inferenceTask = null;
                }
            }
        }
    }

    private async Task RunInference(float[] audio, bool isFinal)
    {
        if (_processor is null)
            return;

        // Skip inference if entire buffer is silence
        if (!isFinal && !ShouldRunInference(audio))
        {
            _logger.LogDebug("Skipping Whisper inference for near-silent buffer ({Samples} samples)", audio.Length);
            return;
        }

        try
        {
            using var stream = BuildWavStream(audio);

            if (!isFinal)
            {
                string? latestText = null;
                double? latestProbability = null;

                // Only the last non-blank segment of a partial pass is kept as the current
                // hypothesis.
                await foreach (var segment in _processor.ProcessAsync(stream))
                {
                    var text = segment.Text?.Trim();
                    if (string.IsNullOrWhiteSpace(text))
                        continue;

                    latestText = text;
                    latestProbability = segment.Probability;
                }

                if (string.IsNullOrWhiteSpace(latestText))
                    return;

                var stablePartial = StabilizePartial(_lastPartialTranscript, latestText);
                // An unchanged stabilized text raises no event, so listeners see a partial only
                // when its text changes.
                if (stablePartial == _lastPartialTranscript)
                    return;

                _lastPartialTranscript = stablePartial;

                TranscriptReceived?.Invoke(this, new TranscriptSegment
                {
                    Text = stablePartial,
                    IsFinal = false,
                    Confidence = latestProbability,
                    Timestamp = DateTime.UtcNow
                });
                return;
            }

            var emittedFinal = false;
            // Every non-blank segment of a final pass is raised as its own final event.
            await foreach (var segment in _processor.ProcessAsync(stream))
            {
                var text = segment.Text?.Trim();
                if (string.IsNullOrWhiteSpace(text))
                    continue;

                emittedFinal = true;
                TranscriptReceived?.Invoke(this, new TranscriptSegment
                {
                    Text = text,
                    IsFinal = true,
                    Confidence = segment.Probability,
                    Timestamp = DateTime.UtcNow
                });
            }

            if (!emittedFinal)
                return;

            // The partial baseline is reset only after a final with text, so the next utterance's
            // partials start fresh.
            _lastPartialTranscript = string.Empty;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Whisper inference failed");
        }
    }

    /// <summary>Wraps float32[] as WAV stream for Whisper.net (16kHz mono 16-bit PCM).</summary>
    private static MemoryStream BuildWavStream(float[] audio)
    {
        // Two bytes per 16-bit sample.
        var dataSize = audio.Length * 2;
        // The rented array may be larger than requested; only the first dataSize bytes are written
        // and copied.
        var pcmBytes = ArrayPool<byte>.Shared.Rent(dataSize);

        try
        {
            for (var i = 0; i < audio.Length; i++)
            {
                // Clamped to [-1, 1] then scaled and truncated; 0.5 becomes 16383 and -1 becomes
                // -32767.
                var sample = (short)(Math.Clamp(audio[i], -1f, 1f) * short.MaxValue);
                // Low byte first, as little-endian PCM requires.
                pcmBytes[i * 2] = (byte)(sample & 0xFF);
                pcmBytes[i * 2 + 1] = (byte)((sample >> 8) & 0xFF);
            }

            var stream = new MemoryStream(44 + dataSize);
            using var writer = new BinaryWriter(stream, System.Text.Encoding.UTF8, leaveOpen: true);

            // RIFF size counts everything after its own 8-byte header: 36 header bytes plus the
            // data.
            var fileSize = 36 + dataSize;
            writer.Write("RIFF"u8);
            writer.Write(fileSize);
            writer.Write("WAVE"u8);
            writer.Write("fmt "u8);
            // Format chunk size, PCM tag, one channel, sample rate, byte rate (32000), block align
            // and bit depth, in WAV header order.
            writer.Write(16);
            writer.Write((short)1);
            writer.Write((short)1);
            writer.Write(SampleRate);
            writer.Write(SampleRate * 2);
            writer.Write((short)2);
            writer.Write((short)16);
            writer.Write("data"u8);
            writer.Write(dataSize);
            writer.Write(pcmBytes, 0, dataSize);

            writer.Flush();
            writer.Dispose();
            // Rewound so the reader starts at the RIFF header.
            stream.Position = 0;
            return stream;
        }
        finally
        {
            // The pooled buffer can go back once its bytes are copied into the stream.
            ArrayPool<byte>.Shared.Return(pcmBytes);
        }
    }

    private static bool ShouldRunInference(float[] audio)
    {
        if (audio.Length == 0)
            return false;

        var rmsSum = 0f;
        var voicedSamples = 0;
        // A sample counts as voiced at absolute value 0.014 or more.
        var speechThreshold = SilenceThreshold * 1.4f;

        for (var i = 0; i < audio.Length; i++)
        {
            var sample = audio[i];
            var absSample = MathF.Abs(sample);
            rmsSum += sample * sample;
            if (absSample >= speechThreshold)
                voicedSamples++;
        }

        var rms = MathF.Sqrt(rmsSum / audio.Length);
        var voicedRatio = (float)voicedSamples / audio.Length;
        // Either test is enough. Example: 160 of 16000 samples above 0.014 gives ratio 0.01, which
        // passes even at low RMS.
        return rms >= MinInferenceRms || voicedRatio >= MinVoicedRatio;
    }

    private string ResolveModelPath()
    {
        // A blank setting falls back to the base English model file.
        var requestedModelFile = string.IsNullOrWhiteSpace(_sttOptions.WhisperModelFile)
            ? BaseEnglishModelFileName
            : _sttOptions.WhisperModelFile.Trim();

        // Tried in order; the requested file may also appear later in the list, which only repeats
        // a lookup.
        var candidateFiles = new[]
        {
            requestedModelFile,
            SmallEnglishModelFileName,
            BaseEnglishModelFileName,
            LegacyModelFileName
        };

        foreach (var candidateFile in candidateFiles)
        {
            var candidatePath = ResolveModelPathForFile(candidateFile);
            if (candidatePath is not null)
            {
                // Compared case-insensitively, so a differently cased name that resolves raises no
                // fallback warning.
                if (!string.Equals(candidateFile, requestedModelFile, StringComparison.OrdinalIgnoreCase))
                {
                    _logger.LogWarning(
                        "Requested Whisper model '{RequestedModel}' was not found. Falling back to '{FallbackModel}'.",
                        requestedModelFile,
                        candidateFile);
                }

                return candidatePath;
            }
        }

        // When nothing exists this returns the requested file's profile path, so StartAsync's
        // existence check fails with that path.
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ".telririx", "models", requestedModelFile);
    }

    private static string? ResolveModelPathForFile(string modelFileName)
    {
        var baseDir = AppContext.BaseDirectory;
        // Searched in order: a models folder beside the app, the app folder, then a folder under
        // the user profile.
        var candidates = new List<string>
        {
            Path.Combine(baseDir, "models", modelFileName),
            Path.Combine(baseDir, modelFileName),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".telririx", "models", modelFileName)
        };

        foreach (var candidate in candidates)
        {
            if (File.Exists(candidate))
                return candidate;
        }

        return null;
    }

    private static int MsToSamples(int milliseconds)
    {
        // Example: 300 ms is 4800 samples; results are at least 1, so a zero setting never yields
        // an empty window.
        return Math.Max(1, (int)Math.Round(milliseconds / 1000.0 * SampleRate));
    }

    private static float[] CopyTail(List<float> buffer, int length)
    {
        // Length is clamped to the buffer size so short buffers copy everything.
        var safeLength = Math.Min(length, buffer.Count);
        var tail = new float[safeLength];
        // Copies from the end, giving the most recent samples.
        buffer.CopyTo(buffer.Count - safeLength, tail, 0, safeLength);
        return tail;
    }

    private static string StabilizePartial(string previous, string current)
    {
        if (string.IsNullOrEmpty(previous))
            return current;

        // A hypothesis that extends the previous one is accepted.
        if (current.StartsWith(previous, StringComparison.OrdinalIgnoreCase))
            return current;

        // A shorter hypothesis that is a prefix of the previous one keeps the previous text.
        // Example: "hello world" then "hello" stays "hello world", and RunInference raises
        // nothing.
        if (previous.StartsWith(current, StringComparison.OrdinalIgnoreCase))
            return previous;

        // Any remaining pair yields current, so a diverging hypothesis replaces the previous text.
        for (var overlap = previous.Length; overlap > 0; overlap--)
        {
            if (current.AsSpan().StartsWith(previous.AsSpan(0, overlap), StringComparison.OrdinalIgnoreCase))
                return current;
        }

        return current;
    }

    public void Dispose()
    {
        // Releases the model and token source directly without awaiting the loop or inference;
        // StopAsync is the path that drains them first.
        _processor?.Dispose();
        _factory?.Dispose();
        _processingCts?.Dispose();
    }
}
