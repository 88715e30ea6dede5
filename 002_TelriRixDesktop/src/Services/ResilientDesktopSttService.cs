/*
 * Puts two speech-to-text engines behind one ISttService. It starts the realtime Assembly engine
 * first and switches to the Whisper engine when Assembly fails to start or later reports a runtime
 * fault. Transcripts from both engines go through one handler, which forwards only those from the
 * active engine, and audio chunks and endpoint requests are routed to whichever engine is active.
 * _stateLock guards short reads and writes of the active-engine fields, and _switchGate serialises
 * the slower start, stop and failover sequences. Each switch or total failure is reported through
 * RuntimeStatusChanged.
 */
using Microsoft.Extensions.Logging;
using TelriRix.Application.DTOs;
using TelriRix.Application.Interfaces;
using TelriRix.Domain.Entities;
using TelriRix.Infrastructure.Services;

namespace TelriRix.Desktop.Services;

public sealed class ResilientDesktopSttService : ISttService, IRealtimeAudioSink, IRealtimeTurnEndpointSink, ISttRuntimeStatusSource, IDisposable
{
    private const string ProviderUnknown = "Unknown";
    private const string ProviderAssemblyAi = "AssemblyAI";
    private const string ProviderWhisper = "Whisper";
    /// <summary>
    /// Held across the awaits of engine start and stop, which a lock cannot span, so start, stop
    /// and fault handling never interleave their switches.
    /// </summary>
    private readonly SemaphoreSlim _switchGate = new(1, 1);
    /// <summary>
    /// Guards the six fields below. It is held only for quick reads and writes, never across an
    /// await or an event raise.
    /// </summary>
    private readonly object _stateLock = new();
    private readonly AssemblyAiRealtimeSttService _assemblyService;
    private readonly WhisperSttService _whisperService;
    private readonly ILogger<ResilientDesktopSttService> _logger;
    /// <summary>
    /// In every shown assignment, _activeService and _activeAudioSink are set to the same engine or
    /// both to null; null means no engine receives audio or has its transcripts forwarded.
    /// </summary>
    private ISttService? _activeService;
    private IRealtimeAudioSink? _activeAudioSink;
    private bool _isFallback;
    private bool _isActive;
    private string _activeProvider = ProviderUnknown;
    private string? _lastStatusMessage;

    public event EventHandler<TranscriptSegment>? TranscriptReceived;
    public event EventHandler<SttRuntimeStatusChangedEventArgs>? RuntimeStatusChanged;

    public ResilientDesktopSttService(
        AssemblyAiRealtimeSttService assemblyService,
        WhisperSttService whisperService,
        ILogger<ResilientDesktopSttService> logger)
    {
        _assemblyService = assemblyService;
        _whisperService = whisperService;
        _logger = logger;

        // Both engines share one handler that uses the sender to drop transcripts from whichever
        // engine is not active.
        _assemblyService.TranscriptReceived += OnEngineTranscriptReceived;
        _whisperService.TranscriptReceived += OnEngineTranscriptReceived;
        // Only the Assembly engine's faults are subscribed, so a Whisper failure after startup
        // triggers no switch here.
        _assemblyService.RuntimeFaulted += OnAssemblyRuntimeFaulted;
    }

    /// <summary>
    /// Each status property reads under _stateLock so it sees the value most recently written by a
    /// switch on another thread.
    /// </summary>
    public bool IsActive
    {
        get
        {
            lock (_stateLock)
            {
                return _isActive;
            }
        }
    }

    public string ActiveProvider
    {
        get
        {
            lock (_stateLock)
            {
                return _activeProvider;
            }
        }
    }

    public bool IsFallback
    {
        get
        {
            lock (_stateLock)
            {
                return _isFallback;
            }
        }
    }

    public string? LastStatusMessage
    {
        get
        {
            lock (_stateLock)
            {
                return _lastStatusMessage;
            }
        }
    }

    /// <summary>
    /// Returns at once if already active. Otherwise it tries Assembly, then Whisper, and throws
    /// only when neither starts.
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        // Fast path that avoids waiting on the gate. The check is repeated once the gate is taken,
        // because another StartAsync may have finished in between.
        lock (_stateLock)
        {
            if (_isActive)
            {
                return;
            }
        }

