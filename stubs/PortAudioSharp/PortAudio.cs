// Stand-in for the PortAudioSharp2 binding of the PortAudio library, which is not served here.
// It has only the members the program calls. It lists one input device, a microphone that plays
// the WAV file named by the TELRIRIX_MIC_WAV environment variable (16-bit PCM, any rate, mono or
// stereo) in real time at the rate the stream asks for; without a file it records silence.
using System.Runtime.InteropServices;

namespace PortAudioSharp;

public enum SampleFormat
{
    Float32,
    Int16
}

[Flags]
public enum StreamFlags : ulong
{
    NoFlag = 0,
    ClipOff = 1
}

[Flags]
public enum StreamCallbackFlags : ulong
{
    None = 0
}

public enum StreamCallbackResult
{
    Continue,
    Complete,
    Abort
}

public struct StreamCallbackTimeInfo
{
    public double inputBufferAdcTime;
    public double currentTime;
    public double outputBufferDacTime;
}

public struct StreamParameters
{
    public int device;
    public int channelCount;
    public SampleFormat sampleFormat;
    public double suggestedLatency;
}

public struct DeviceInfo
{
    public string name;
    public int maxInputChannels;
    public double defaultLowInputLatency;
    public double defaultSampleRate;
}

public static class PortAudio
{
    public const string WavVariable = "TELRIRIX_MIC_WAV";

    private static bool _initialized;

    public static void Initialize() => _initialized = true;

    public static void Terminate() => _initialized = false;

    /// <summary>
    /// This lists a single device, index 0, whatever the machine has; PortAudio enumerates the
    /// host's real devices.
    /// </summary>
    public static int DeviceCount => EnsureInitialized(1);

    public static int DefaultInputDevice => EnsureInitialized(0);

    public static DeviceInfo GetDeviceInfo(int index)
    {
        EnsureInitialized(0);
        if (index != 0)
            throw new ArgumentOutOfRangeException(nameof(index), "No such audio device.");

        return new DeviceInfo
        {
            name = "WAV file microphone",
            maxInputChannels = 1,
            defaultLowInputLatency = 0.02,
            defaultSampleRate = 16000
        };
    }

    private static int EnsureInitialized(int value) =>
        _initialized ? value : throw new InvalidOperationException("PortAudio is not initialized.");
}

/// <summary>An input stream that calls back with the WAV file's samples as they would arrive live.</summary>
public sealed class Stream : IDisposable
{
    public delegate StreamCallbackResult Callback(
        IntPtr input,
        IntPtr output,
        uint frameCount,
        ref StreamCallbackTimeInfo timeInfo,
        StreamCallbackFlags statusFlags,
        IntPtr userData);

    private readonly StreamParameters _input;
    private readonly double _sampleRate;
    private readonly uint _framesPerBuffer;
    private readonly Callback _callback;
    private readonly IntPtr _userData;
    private readonly float[] _samples;
    private CancellationTokenSource? _cts;
    private Thread? _thread;

    public Stream(
        StreamParameters? inputParameters,
        StreamParameters? outputParameters,
        double sampleRate,
        uint framesPerBuffer,
        StreamFlags streamFlags,
        Callback callback,
        IntPtr userData)
    {
        // Only input streams open here, while PortAudio also opens output and duplex streams;
        // outputParameters and streamFlags are not used at all.
        _input = inputParameters ?? throw new ArgumentException("Only input streams are supported.", nameof(inputParameters));
        _sampleRate = sampleRate;
        _framesPerBuffer = framesPerBuffer;
        _callback = callback;
        _userData = userData;
        _samples = WavSource.Load(Environment.GetEnvironmentVariable(PortAudio.WavVariable), (int)sampleRate);
    }

    public void Start()
    {
        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        _thread = new Thread(() => Run(token)) { IsBackground = true, Name = "PortAudio stand-in" };
        _thread.Start();
    }

    public void Stop()
    {
        _cts?.Cancel();
        // Stop gives the callback thread at most two seconds to end and then returns regardless,
        // where PortAudio's stop waits until pending buffers are done.
        _thread?.Join(TimeSpan.FromSeconds(2));
        _thread = null;
    }

