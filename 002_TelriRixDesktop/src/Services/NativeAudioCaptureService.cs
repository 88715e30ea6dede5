/*
 * Captures mono 16 kHz audio through PortAudio and hands each callback's samples, as floats, to an
 * injected real-time audio sink. Static helpers list input devices and turn "pa:N" ids back into
 * PortAudio indices. Start picks a usable device and opens a callback stream, and Stop tears it
 * down. The callback runs on the audio thread: it converts the samples, updates a peak level meter
 * and forwards the chunk unless the feed is muted. PortAudio initialisation is process-wide state
 * kept behind one shared lock, and Dispose terminates it.
 */
using PortAudioSharp;
using Microsoft.Extensions.Logging;
using TelriRix.Application.Interfaces;

namespace TelriRix.Desktop.Services;

/// <summary>
/// Id is "pa:" plus the PortAudio index, e.g. "pa:3" for index 3, which is the form
/// ResolveDeviceIndex parses back.
/// </summary>
public sealed record AudioInputDeviceDescriptor(
    string Id,
    string Name,
    int DeviceIndex,
    bool IsDefault
);

/// <summary>
/// PortAudio-based audio capture for low-latency audio pipeline.
/// </summary>
public sealed class NativeAudioCaptureService : IDisposable
{
    private readonly ILogger<NativeAudioCaptureService> _logger;
    private readonly IRealtimeAudioSink _audioSink;
    /// <summary>
    /// Null while not capturing; Stop disposes and clears it.
    /// </summary>
    private global::PortAudioSharp.Stream? _stream;
    private bool _isCapturing;

    // Target audio settings - 16kHz mono
    private const int TargetSampleRate = 16000;
    private const int TargetChannels = 1;
    /// <summary>
    /// 800 frames / 16000 Hz = 0.05 s. With one channel, each buffer holds exactly frameCount
    /// samples, which the callback relies on by using frameCount as the sample count.
    /// </summary>
    private const int FramesPerBuffer = 800; // ~50ms at 16kHz; matches 50ms chunk

    /// <summary>
    /// The PortAudio lifecycle flags are static because initialisation applies to the whole
    /// process; they are read and written only under this lock.
    /// </summary>
    private static readonly object PortAudioGate = new();
    private static bool _paInitialized;
    private static bool _paTerminated;

    /// <summary>
    /// Written on one thread and read on another without locking: the level is set by the audio
    /// callback, and the mute flag is set by callers.
    /// </summary>
    private volatile float _audioLevel;
    private volatile bool _muteFeed;
    private int _currentDeviceIndex = -1;
    private SampleFormat _captureSampleFormat = SampleFormat.Float32;
    /// <summary>
    /// Scratch array for the Int16 path, kept between callbacks and reallocated only when the frame
    /// count changes.
    /// </summary>
    private short[] _int16Buffer = Array.Empty<short>();
    private long _forwardedPacketCount;

    public bool IsCapturing => _isCapturing;
    public float AudioLevel => _audioLevel;
    public long ForwardedPacketCount => Interlocked.Read(ref _forwardedPacketCount);
    public bool IsUsingInt16CaptureFallback => _captureSampleFormat == SampleFormat.Int16;

    public void ResetForwardedPacketCount()
    {
        Interlocked.Exchange(ref _forwardedPacketCount, 0);
    }

    /// <summary>
    /// Returns false if Int16 is already selected. Otherwise it switches the format and, if a
    /// stream is running, restarts it so the new format takes effect, restoring the previous feed
    /// setting.
    /// </summary>
    public bool TryEnableInt16CaptureFallback()
    {
        if (_captureSampleFormat == SampleFormat.Int16)
        {
            return false;
        }

        _captureSampleFormat = SampleFormat.Int16;
        _logger.LogWarning("Audio capture fallback enabled: switching sample format to Int16.");

        if (!_isCapturing)
        {
            return true;
        }

        var deviceIndex = _currentDeviceIndex;
        var wasFeedEnabled = !_muteFeed;
        Stop();
        // Start re-resolves the index, so if the device has gone away the restart falls back to
        // the default input.
        Start(deviceIndex);
        SetFeedEnabled(wasFeedEnabled);
        return true;
    }

    /// <summary>
    /// When disabled, capture hardware still runs (for metering) but chunks are not forwarded to the audio sink.
    /// </summary>
    public void SetFeedEnabled(bool enabled)
    {
        _muteFeed = !enabled;
    }