        await _switchGate.WaitAsync(cancellationToken);
        try
        {
            lock (_stateLock)
            {
                if (_isActive)
                {
                    return;
                }
            }

            try
            {
                await _assemblyService.StartAsync(cancellationToken);
                SetActiveService(
                    service: _assemblyService,
                    audioSink: _assemblyService,
                    provider: ProviderAssemblyAi,
                    isFallback: false,
                    statusMessage: null);
                return;
            }
            catch (Exception assemblyEx)
            {
                _logger.LogWarning(assemblyEx, "AssemblyAI STT failed to start. Attempting Whisper fallback.");
                try
                {
                    // Stops the half-started Assembly engine before trying Whisper. Errors from
                    // this cleanup are ignored so they cannot block the fallback attempt.
                    await _assemblyService.StopAsync();
                }
                catch
                {
                }

                try
                {
                    await _whisperService.StartAsync(cancellationToken);
                    SetActiveService(
                        service: _whisperService,
                        audioSink: _whisperService,
                        provider: ProviderWhisper,
                        isFallback: true,
                        statusMessage: "AssemblyAI unavailable, switched to Whisper backup.");
                    return;
                }
                catch (Exception whisperEx)
                {
                    // Resets to the stopped state so IsActive is false and audio is dropped, then
                    // reports the failure before throwing.
                    lock (_stateLock)
                    {
                        _isActive = false;
                        _activeService = null;
                        _activeAudioSink = null;
                        _activeProvider = ProviderUnknown;
                        _isFallback = false;
                        _lastStatusMessage = "AssemblyAI failed and Whisper backup could not start.";
                    }

                    RaiseRuntimeStatusChanged(ProviderUnknown, false, _lastStatusMessage);
                    // whisperEx becomes the inner exception; the Assembly failure survives only as
                    // text in the message.
                    throw new InvalidOperationException(
                        $"AssemblyAI start failed ({assemblyEx.Message}) and Whisper fallback failed ({whisperEx.Message}).",
                        whisperEx);
                }
            }
        }
        finally
        {
            _switchGate.Release();
        }
    }

    /// <summary>
    /// Clears the active engine before stopping anything, so audio and transcripts arriving during
    /// the stops are dropped at once. Both engines are stopped whichever one was active, their
    /// errors are swallowed, and no RuntimeStatusChanged is raised.
    /// </summary>
    public async Task StopAsync()
    {
        await _switchGate.WaitAsync();
        try
        {
            lock (_stateLock)
            {
                _isActive = false;
                _activeService = null;
                _activeAudioSink = null;
                _isFallback = false;
                _activeProvider = ProviderUnknown;
                _lastStatusMessage = null;
            }

            try
            {
                await _assemblyService.StopAsync();
            }
            catch
            {
            }

            try
            {
                await _whisperService.StopAsync();
            }
            catch
            {
            }
        }
        finally
        {
            _switchGate.Release();
        }
    }

    /// <summary>
    /// Uses the active engine's config, or Assembly's when nothing is active, e.g. before
    /// StartAsync. The engine call starts while _stateLock is held, but the returned task completes
    /// outside it.
    /// </summary>
    public Task<SpeechConfigDto> GetSpeechConfigAsync(CancellationToken cancellationToken = default)
    {
        lock (_stateLock)
        {
            if (_activeService is not null)
            {
                return _activeService.GetSpeechConfigAsync(cancellationToken);
            }
        }

        return _assemblyService.GetSpeechConfigAsync(cancellationToken);
    }

    /// <summary>
    /// The sink is copied under the lock and called outside it, so a slow engine does not hold up
    /// switches. A chunk can still reach the engine that was active when the lock was released.
    /// </summary>
    public void ProcessAudioChunk(float[] samples)
    {
        IRealtimeAudioSink? targetAudioSink;
        lock (_stateLock)
        {
            if (!_isActive)
            {
                return;
            }

            targetAudioSink = _activeAudioSink;
        }

        targetAudioSink?.ProcessAudioChunk(samples);
    }

    /// <summary>
    /// Returns a completed task when no engine is active or the active engine does not implement
    /// IRealtimeTurnEndpointSink.
    /// </summary>
    public Task ForceEndpointAsync(CancellationToken cancellationToken = default)
    {
        IRealtimeTurnEndpointSink? targetSink;
        lock (_stateLock)
        {
            targetSink = _activeService as IRealtimeTurnEndpointSink;
        }

        return targetSink?.ForceEndpointAsync(cancellationToken) ?? Task.CompletedTask;
    }

    /// <summary>
    /// Unsubscribes first so no engine handler runs during the stop. It then blocks on StopAsync,
    /// ignores its failure, and disposes the gate last.
    /// </summary>
    public void Dispose()
    {
        _assemblyService.TranscriptReceived -= OnEngineTranscriptReceived;
        _whisperService.TranscriptReceived -= OnEngineTranscriptReceived;
        _assemblyService.RuntimeFaulted -= OnAssemblyRuntimeFaulted;

        try
        {
            StopAsync().GetAwaiter().GetResult();
        }
        catch
        {
        }

        _switchGate.Dispose();
    }

    /// <summary>
    /// sender is compared by reference with _activeService. For example, Assembly segments raised
    /// during StartAsync, before SetActiveService runs, are dropped because _activeService is still
    /// null.
    /// </summary>
    private void OnEngineTranscriptReceived(object? sender, TranscriptSegment segment)
    {
        lock (_stateLock)
        {
            if (!ReferenceEquals(sender, _activeService))
            {
                return;
            }
        }

        TranscriptReceived?.Invoke(this, segment);
    }

    private void OnAssemblyRuntimeFaulted(object? sender, string message)
    {
        // Failover runs on the thread pool so the engine's raising thread is not blocked by the
        // gate or the stop/start awaits. The returned task is not observed.
        _ = Task.Run(() => HandleAssemblyRuntimeFaultAsync(message));
    }

    private async Task HandleAssemblyRuntimeFaultAsync(string message)
    {
        await _switchGate.WaitAsync();
        try
        {
            // Re-checked after the gate is taken: the fault is ignored if the service was stopped
            // meanwhile, Assembly is no longer the active engine, or a fallback is already in
            // place.
            lock (_stateLock)
            {
                if (!_isActive || !ReferenceEquals(_activeService, _assemblyService))
                {
                    return;
                }

                if (_isFallback)
                {
                    return;
                }
            }

            _logger.LogWarning("AssemblyAI runtime fault detected. Switching to Whisper fallback. detail={Detail}", message);
            try
            {
                // Stop errors are ignored so a broken connection cannot prevent the switch to
                // Whisper.
                await _assemblyService.StopAsync();
            }
            catch
            {
            }

            try
            {
                await _whisperService.StartAsync();
                SetActiveService(
                    service: _whisperService,
                    audioSink: _whisperService,
                    provider: ProviderWhisper,
                    isFallback: true,
                    statusMessage: "AssemblyAI connection dropped, switched to Whisper backup.");
            }
            catch (Exception startEx)
            {
                // Unlike StartAsync, failure here is only logged and reported through
                // RuntimeStatusChanged, because no caller awaits this task.
                lock (_stateLock)
                {
                    _isActive = false;
                    _activeService = null;
                    _activeAudioSink = null;
                    _activeProvider = ProviderUnknown;
                    _isFallback = false;
                    _lastStatusMessage = "AssemblyAI failed and Whisper backup could not start.";
                }

                _logger.LogError(startEx, "Failed to start Whisper after AssemblyAI runtime fault.");
                RaiseRuntimeStatusChanged(ProviderUnknown, false, _lastStatusMessage);
            }
        }
        finally
        {
            _switchGate.Release();
        }
    }

    /// <summary>
    /// Publishes the engine and marks the service active in one locked step, then raises the status
    /// event outside the lock so handlers never run while _stateLock is held.
    /// </summary>
    private void SetActiveService(
        ISttService service,
        IRealtimeAudioSink? audioSink,
        string provider,
        bool isFallback,
        string? statusMessage)
    {
        lock (_stateLock)
        {
            _activeService = service;
            _activeAudioSink = audioSink;
            _activeProvider = provider;
            _isFallback = isFallback;
            _isActive = true;
            _lastStatusMessage = statusMessage;
        }

        RaiseRuntimeStatusChanged(provider, isFallback, statusMessage);
    }

    /// <summary>
    /// Handler exceptions are swallowed so a failing subscriber cannot abort a start, stop or
    /// failover.
    /// </summary>
    private void RaiseRuntimeStatusChanged(string provider, bool isFallback, string? message)
    {
        try
        {
            RuntimeStatusChanged?.Invoke(
                this,
                new SttRuntimeStatusChangedEventArgs
                {
                    ActiveProvider = provider,
                    IsFallback = isFallback,
                    Message = message
                });
        }
        catch
        {
        }
    }
}