    public void Dispose() => Stop();

    private void Run(CancellationToken token)
    {
        var frames = (int)_framesPerBuffer;
        var bytesPerSample = _input.sampleFormat == SampleFormat.Int16 ? 2 : 4;
        var buffer = Marshal.AllocHGlobal(frames * _input.channelCount * bytesPerSample);
        var clock = System.Diagnostics.Stopwatch.StartNew();
        long position = 0;
        try
        {
            while (!token.IsCancellationRequested)
            {
                Fill(buffer, position, frames);
                // Only currentTime is set and inputBufferAdcTime stays zero, unlike PortAudio,
                // which reports when the buffer's first sample was captured.
                var timeInfo = new StreamCallbackTimeInfo { currentTime = clock.Elapsed.TotalSeconds };
                // No overflow flags are ever passed; a buffer that falls behind the clock is
                // simply delivered late, with no wait before the next one.
                var result = _callback(buffer, IntPtr.Zero, (uint)frames, ref timeInfo, StreamCallbackFlags.None, _userData);
                if (result != StreamCallbackResult.Continue)
                    return;

                position += frames;
                // Paced to the wall clock, as a microphone delivers its buffers.
                var due = TimeSpan.FromSeconds(position / _sampleRate) - clock.Elapsed;
                if (due > TimeSpan.Zero)
                    token.WaitHandle.WaitOne(due);
            }
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    private unsafe void Fill(IntPtr buffer, long position, int frames)
    {
        var channels = _input.channelCount;
        for (var i = 0; i < frames; i++)
        {
            var index = position + i;
            var sample = index < _samples.Length ? _samples[index] : 0f;
            for (var c = 0; c < channels; c++)
            {
                var slot = i * channels + c;
                if (_input.sampleFormat == SampleFormat.Int16)
                    ((short*)buffer)[slot] = (short)Math.Clamp(sample * 32767f, short.MinValue, short.MaxValue);
                else
                    ((float*)buffer)[slot] = sample;
            }
        }
    }
}

/// <summary>Reads a 16-bit PCM WAV file into mono samples at the wanted rate.</summary>
internal static class WavSource
{
    public static float[] Load(string? path, int targetRate)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return [];

        using var reader = new BinaryReader(File.OpenRead(path));
        if (new string(reader.ReadChars(4)) != "RIFF")
            throw new InvalidDataException($"{path} is not a WAV file.");
        reader.ReadInt32();
        reader.ReadChars(4);

        int channels = 1, rate = targetRate, bits = 16;
        while (reader.BaseStream.Position < reader.BaseStream.Length)
        {
            var id = new string(reader.ReadChars(4));
            var size = reader.ReadInt32();
            if (id == "fmt ")
            {
                var format = reader.ReadInt16();
                channels = reader.ReadInt16();
                rate = reader.ReadInt32();
                reader.ReadInt32();
                reader.ReadInt16();
                bits = reader.ReadInt16();
                reader.BaseStream.Seek(size - 16, SeekOrigin.Current);
                if (format != 1 || bits != 16)
                    throw new InvalidDataException($"{path} is not 16-bit PCM.");
            }
            else if (id == "data")
            {
                var frames = size / (2 * channels);
                var mono = new float[frames];
                for (var i = 0; i < frames; i++)
                {
                    var sum = 0f;
                    for (var c = 0; c < channels; c++)
                        sum += reader.ReadInt16() / 32768f;
                    mono[i] = sum / channels;
                }

                return Resample(mono, rate, targetRate);
            }
            else
            {
                reader.BaseStream.Seek(size + (size & 1), SeekOrigin.Current);
            }
        }

        return [];
    }

    private static float[] Resample(float[] input, int from, int to)
    {
        if (from == to || input.Length == 0)
            return input;

        var output = new float[(int)((long)input.Length * to / from)];
        for (var i = 0; i < output.Length; i++)
        {
            var source = (double)i * from / to;
            var left = (int)source;
            var right = Math.Min(left + 1, input.Length - 1);
            var fraction = (float)(source - left);
            output[i] = input[left] * (1 - fraction) + input[right] * fraction;
        }

        return output;
    }
}
