/*
 * Streams audio samples to a realtime speech-to-text websocket and raises transcript events from
 * the server's replies. StartAsync gets a URL from the config provider, connects, and starts a
 * send loop and a receive loop that share the socket and a linked token source. ProcessAudioChunk
 * turns float samples into 16-bit little-endian PCM and queues them for the send loop, and every
 * websocket send goes through one semaphore. The first fault in either loop marks the service
 * inactive and raises RuntimeFaulted. StopAsync then releases the socket, tasks and queue, and
 * StartAsync calls it first so that a faulted session can be replaced.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TelriRix.Application.DTOs;
using TelriRix.Application.Interfaces;
using TelriRix.Domain.Entities;

namespace TelriRix.Infrastructure.Services;

public sealed class AssemblyAiRealtimeSttService : ISttService, IRealtimeAudioSink, IRealtimeTurnEndpointSink, IDisposable
{
    /// <summary>
    /// Cap on pending audio chunks. Once the cap is reached, ProcessAudioChunk drops the oldest
    /// chunks before it adds a new one, so latency stays bounded instead of growing.
    /// </summary>
    private const int MaxQueuedChunks = 32;

    private readonly ILogger<AssemblyAiRealtimeSttService> _logger;
    private readonly IAssemblyAiSpeechConfigProvider _configService;
    private readonly object _stateLock = new();
    private readonly ConcurrentQueue<byte[]> _sendQueue = new();
    private readonly SemaphoreSlim _sendLock = new(1, 1);

    private ClientWebSocket? _socket;
    private CancellationTokenSource? _cts;
    private Task? _sendTask;
    private Task? _receiveTask;
    /// <summary>
    /// Count of chunks in _sendQueue, changed with Interlocked. It is incremented after each
    /// enqueue and decremented after each dequeue.
    /// </summary>
    private int _queuedChunks;
    /// <summary>
    /// A 0/1 flag set with Interlocked.Exchange so that only the first fault of a session is
    /// reported. StartAsync resets it to 0.
    /// </summary>
    private int _hasFaulted;
    private bool _isActive;

    public event EventHandler<TranscriptSegment>? TranscriptReceived;
    public event EventHandler<string>? RuntimeFaulted;
    public bool IsActive => _isActive;

    public AssemblyAiRealtimeSttService(
        ILogger<AssemblyAiRealtimeSttService> logger,
        IAssemblyAiSpeechConfigProvider configService)
    {
        _logger = logger;
        _configService = configService;
    }

    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        // A second call while running does nothing. After a fault _isActive is false, so a restart
        // gets past this check.
        if (_isActive)
        {
            return;
        }

        // Releases a socket and token source left by a faulted session before a new one is set.
        await StopAsync();

        var config = await _configService.GetSpeechConfigAsync(cancellationToken);
        if (string.IsNullOrWhiteSpace(config.WebSocketUrl))
        {
            throw new InvalidOperationException("AssemblyAI did not return a websocket URL.");
        }

        var ws = new ClientWebSocket();
        // Sends keep-alive pings every 20 seconds while the socket is idle.
        ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
        // Cancelled either by the caller's token or by StopAsync. Both loops watch this token.
        var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The socket is connected before any field is set, so the loops never see an unconnected
        // socket.
        await ws.ConnectAsync(new Uri(config.WebSocketUrl), cts.Token);

        // Stale chunks are cleared before _isActive becomes true, because ProcessAudioChunk only
        // enqueues while the service is active.
        lock (_stateLock)
        {
            _socket = ws;
            _cts = cts;
            _queuedChunks = 0;
            _hasFaulted = 0;
            while (_sendQueue.TryDequeue(out _))
            {
            }
            _isActive = true;
            _sendTask = Task.Run(() => SendLoopAsync(cts.Token), cts.Token);
            _receiveTask = Task.Run(() => ReceiveLoopAsync(cts.Token), cts.Token);
        }

        _logger.LogInformation("AssemblyAI realtime STT started");
    }

    public async Task StopAsync()
    {
        // Nothing to release. A faulted session still holds _socket and _cts, so it does not
        // return here and gets cleaned up.
        if (!_isActive && _socket is null && _cts is null)
        {
            return;
        }

        Task? sendTask;
        Task? receiveTask;
        ClientWebSocket? ws;
        CancellationTokenSource? cts;

        // Fields are taken and cleared under the lock, so a concurrent second StopAsync sees nulls
        // and this call is the one that disposes them.
        lock (_stateLock)
        {
            _isActive = false;
            sendTask = _sendTask;
            receiveTask = _receiveTask;
            ws = _socket;
            cts = _cts;
            _sendTask = null;
            _receiveTask = null;
            _socket = null;
            _cts = null;
        }

        // Send Terminate message to gracefully end the session.
        try
        {
            if (ws is { State: WebSocketState.Open })
            {
                // Goes through the same send lock as the audio frames, so it cannot interleave
                // with a binary send in progress.
                var terminateMsg = Encoding.UTF8.GetBytes("{\"type\":\"Terminate\"}");
                await SendOneAtATimeAsync(ws, terminateMsg, WebSocketMessageType.Text, CancellationToken.None);
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "AssemblyAI terminate send failed");
        }

        // Cancelling comes only after Terminate. Cancelling a pending websocket operation aborts
        // the socket, and after that the message could no longer go out.
        cts?.Cancel();

        // Exceptions are swallowed because each loop already reports its own faults. A task
        // cancelled before it started would otherwise throw here.
        if (sendTask is not null)
        {
            try { await sendTask; }
            catch { }
        }

        if (receiveTask is not null)
        {
            try { await receiveTask; }
            catch { }
        }

        if (ws is not null)
        {
            try
            {
                // A close handshake is only tried in the states that allow one. A socket aborted
                // by the cancellation is simply disposed.
                if (ws.State is WebSocketState.Open or WebSocketState.CloseReceived)
                {
                    await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "stopped", CancellationToken.None);
                }
            }
            catch
            {
            }
            ws.Dispose();
        }

        cts?.Dispose();
        // Cleared only after both loops have ended, so no dequeue runs alongside it.
        _queuedChunks = 0;
        while (_sendQueue.TryDequeue(out _))
        {
        }
        _logger.LogInformation("AssemblyAI realtime STT stopped");
    }

    public Task<SpeechConfigDto> GetSpeechConfigAsync(CancellationToken cancellationToken = default)
    {
        return _configService.GetSpeechConfigAsync(cancellationToken);
    }

    public void ProcessAudioChunk(float[] samples)
    {
        // Audio is ignored while inactive, so nothing piles up between sessions. Empty arrays are
        // skipped.
        if (!_isActive || samples.Length == 0)
        {
            return;
        }

        // Drops oldest first. With 32 queued, one chunk is dropped and the count falls to 31, then
        // the new chunk brings it back to 32. The TryDequeue guard stops the loop if the send loop
        // empties the queue meanwhile.
        while (Volatile.Read(ref _queuedChunks) >= MaxQueuedChunks && _sendQueue.TryDequeue(out _))
        {
            Interlocked.Decrement(ref _queuedChunks);
        }

        // Convert float32 PCM → pcm_s16le (AssemblyAI format).
        var bytes = new byte[samples.Length * 2];
        for (var i = 0; i < samples.Length; i++)
        {
            // Clamping keeps out-of-range samples from overflowing the short cast. For example,
            // 0.5f gives 16383 (0.5 × 32767 truncated), stored as bytes 0xFF then 0x3F; -1f gives
            // -32767, stored as 0x01 then 0x80.
            var clamped = Math.Clamp(samples[i], -1f, 1f);
            var pcm16 = (short)(clamped * short.MaxValue);
            var offset = i * 2;
            bytes[offset] = (byte)(pcm16 & 0xFF);
            bytes[offset + 1] = (byte)((pcm16 >> 8) & 0xFF);
        }

        _sendQueue.Enqueue(bytes);
        Interlocked.Increment(ref _queuedChunks);
    }

    public async Task ForceEndpointAsync(CancellationToken cancellationToken = default)
    {
        // _socket is read once so that the state check and the send use the same instance. Nothing
        // is sent when the service is inactive or the socket is not open.
        var ws = _socket;
        if (!_isActive || ws is null || ws.State != WebSocketState.Open)
        {
            return;
        }

        var payload = Encoding.UTF8.GetBytes("{\"type\":\"ForceEndpoint\"}");
        await SendOneAtATimeAsync(ws, payload, WebSocketMessageType.Text, cancellationToken);
    }

    /// <summary>
    /// A client websocket allows one send at a time; the send loop, ForceEndpointAsync and the
    /// Terminate message of StopAsync take turns through _sendLock.
    /// </summary>
    private async Task SendOneAtATimeAsync(ClientWebSocket ws, byte[] message, WebSocketMessageType type, CancellationToken ct)
    {
        // A cancelled wait throws before the try block, so Release runs only after the lock was
        // actually taken.
        await _sendLock.WaitAsync(ct);
        try
        {
            await ws.SendAsync(message, type, endOfMessage: true, ct);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    /// <summary>
    /// Sends each queued chunk as one binary frame. It polls every 10 ms while the queue is empty
    /// and every 20 ms while no open socket is present. Cancellation ends the loop quietly; any
    /// other error reports a fault and ends it, leaving chunks queued until StopAsync.
    /// </summary>
    private async Task SendLoopAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var ws = _socket;
                if (ws is null || ws.State != WebSocketState.Open)
                {
                    await Task.Delay(20, ct);
                    continue;
                }

                if (!_sendQueue.TryDequeue(out var chunk))
                {
                    await Task.Delay(10, ct);
                    continue;
                }

                // Keeps _queuedChunks in step with the dequeue, so the cap in ProcessAudioChunk
                // counts only chunks still waiting.
                Interlocked.Decrement(ref _queuedChunks);

                // AssemblyAI expects raw PCM bytes as binary frames.
                await SendOneAtATimeAsync(ws, chunk, WebSocketMessageType.Binary, ct);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            HandleRuntimeFault(ex, "AssemblyAI send loop failed");
        }
    }

    /// <summary>
    /// Reads frames until EndOfMessage, then passes only text messages to HandleMessage. A missing,
    /// closed or aborted socket, or a Close frame from the server, is reported as a fault and ends
    /// the loop.
    /// </summary>
    private async Task ReceiveLoopAsync(CancellationToken ct)
    {
        // Messages larger than 16 KB arrive over several reads and are joined in the MemoryStream.
        var buffer = new byte[16 * 1024];
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var ws = _socket;
                if (ws is null || ws.State is WebSocketState.Closed or WebSocketState.Aborted)
                {
                    HandleRuntimeFault("AssemblyAI websocket disconnected");
                    break;
                }

                using var ms = new MemoryStream();
                WebSocketReceiveResult result;
                do
                {
                    result = await ws.ReceiveAsync(buffer, ct);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        HandleRuntimeFault("AssemblyAI websocket closed by server");
                        return;
                    }

                    ms.Write(buffer, 0, result.Count);
                }
                while (!result.EndOfMessage);

                if (result.MessageType != WebSocketMessageType.Text)
                {
                    continue;
                }

                // GetBuffer avoids a copy, but the underlying array can be longer than the data,
                // so only the first Length bytes are decoded.
                var json = Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length);
                HandleMessage(json);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            HandleRuntimeFault(ex, "AssemblyAI receive loop failed");
        }
    }

    /// <summary>
    /// Only Turn messages with a non-blank transcript raise an event. Parse errors and exceptions
    /// thrown by event handlers are logged at debug level, so one bad message does not end the
    /// receive loop.
    /// </summary>
    private void HandleMessage(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            if (!root.TryGetProperty("type", out var typeProp) || typeProp.GetString() != "Turn")
            {
                return;
            }

            if (!root.TryGetProperty("transcript", out var transcriptProp))
            {
                return;
            }

            var text = transcriptProp.GetString()?.Trim();
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }

            // A missing, false or non-boolean property counts as false.
            var isEndOfTurn = root.TryGetProperty("end_of_turn", out var eotProp)
                && eotProp.ValueKind == JsonValueKind.True;
            var isFormatted = root.TryGetProperty("turn_is_formatted", out var ifProp)
                && ifProp.ValueKind == JsonValueKind.True;

            // A segment is final only when the turn has ended and is formatted.
            TranscriptReceived?.Invoke(this, new TranscriptSegment
            {
                Text = text,
                IsFinal = isEndOfTurn && isFormatted,
                Timestamp = DateTime.UtcNow
            });
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to parse AssemblyAI websocket message");
        }
    }

    public void Dispose()
    {
        try
        {
            // Blocks on StopAsync and swallows any error, so disposing never throws.
            StopAsync().GetAwaiter().GetResult();
        }
        catch
        {
        }
    }

    private void HandleRuntimeFault(string message)
    {
        // Exchange returns the old value, so only the first caller gets past this point until
        // StartAsync resets the flag.
        if (Interlocked.Exchange(ref _hasFaulted, 1) == 1)
        {
            return;
        }

        lock (_stateLock)
        {
            // Stops ProcessAudioChunk from queueing and lets StartAsync restart. The socket stays
            // held until StopAsync releases it.
            _isActive = false;
        }

        _logger.LogWarning("AssemblyAI runtime fault: {Message}", message);

        try
        {
            // Handler exceptions are swallowed so they cannot escape the loop that reported the
            // fault.
            RuntimeFaulted?.Invoke(this, message);
        }
        catch
        {
        }
    }

    private void HandleRuntimeFault(Exception ex, string context)
    {
        // Same guard as the overload above. The event message adds the exception text after the
        // context.
        if (Interlocked.Exchange(ref _hasFaulted, 1) == 1)
        {
            return;
        }

        lock (_stateLock)
        {
            _isActive = false;
        }

        _logger.LogWarning(ex, "{Context}", context);

        try
        {
            RuntimeFaulted?.Invoke(this, $"{context}: {ex.Message}");
        }
        catch
        {
        }
    }
}