    /// <summary>
    /// Does nothing once initialised. Clearing _paTerminated lets PortAudio be initialised again
    /// after an earlier Dispose terminated it.
    /// </summary>
    private static void EnsurePortAudioInitialized()
    {
        lock (PortAudioGate)
        {
            if (_paInitialized)
                return;

            PortAudio.Initialize();
            _paInitialized = true;
            _paTerminated = false;
        }
    }

    public static IReadOnlyList<AudioInputDeviceDescriptor> GetInputDevices()
    {
        EnsurePortAudioInitialized();

        var devices = new List<AudioInputDeviceDescriptor>();
        var defaultInput = PortAudio.DefaultInputDevice;
        var count = PortAudio.DeviceCount;

        for (var i = 0; i < count; i++)
        {
            var info = PortAudio.GetDeviceInfo(i);
            // Output-only devices are skipped; only devices with at least one input channel are
            // listed.
            if (info.maxInputChannels <= 0)
                continue;

            var isDefault = i == defaultInput;
            var displayName = isDefault
                ? $"{info.name} (Default)"
                : info.name;

            devices.Add(new AudioInputDeviceDescriptor(
                Id: $"pa:{i}",
                Name: displayName,
                DeviceIndex: i,
                IsDefault: isDefault));
        }

        return devices;
    }

    /// <summary>
    /// Returns -1 for null or blank ids, a missing "pa:" prefix (matched case-insensitively) or an
    /// unparsable remainder, e.g. "PA:2" gives 2 and "pa:x" gives -1. Start treats any negative
    /// result as "use the default input".
    /// </summary>
    public static int ResolveDeviceIndex(string? deviceId)
    {
        if (string.IsNullOrWhiteSpace(deviceId))
            return -1;

        if (!deviceId.StartsWith("pa:", StringComparison.OrdinalIgnoreCase))
            return -1;

        return int.TryParse(deviceId[3..], out var index) ? index : -1;
    }

    public NativeAudioCaptureService(ILogger<NativeAudioCaptureService> logger, IRealtimeAudioSink audioSink)
    {
        _logger = logger;
        _audioSink = audioSink;
    }

    /// <summary>
    /// Start audio capture via PortAudio.
    /// </summary>
    public void Start(int deviceIndex = -1)
    {
        // A second Start while running is ignored, even with a different device index.
        if (_isCapturing) return;

        EnsurePortAudioInitialized();

        var resolvedDeviceIndex = ResolvePreferredInputDevice(deviceIndex);
        // Reached only when no device reports any input channels.
        if (resolvedDeviceIndex < 0)
            throw new InvalidOperationException("No audio input device found.");

        var deviceInfo = PortAudio.GetDeviceInfo(resolvedDeviceIndex);
        _logger.LogInformation("Using input device: {Name} (index {Index})",
            deviceInfo.name, resolvedDeviceIndex);
        _currentDeviceIndex = resolvedDeviceIndex;

        var inputParameters = new StreamParameters
        {
            device = resolvedDeviceIndex,
            channelCount = TargetChannels,
            sampleFormat = _captureSampleFormat,
            suggestedLatency = deviceInfo.defaultLowInputLatency
        };

        _stream = new global::PortAudioSharp.Stream(
            inputParameters: inputParameters,
            outputParameters: null,
            sampleRate: TargetSampleRate,
            framesPerBuffer: (uint)FramesPerBuffer,
            streamFlags: StreamFlags.ClipOff,
            callback: AudioCallback,
            userData: IntPtr.Zero);

        _stream.Start();
        // Set only after the stream starts. The callback checks this flag, so any callback that
        // runs before it is set returns without processing.
        _isCapturing = true;

        _logger.LogInformation("Audio capture started via PortAudio ({SampleRate} Hz, {Channels} ch, {SampleFormat})",
            TargetSampleRate,
            TargetChannels,
            _captureSampleFormat);
    }

    /// <summary>
    /// Tries, in order: the requested index if it is a valid input device, then the system default,
    /// then the lowest-numbered input device, otherwise -1. For example, requesting 7 on a system
    /// with 5 devices logs a warning and falls back to the default.
    /// </summary>
    private int ResolvePreferredInputDevice(int requestedIndex)
    {
        var defaultInput = PortAudio.DefaultInputDevice;
        var deviceCount = PortAudio.DeviceCount;

        bool IsInputDevice(int index)
        {
            if (index < 0 || index >= deviceCount) return false;
            try
            {
                var info = PortAudio.GetDeviceInfo(index);
                return info.maxInputChannels > 0;
            }
            catch
            {
                return false;
            }
        }

        // Prefer explicitly selected mic index when valid.
        if (requestedIndex >= 0 && IsInputDevice(requestedIndex))
            return requestedIndex;

        if (requestedIndex >= 0)
        {
            _logger.LogWarning(
                "Requested audio input index {RequestedIndex} is unavailable. Falling back to system default input.",
                requestedIndex);
        }

        // Default system input.
        if (IsInputDevice(defaultInput))
            return defaultInput;

        // Last fallback: first available input device.
        for (int i = 0; i < deviceCount; i++)
        {
            if (IsInputDevice(i))
                return i;
        }

        return -1;
    }

