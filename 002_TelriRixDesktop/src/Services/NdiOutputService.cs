/*
 * Streams a rendered Avalonia visual as NDI video through the native NDI library, which is loaded
 * by a resolver that tries per-platform library names and, on macOS, installed file paths.
 * TryInitialize must succeed before StartCapture can create a sender and launch a background loop.
 * That loop snapshots the visual on the UI thread, keeps the last frame and sends it at the
 * configured frame rate until StopCaptureAsync cancels it. Stage updates from IStageSync mark the
 * frame stale so the loop redraws; between updates the cached pixels are resent. Dispose stops
 * capture and then shuts the runtime down.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Microsoft.Extensions.Logging;
using TelriRix.Application.Configuration;
using TelriRix.Application.Interfaces;

namespace TelriRix.Desktop.Services;

public sealed class NdiOutputService : IDisposable
{
    private const int FOURCC_BGRA = 0x41524742; // 'BGRA'
    private const int FOURCC_BGRX = 0x58524742; // 'BGRX'
    private const int FRAME_FORMAT_PROGRESSIVE = 1;
    private const long NDI_TIMECODE_SYNTHESIZE = unchecked((long)0x8000000000000000UL);

    [DllImport("ndi", EntryPoint = "NDIlib_initialize")]
    private static extern bool NdiInitialize();

    [DllImport("ndi", EntryPoint = "NDIlib_send_create")]
    private static extern IntPtr NdiSendCreateInstance(ref NdiSendCreate settings);

    [DllImport("ndi", EntryPoint = "NDIlib_send_send_video_v2")]
    private static extern void NdiSendVideo(IntPtr instance, ref NdiVideoFrame frame);

    [DllImport("ndi", EntryPoint = "NDIlib_send_destroy")]
    private static extern void NdiSendDestroy(IntPtr instance);

    [DllImport("ndi", EntryPoint = "NDIlib_destroy")]
    private static extern void NdiDestroy();

    /// <summary>
    /// Static because the resolver is set per assembly, and the runtime rejects a second resolver
    /// for the same assembly; the flag keeps later instances from calling SetDllImportResolver
    /// again.
    /// </summary>
    private static bool _resolverRegistered;
    private readonly ILogger<NdiOutputService> _logger;
    private readonly IStageSync _stageSync;

    private IntPtr _sendInstance;
    /// <summary>
    /// Defaults used when StartCapture first gets no options. Each call that passes options
    /// replaces them, so a later null reuses whichever options were last passed.
    /// </summary>
    private NdiOutputOptions _activeOptions = new(AppConstants.StageDisplayName, 1920, 1080, 30000, 1001, false);
    private bool _ndiInitialized;
    private bool _isRunning;
    /// <summary>
    /// Volatile because the stage-update handler writes these on the event's thread while the
    /// render loop reads them. _frameStale starts true so the first pass of a loop renders.
    /// </summary>
    private volatile bool _frameStale = true;
    private volatile int _pendingRefreshFrames;
    private CancellationTokenSource? _cts;
    private Task? _renderLoop;
    /// <summary>
    /// Last captured pixels, resent on each tick that needs no redraw. It refers to the loop's
    /// reusable array, so each redraw overwrites it in place.
    /// </summary>
    private byte[]? _cachedFrame;
    /// <summary>
    /// Scratch copy for opaque mode; it is kept across captures and regrown only when a larger
    /// frame needs it.
    /// </summary>
    private byte[]? _opaqueFrame;

    /// <summary>
    /// True only after the native initializer returned true; Dispose resets it.
    /// </summary>
    public bool IsAvailable { get; private set; }
    public bool IsRunning => _isRunning;

    public NdiOutputService(ILogger<NdiOutputService> logger, IStageSync stageSync)
    {
        _logger = logger;
        _stageSync = stageSync;
        // Dispose removes this handler; without that, the IStageSync event would keep this
        // instance reachable.
        _stageSync.StageUpdateReceived += OnStageUpdate;
        RegisterResolver();
    }

    /// <summary>
    /// The JSON payload is ignored, and any update only forces redraws. Raising the pending count
    /// to at least 4 makes the loop render on its next four passes even with no animation: pending
    /// 0 becomes 4, while pending 6 stays 6.
    /// </summary>
    private void OnStageUpdate(string json)
    {
        _frameStale = true;
        _pendingRefreshFrames = Math.Max(_pendingRefreshFrames, 4);
    }

    private static void RegisterResolver()
    {
        if (_resolverRegistered) return;
        _resolverRegistered = true;

        // Maps the DllImport name "ndi" to a platform library. Returning IntPtr.Zero hands
        // resolution back to default probing, and if that also fails, TryInitialize sees a
        // DllNotFoundException.
        NativeLibrary.SetDllImportResolver(typeof(NdiOutputService).Assembly, (name, assembly, searchPath) =>
        {
            if (name != "ndi")
                return IntPtr.Zero;

            // Windows tries only the 64-bit library name.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                if (NativeLibrary.TryLoad("Processing.NDI.Lib.x64", assembly, searchPath, out var h))
                    return h;
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                // Plain names first — bundled runtime or previously resolved binary; CWD (often "/") must not shadow /Library paths.
                foreach (var libName in new[] { "libndi", "libndi.dylib", "libndi.6.dylib", "libndi_advanced", "libndi_advanced.dylib" })
                {
                    if (NativeLibrary.TryLoad(libName, assembly, searchPath, out var h))
                        return h;
                }

                // Absolute paths are tried only after every plain name has failed, in the order
                // GetMacNdiCandidatePaths returns them.
                foreach (var fullPath in GetMacNdiCandidatePaths())
                {
                    if (NativeLibrary.TryLoad(fullPath, out var h))
                        return h;
                }
            }
            else
            {
                // Other platforms try the versioned .so name first, then the generic name.
                if (NativeLibrary.TryLoad("libndi.so.5", assembly, searchPath, out var h))
                    return h;
                if (NativeLibrary.TryLoad("libndi", assembly, searchPath, out h))
                    return h;
            }

            return IntPtr.Zero;
        });
    }

    /// <summary>
    /// Builds an ordered list of macOS library files that exist. Fixed locations come first, then
    /// each NDI*.app bundle directly under /Applications, adding its advanced library before its
    /// core one. Distinct drops case-insensitive repeats, such as fixed app paths found again by
    /// the scan, and keeps the first occurrence.
    /// </summary>
    private static IEnumerable<string> GetMacNdiCandidatePaths()
    {
        var paths = new List<string>();
        foreach (var path in new[]
                 {
                     "/Library/NDI SDK for Apple/lib/macOS/libndi.dylib",
                     "/Library/NDI SDK for Apple/lib/macOS/libndi.6.dylib",
                     "/usr/local/lib/libndi.dylib",
                     "/opt/homebrew/lib/libndi.dylib",
                     "/Applications/NDI Video Monitor.app/Contents/Frameworks/libndi_advanced.dylib",
                     "/Applications/NDI Discovery.app/Contents/Frameworks/libndi_advanced.dylib",
                     "/Applications/NDI Virtual Input.app/Contents/Frameworks/libndi_advanced.dylib",
                     "/Applications/NDI Access Manager.app/Contents/Frameworks/libndi_advanced.dylib",
                 })
        {
            if (File.Exists(path))
                paths.Add(path);
        }

        try
        {
            if (!Directory.Exists("/Applications"))
                return paths;

            foreach (var appDir in Directory.EnumerateDirectories("/Applications", "NDI*.app", SearchOption.TopDirectoryOnly))
            {
                var frameworks = Path.Combine(appDir, "Contents", "Frameworks");
                var advanced = Path.Combine(frameworks, "libndi_advanced.dylib");
                if (File.Exists(advanced))
                    paths.Add(advanced);
                var core = Path.Combine(frameworks, "libndi.dylib");
                if (File.Exists(core))
                    paths.Add(core);
            }
        }
        catch
        {
            // ignore enumeration failures (sandbox / permissions)
        }

        return paths.Distinct(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Once initialization has succeeded, later calls return true at once without calling the
    /// native initializer again. Failures leave IsAvailable false and are logged rather than
    /// thrown, so callers only check the result and may retry.
    /// </summary>
    public bool TryInitialize()
    {
        if (IsAvailable)
            return true;

        try
        {
            _ndiInitialized = NdiInitialize();
            IsAvailable = _ndiInitialized;
            if (_ndiInitialized)
            {
                _logger.LogInformation("NDI runtime initialized");
            }
            else
            {
                _logger.LogWarning("NDI initialization returned false");
            }
        }
        catch (DllNotFoundException)
        {
            // Reached when both the resolver and default probing fail. On macOS the log lists the
            // candidate files that exist; an empty list means none were found.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                var candidates = GetMacNdiCandidatePaths().ToArray();
                _logger.LogWarning("NDI runtime library not found on macOS. candidateCount={CandidateCount} candidates={Candidates}",
                    candidates.Length,
                    string.Join(" | ", candidates));
            }
            _logger.LogInformation("NDI runtime not installed — NDI output unavailable");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to initialize NDI");
        }

        return IsAvailable;
    }

    /// <summary>
    /// Does nothing unless the runtime is available and no capture is running, so a second call
    /// while running is ignored; StartOrSwitchCaptureAsync is the way to change options. If sender
    /// creation fails, an error is logged and the service stays not running.
    /// </summary>
    public void StartCapture(Avalonia.Visual stageVisual, NdiOutputOptions? options = null)
    {
        if (!IsAvailable || _isRunning)
            return;

        _activeOptions = options ?? _activeOptions;
        var name = string.IsNullOrWhiteSpace(_activeOptions.StreamName)
            ? AppConstants.StageDisplayName
            : _activeOptions.StreamName.Trim();

        // The stream name goes to the native call as an unmanaged ANSI string, and the finally
        // frees it whether or not sender creation throws.
        var nameBytes = Marshal.StringToHGlobalAnsi(name);
        try
        {
            var sendCreate = new NdiSendCreate
            {
                NdiName = nameBytes,
                Groups = IntPtr.Zero,
                ClockVideo = true,
                ClockAudio = false
            };
            _sendInstance = NdiSendCreateInstance(ref sendCreate);
        }
        finally
        {
            Marshal.FreeHGlobal(nameBytes);
        }

        if (_sendInstance == IntPtr.Zero)
        {
            _logger.LogError("Failed to create NDI sender");
            return;
        }

        // With stale set and four refresh frames owed, the new loop renders on its first four
        // passes before it falls back to resending the cached frame.
        _isRunning = true;
        _frameStale = true;
        _pendingRefreshFrames = 4;
        _cts = new CancellationTokenSource();
        // Option values are passed as arguments, so later changes to _activeOptions cannot affect
        // a running loop. The returned task is kept for StopCaptureAsync to await rather than
        // awaited here.
        _renderLoop = RenderLoopAsync(
            stageVisual,
            _activeOptions.Width,
            _activeOptions.Height,
            _activeOptions.FrameRateNumerator,
            _activeOptions.FrameRateDenominator,
            _activeOptions.TransparentEnabled,
            _cts.Token);

        _logger.LogInformation(
            "NDI capture started — '{NdiStreamName}' ({Width}x{Height}) fps={FpsN}/{FpsD} transparent={Transparent}",
            name,
            _activeOptions.Width,
            _activeOptions.Height,
            _activeOptions.FrameRateNumerator,
            _activeOptions.FrameRateDenominator,
            _activeOptions.TransparentEnabled);
    }

    /// <summary>
    /// Stops any running capture and waits for its loop before starting again, because StartCapture
    /// ignores calls while running.
    /// </summary>
    public async Task StartOrSwitchCaptureAsync(Avalonia.Visual stageVisual, NdiOutputOptions? options = null)
    {
        if (!IsAvailable) return;
        if (_isRunning)
            await StopCaptureAsync();
        StartCapture(stageVisual, options);
    }

    /// <summary>
    /// Order matters here: the loop is cancelled and awaited before the sender is destroyed, so no
    /// frame is sent to a destroyed instance. Clearing _isRunning first also lets StartCapture run
    /// again afterwards.
    /// </summary>
    public async Task StopCaptureAsync()
    {
        if (!_isRunning) return;

        _isRunning = false;
        _cts?.Cancel();
        if (_renderLoop != null)
        {
            try { await _renderLoop; } catch (OperationCanceledException) { }
        }

        if (_sendInstance != IntPtr.Zero)
        {
            NdiSendDestroy(_sendInstance);
            _sendInstance = IntPtr.Zero;
        }

        // Drops the reference to the finished loop's pixel array.
        _cachedFrame = null;
        _logger.LogInformation("NDI capture stopped");
    }

    /// <summary>
    /// Runs until cancelled, one pass per tick: it redraws when the frame is stale, animating or
    /// owed refresh frames, then sends whatever frame is cached. Width and height fix the unmanaged
    /// send buffer for the loop's whole life; for example, 1920x1080 gives a stride of 7680 bytes
    /// and 8,294,400 bytes in total.
    /// </summary>
    private async Task RenderLoopAsync(
        Avalonia.Visual stageVisual,
        int width,
        int height,
        int frameRateNumerator,
        int frameRateDenominator,
        bool transparentEnabled,
        CancellationToken ct)
    {
        int frameRateN = frameRateNumerator;
        int frameRateD = frameRateDenominator;
        var stride = width * 4;
        var bufferSize = stride * height;
        var ndiBuffer = Marshal.AllocHGlobal(bufferSize);

        // Reused across frames to avoid a per-frame RenderTargetBitmap + WriteableBitmap + byte[]
        // allocation (~8 MB churn per sample at 1080p @ 30 fps). Lazily created on the UI thread.
        RenderTargetBitmap? reusableRenderTarget = null;
        WriteableBitmap? reusableDecoded = null;
        byte[]? reusableFrame = null;

        try
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // Only a StageCanvas can report animations. For any other visual, redraws come
                    // only from stage updates and the start-up refresh frames.
                    var hasActiveAnimations = stageVisual is Controls.StageCanvas stageCanvas
                                              && stageCanvas.HasActiveAnimations;
                    var shouldRefreshForAnimations = hasActiveAnimations || _pendingRefreshFrames > 0;
                    if (_frameStale || shouldRefreshForAnimations)
                    {
                        // Drawing runs on the UI thread at Render priority because the visual tree
                        // is drawn there. The loop thread waits for the array the lambda returns.
                        var frame = await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            var pixelSize = new PixelSize(width, height);
                            reusableRenderTarget ??= new RenderTargetBitmap(pixelSize, new Avalonia.Vector(96, 96));
                            reusableDecoded ??= new WriteableBitmap(
                                pixelSize,
                                new Avalonia.Vector(96, 96),
                                PixelFormat.Bgra8888,
                                AlphaFormat.Unpremul);
                            reusableFrame ??= new byte[bufferSize];

                            // Drawn stretched to the stream's size: a plain render would crop or
                            // pad the captured control to it (a 1920x1080 canvas at 720p).
                            using (var context = reusableRenderTarget.CreateDrawingContext())
                                context.FillRectangle(new VisualBrush(stageVisual) { Stretch = Stretch.Fill },
                                    new Rect(0, 0, width, height));
                            using var muDecoded = reusableDecoded.Lock();
                            reusableRenderTarget.CopyPixels(muDecoded);
                            // Math.Min caps the copy at the array's size.
                            Marshal.Copy(
                                muDecoded.Address,
                                reusableFrame,
                                0,
                                Math.Min(bufferSize, muDecoded.RowBytes * height));
                            return reusableFrame;
                        }, DispatcherPriority.Render);

                        if (frame != null)
                            _cachedFrame = frame;

                        // Each redraw uses up one owed refresh frame. Stale then stays set only
                        // while animations run or refresh frames remain, so a still stage stops
                        // redrawing and is resent from the cache.
                        if (_pendingRefreshFrames > 0)
                            _pendingRefreshFrames--;

                        _frameStale = hasActiveAnimations || _pendingRefreshFrames > 0;
                    }

                    if (_cachedFrame != null)
                    {
                        var dataToSend = _cachedFrame;

                        // Transparent mode sends the pixels unchanged as BGRA with their alpha;
                        // opaque mode labels them BGRX.
                        if (transparentEnabled)
                        {
                            Marshal.Copy(dataToSend, 0, ndiBuffer, Math.Min(dataToSend.Length, bufferSize));
                        }
                        else
                        {
                            // NDI BGRX can discard meaningful alpha in receivers that do not model A padding consistently.
                            // For opaque mode, force alpha to fully opaque so black overscan/background is preserved as black.
                            var bytesToCopy = Math.Min(dataToSend.Length, bufferSize);
                            if (_opaqueFrame == null)
                                _opaqueFrame = new byte[bufferSize];
                            if (_opaqueFrame.Length < bytesToCopy)
                                _opaqueFrame = new byte[bufferSize];

                            Array.Copy(dataToSend, _opaqueFrame, bytesToCopy);
                            // Bgra8888 stores blue, green, red and alpha in that order, so every
                            // fourth byte from index 3 is alpha: indexes 3, 7 and 11 for the first
                            // three pixels.
                            for (var alphaIndex = 3; alphaIndex < bytesToCopy; alphaIndex += 4)
                                _opaqueFrame[alphaIndex] = 255;

                            Marshal.Copy(_opaqueFrame, 0, ndiBuffer, bytesToCopy);
                        }

                        // Aspect ratio is width over height, so 1920/1080 gives about 1.778. The
                        // stride matches the tightly packed rows in the buffer.
                        var videoFrame = new NdiVideoFrame
                        {
                            Xres = width,
                            Yres = height,
                            FourCC = transparentEnabled ? FOURCC_BGRA : FOURCC_BGRX,
                            FrameRateN = frameRateN,
                            FrameRateD = frameRateD,
                            PictureAspectRatio = (float)width / height,
                            FrameFormatType = FRAME_FORMAT_PROGRESSIVE,
                            Timecode = NDI_TIMECODE_SYNTHESIZE,
                            Data = ndiBuffer,
                            LineStride = stride,
                            Metadata = IntPtr.Zero,
                            Timestamp = 0
                        };

                        NdiSendVideo(_sendInstance, ref videoFrame);
                    }
                }
                catch (OperationCanceledException)
                {
                    // A cancellation that surfaces during a pass ends the loop quietly.
                    return;
                }
                catch (Exception ex)
                {
                    // Other failures are logged and retried after 100 ms, skipping the normal
                    // frame delay; if that retry delay is cancelled, the loop ends.
                    _logger.LogError(ex, "NDI frame error");
                    try
                    {
                        await Task.Delay(100, ct);
                        continue;
                    }
                    catch
                    {
                        return;
                    }
                }

                // Frame interval in whole milliseconds from the rate fraction, never below 1. For
                // example, 30000/1001 gives 1001*1000/30000 ≈ 33.37, rounded to 33 ms; the pass's
                // own work comes on top of this delay.
                var delayMs = Math.Max(1, (int)Math.Round(frameRateD * 1000.0 / frameRateN));
                try
                {
                    await Task.Delay(delayMs, ct);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
            }
        }
        finally
        {
            // Avalonia bitmaps are UI-bound handle resources; release on the dispatcher thread.
            if (reusableDecoded != null || reusableRenderTarget != null)
            {
                try
                {
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        reusableDecoded?.Dispose();
                        reusableRenderTarget?.Dispose();
                    });
                }
                catch
                {
                    // dispatcher may already be shut down — best-effort cleanup
                }
            }

            // The unmanaged buffer is freed last, once the loop can no longer send from it.
            Marshal.FreeHGlobal(ndiBuffer);
        }
    }

    /// <summary>
    /// Blocks until capture stops, then shuts down the runtime only if this instance initialized
    /// it. Afterwards IsAvailable is false, so TryInitialize would call the native initializer
    /// again.
    /// </summary>
    public void Dispose()
    {
        _stageSync.StageUpdateReceived -= OnStageUpdate;
        StopCaptureAsync().GetAwaiter().GetResult();
        if (_ndiInitialized)
        {
            NdiDestroy();
            _ndiInitialized = false;
            IsAvailable = false;
        }
    }

    /// <summary>
    /// Sequential layout marshals the fields in declaration order, and U1 makes each bool a single
    /// byte. Reordering fields or dropping those attributes would change what the native call
    /// reads.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct NdiSendCreate
    {
        public IntPtr NdiName;
        public IntPtr Groups;
        [MarshalAs(UnmanagedType.U1)] public bool ClockVideo;
        [MarshalAs(UnmanagedType.U1)] public bool ClockAudio;
    }

    /// <summary>
    /// Marshalled in declaration order with natural alignment, so field order and types must stay
    /// as they are for the native send call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct NdiVideoFrame
    {
        public int Xres;
        public int Yres;
        public int FourCC;
        public int FrameRateN;
        public int FrameRateD;
        public float PictureAspectRatio;
        public int FrameFormatType;
        public long Timecode;
        public IntPtr Data;
        public int LineStride;
        public IntPtr Metadata;
        public long Timestamp;
    }
}