    /// <summary>
    /// Stop audio capture.
    /// </summary>
    public void Stop()
    {
        if (!_isCapturing) return;

        // Cleared first so that callbacks still in flight return early instead of forwarding audio
        // during teardown.
        _isCapturing = false;

        if (_stream != null)
        {
            try
            {
                _stream.Stop();
            }
            catch
            {
                // Ignore stop errors during shutdown.
            }

            try
            {
                _stream.Dispose();
            }
            catch
            {
                // Ignore dispose errors during shutdown.
            }

            _stream = null;
        }

        _logger.LogInformation("Audio capture stopped");
    }

    /// <summary>
    /// PortAudio callback — called on a high-priority audio thread.
    /// Reads samples as float, updates the input level and forwards the chunk to the audio sink.
    /// </summary>
    private StreamCallbackResult AudioCallback(
        IntPtr input,
        IntPtr output,
        uint frameCount,
        ref StreamCallbackTimeInfo timeInfo,
        StreamCallbackFlags statusFlags,
        IntPtr userData)
    {
        // Even this early exit returns Continue, so the stream keeps running.
        if (!_isCapturing || input == IntPtr.Zero || frameCount == 0)
            return StreamCallbackResult.Continue;

        var sampleCount = (int)frameCount;
        // A new array is allocated on every callback, so the array passed to the sink is never
        // reused by this class.
        var floatBuffer = new float[sampleCount];
        ReadSamplesIntoBuffer(input, sampleCount, floatBuffer);

        // Compute peak amplitude
        float peak = 0;
        for (int i = 0; i < sampleCount; i++)
        {
            var sample = floatBuffer[i];
            if (!float.IsFinite(sample))
            {
                sample = 0f;
            }

            var abs = MathF.Abs(sample);
            if (abs > peak) peak = abs;
        }
        // The level is the largest absolute sample, clamped to [0, 1]; e.g. an Int16 sample of
        // -16384 becomes -0.5, giving a level of 0.5.
        _audioLevel = Math.Clamp(peak, 0f, 1f);

        // Metering runs even when muted; muting only skips forwarding and counting.
        if (_muteFeed)
            return StreamCallbackResult.Continue;

        _audioSink.ProcessAudioChunk(floatBuffer);
        Interlocked.Increment(ref _forwardedPacketCount);

        return StreamCallbackResult.Continue;
    }

    private void ReadSamplesIntoBuffer(IntPtr input, int sampleCount, float[] target)
    {
        if (_captureSampleFormat == SampleFormat.Int16)
        {
            var int16Buffer = GetOrResizeInt16Buffer(sampleCount);
            System.Runtime.InteropServices.Marshal.Copy(input, int16Buffer, 0, sampleCount);

            for (var i = 0; i < sampleCount; i++)
            {
                // Dividing by 32768 maps -32768..32767 onto -1.0..about 0.99997.
                target[i] = int16Buffer[i] / 32768f;
            }
            return;
        }

        // The Float32 path copies straight into the target array with no scaling.
        System.Runtime.InteropServices.Marshal.Copy(input, target, 0, sampleCount);

        // Guard against invalid float samples.
        for (var i = 0; i < sampleCount; i++)
        {
            if (!float.IsFinite(target[i]))
            {
                target[i] = 0f;
            }
        }
    }

    private short[] GetOrResizeInt16Buffer(int sampleCount)
    {
        // Matched on exact length, so any change in frameCount causes a reallocation.
        if (_int16Buffer.Length == sampleCount)
            return _int16Buffer;

        _int16Buffer = new short[sampleCount];
        return _int16Buffer;
    }

    /// <summary>
    /// Terminating PortAudio affects the whole process, including other instances, until
    /// EnsurePortAudioInitialized runs again. If termination throws, the error is swallowed and the
    /// flags stay marked as initialised.
    /// </summary>
    public void Dispose()
    {
        Stop();

        lock (PortAudioGate)
        {
            if (!_paInitialized || _paTerminated)
                return;

            try
            {
                PortAudio.Terminate();
                _paTerminated = true;
                _paInitialized = false;
            }
            catch
            {
                // Ignore termination exceptions during shutdown.
            }
        }
    }
}
