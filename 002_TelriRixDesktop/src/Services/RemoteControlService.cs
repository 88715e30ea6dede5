/*
 * Runs a remote-control session that lets other devices drive the attached live-cast view model
 * through a SignalR hub. StartAsync needs a signed-in access token. It creates a six-digit session
 * code, a share URL and a QR image of that URL, then opens the hub connection, registers the
 * desktop and starts a one-second loop that pushes view-model state snapshots. Messages from the
 * hub work in the other direction: pairing requests and client lists fill the two observable
 * collections on the UI thread, and remote commands run on the view model, with each result sent
 * back to the hub. StopAsync and a failed start dispose the connection and reset the bindable
 * state, while a RemoteSessionEnded message only resets that state.
 */
using System.Collections.ObjectModel;
using System.Security.Cryptography;
using System.Text.Json;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TelriRix.Application.Configuration;
using TelriRix.Application.DTOs;
using TelriRix.Desktop.ViewModels;
using QRCoder;

namespace TelriRix.Desktop.Services;

public sealed class RemoteControlService : ObservableObject, IRemoteControlService, IAsyncDisposable
{
    private readonly IDesktopAuthService _auth;
    private readonly DesktopCloudOptions _cloudOptions;
    private readonly PublicWebOptions _publicWebOptions;
    private readonly ILogger<RemoteControlService> _logger;
    private readonly DesktopToastService _toastService;
    /// <summary>
    /// One-slot gate for PublishSnapshotAsync. A publish that finds it taken is skipped, not
    /// queued, so the timer and command-triggered publishes never overlap.
    /// </summary>
    private readonly SemaphoreSlim _publishLock = new(1, 1);

    private HubConnection? _connection;
    /// <summary>
    /// Set by Attach. While it is null, snapshot publishing and remote command handling return
    /// without doing anything.
    /// </summary>
    private LiveCastViewModel? _viewModel;
    private CancellationTokenSource? _publisherCts;
    /// <summary>
    /// Token last passed to RegisterDesktop. It is refreshed on reconnect and cleared by
    /// ResetLocalState.
    /// </summary>
    private string _currentAccessToken = string.Empty;
    private bool _isEnabled;
    private bool _isConnected;
    private string _sessionCode = string.Empty;
    private string _remoteUrl = string.Empty;
    private DateTime? _sessionExpiresAtUtc;
    private Bitmap? _remoteQrCode;

    public ObservableCollection<RemotePendingRequestViewModel> PendingRequests { get; } = [];
    public ObservableCollection<RemoteConnectedClientDto> ConnectedClients { get; } = [];

    public RemoteControlService(
        IDesktopAuthService auth,
        IOptions<DesktopCloudOptions> cloudOptions,
        IOptions<PublicWebOptions> publicWebOptions,
        ILogger<RemoteControlService> logger,
        DesktopToastService toastService)
    {
        _auth = auth;
        _cloudOptions = cloudOptions.Value;
        _publicWebOptions = publicWebOptions.Value;
        _logger = logger;
        _toastService = toastService;
    }

    /// <summary>
    /// These properties are read-only to callers. SetProperty raises change notifications only when
    /// the value actually differs.
    /// </summary>
    public bool IsEnabled
    {
        get => _isEnabled;
        private set => SetProperty(ref _isEnabled, value);
    }

    public bool IsConnected
    {
        get => _isConnected;
        private set => SetProperty(ref _isConnected, value);
    }

    public string SessionCode
    {
        get => _sessionCode;
        private set => SetProperty(ref _sessionCode, value);
    }

    public string RemoteUrl
    {
        get => _remoteUrl;
        private set => SetProperty(ref _remoteUrl, value);
    }

    public DateTime? SessionExpiresAtUtc
    {
        get => _sessionExpiresAtUtc;
        private set => SetProperty(ref _sessionExpiresAtUtc, value);
    }

    public Bitmap? RemoteQrCode
    {
        get => _remoteQrCode;
        private set => SetProperty(ref _remoteQrCode, value);
    }

    public void Attach(LiveCastViewModel viewModel)
    {
        _viewModel = viewModel;
    }

    public async Task StartAsync(CancellationToken ct = default)
    {
        // A second start while a session is live is a no-op, so the current code and connection
        // survive.
        if (IsEnabled)
        {
            return;
        }

        var accessToken = await _auth.GetAccessTokenAsync(ct);
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            throw new InvalidOperationException("Sign in before enabling remote control.");
        }
        _currentAccessToken = accessToken;

        // Drops any leftover connection and its publisher loop before a new session code replaces
        // the old one.
        await DisposeConnectionAsync();
        SessionCode = GenerateSessionCode();
        RemoteUrl = BuildRemoteUrl(SessionCode);
        RemoteQrCode = CreateQrCode(RemoteUrl);
        PendingRequests.Clear();
        ConnectedClients.Clear();

        var hubUrl = BuildHubUrl();
        _connection = new HubConnectionBuilder()
            .WithUrl(hubUrl, options =>
            {
                // SignalR asks this provider each time it connects, so automatic reconnects fetch
                // a current token rather than reusing the first one.
                options.AccessTokenProvider = () => _auth.GetAccessTokenAsync();
            })
            .WithAutomaticReconnect(RemoteControlRetryPolicy.Instance)
            .Build();

        // This handler sets properties directly, while the handlers below that change
        // ObservableCollections post the change to the UI thread.
        _connection.On<string, DateTime>("RemoteDesktopRegistered", (code, expiresAtUtc) =>
        {
            _logger.LogInformation("Remote desktop registered. Code={Code} ExpiresAtUtc={ExpiresAtUtc}", MaskCode(code), expiresAtUtc);
            SessionExpiresAtUtc = expiresAtUtc;
            IsConnected = true;
        });

        _connection.On<RemotePairingRequestDto>("RemotePairingRequested", request =>
        {
            _logger.LogInformation("Remote pairing request received. RequestId={RequestId}", request.RequestId);
            Dispatcher.UIThread.Post(() =>
            {
                PendingRequests.Add(new RemotePendingRequestViewModel(request));
            });
        });

        _connection.On<List<RemoteConnectedClientDto>>("RemoteClientsChanged", clients =>
        {
            _logger.LogInformation("Remote clients changed. Count={Count}", clients.Count);
            Dispatcher.UIThread.Post(() =>
            {
                ConnectedClients.Clear();
                foreach (var client in clients)
                {
                    ConnectedClients.Add(client);
                }
            });
        });

        _connection.On<string, RemoteCommandDto>("RemoteCommandReceived", async (clientId, command) =>
        {
            _logger.LogInformation("Remote command received. Type={Type} ClientId={ClientId}", command.Type, clientId);
            await HandleRemoteCommandAsync(clientId, command);
        });

        _connection.On<string>("RemoteSessionEnded", reason =>
        {
            // A reason containing "stopped" counts as a normal end. A null or blank reason is
            // logged as unexpected.
            if (IsExpectedSessionEnd(reason))
            {
                _logger.LogInformation("Remote session ended: {Reason}", reason);
            }
            else
            {
                _logger.LogWarning("Remote session ended unexpectedly: {Reason}", reason);
            }

            // Only local state is cleared here; the hub connection stays open until StopAsync or
            // disposal.
            Dispatcher.UIThread.Post(ResetLocalState);
        });

        _connection.Reconnected += async connectionId =>
        {
            _logger.LogInformation("Remote SignalR connection reconnected. ConnectionId={ConnectionId}", connectionId);
            // Re-register after reconnect to update connectionId mapping on server
            if (!string.IsNullOrWhiteSpace(SessionCode) && _connection is not null)
            {
                try
                {
                    var accessToken = await _auth.GetAccessTokenAsync();
                    // With no token, re-registration is skipped and the session stays unregistered
                    // on the new connection.
                    if (string.IsNullOrWhiteSpace(accessToken))
                    {
                        return;
                    }
                    _currentAccessToken = accessToken;
                    await _connection.InvokeAsync("RegisterDesktop", SessionCode, accessToken, CancellationToken.None);
                    // Pushes current state at once instead of waiting for the next timer tick.
                    await PublishSnapshotAsync(CancellationToken.None);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Remote SignalR re-registration failed after reconnect.");
                }
            }
        };

        _connection.Reconnecting += ex =>
        {
            _logger.LogWarning("Remote SignalR connection reconnecting. Reason={Reason}", SummarizeException(ex));
            // IsEnabled stays true, so the publisher keeps ticking, but PublishSnapshotAsync
            // returns early until the state is Connected again.
            IsConnected = false;
            return Task.CompletedTask;
        };

        _connection.Closed += ex =>
        {
            // SummarizeException yields "none" when SignalR closes without an error.
            _logger.LogWarning("Remote SignalR connection closed. Reason={Reason}", SummarizeException(ex));
            IsConnected = false;
            return Task.CompletedTask;
        };

        try
        {
            await _connection.StartAsync(ct);
            // IsEnabled must be true before the publisher starts, because PublishSnapshotAsync
            // refuses to run without it.
            IsEnabled = true;
            await _connection.InvokeAsync("RegisterDesktop", SessionCode, _currentAccessToken, ct);
            StartSnapshotPublisher();
        }
        catch
        {
            // Any failure in connect, register or publisher start rolls back to a disabled, empty
            // state and rethrows to the caller.
            await DisposeConnectionAsync();
            ResetLocalState();
            throw;
        }
    }

    public async Task StopAsync(CancellationToken ct = default)
    {
        // Telling the server is best effort; local teardown below happens even if the hub call
        // throws.
        if (_connection is not null && !string.IsNullOrWhiteSpace(SessionCode))
        {
            try
            {
                await _connection.InvokeAsync("StopDesktopSession", SessionCode, ct);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Remote stop notification failed");
            }
        }

        await DisposeConnectionAsync();
        ResetLocalState();
    }

    public async Task ApproveAsync(string requestId, bool trustDevice = false, CancellationToken ct = default)
    {
        // Before a session exists, approving is silently ignored.
        if (_connection is null || string.IsNullOrWhiteSpace(SessionCode))
        {
            return;
        }
        await _connection.InvokeAsync("ApprovePairing", SessionCode, requestId, trustDevice, ct);
        RemovePending(requestId);
        // Sends a snapshot right after approval rather than waiting up to a second for the timer.
        await PublishSnapshotAsync(ct);
    }

    public async Task RejectAsync(string requestId, CancellationToken ct = default)
    {
        if (_connection is null || string.IsNullOrWhiteSpace(SessionCode))
        {
            return;
        }
        // If the hub call throws, the request stays in PendingRequests because RemovePending is
        // not reached.
        await _connection.InvokeAsync("RejectPairing", SessionCode, requestId, ct);
        RemovePending(requestId);
    }

    public async Task PublishSnapshotAsync(CancellationToken ct = default)
    {
        // Captures the connection so that a swap during the awaits below can be detected with
        // ReferenceEquals.
        var connection = _connection;
        if (connection is null || !IsEnabled || string.IsNullOrWhiteSpace(SessionCode) || _viewModel is null)
        {
            return;
        }
        if (connection.State != HubConnectionState.Connected)
        {
            return;
        }
        // A zero timeout returns false at once when another publish holds the lock.
        if (!await _publishLock.WaitAsync(0, ct))
        {
            return;
        }

        try
        {
            // The state is built on the UI thread. By the time the await returns, the session may
            // have stopped or reconnected, which the next check catches.
            var state = await Dispatcher.UIThread.InvokeAsync(_viewModel.BuildRemoteControlState);
            if (connection.State != HubConnectionState.Connected || !ReferenceEquals(_connection, connection) || !IsEnabled)
            {
                return;
            }

            // The serialized bytes serve only to measure the payload. InvokeAsync serializes the
            // state on its own. The threshold is 512 KiB, or 524,288 bytes.
            var snapshotBytes = JsonSerializer.SerializeToUtf8Bytes(state).Length;
            if (snapshotBytes > 512 * 1024)
            {
                _logger.LogWarning(
                    "Remote state snapshot is large. PayloadBytes={PayloadBytes} LyricsSongs={LyricsSongs} LyricsSections={LyricsSections} ChapterVerses={ChapterVerses} SearchResults={SearchResults} DetectedVerses={DetectedVerses}",
                    snapshotBytes,
                    state.LyricsLibrary.Count,
                    state.LyricsSections.Count,
                    state.ChapterVerses.Count,
                    state.SearchResults.Count,
                    state.DetectedVerses.Count);
            }

            await connection.InvokeAsync("PublishState", SessionCode, state, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return;
        }
        catch (HubException ex) when (connection.State != HubConnectionState.Connected)
        {
            _logger.LogDebug(ex, "Remote state publish skipped because the SignalR connection changed state. ConnectionState={ConnectionState}", connection.State);
            return;
        }
        catch (HubException ex)
        {
            _logger.LogWarning(
                "Remote state publish failed. ConnectionState={ConnectionState} IsEnabled={IsEnabled} Reason={Reason}",
                _connection?.State,
                IsEnabled,
                SummarizeException(ex));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Remote state publish failed. ConnectionState={ConnectionState} IsEnabled={IsEnabled}", _connection?.State, IsEnabled);
        }
        finally
        {
            // Reached only after WaitAsync succeeded, because the early returns above come before
            // the try.
            _publishLock.Release();
        }
    }

    private static bool IsExpectedSessionEnd(string reason)
    {
        return !string.IsNullOrWhiteSpace(reason) && reason.Contains("stopped", StringComparison.OrdinalIgnoreCase);
    }

    private static string SummarizeException(Exception? ex)
    {
        if (ex is null)
        {
            return "none";
        }

        // Uses the innermost exception's message, and falls back to the type name when that
        // message is blank.
        var baseMessage = ex.GetBaseException().Message;
        return string.IsNullOrWhiteSpace(baseMessage)
            ? ex.GetType().Name
            : baseMessage;
    }

    private async Task HandleRemoteCommandAsync(string clientId, RemoteCommandDto command)
    {
        // Commands that arrive after the session was reset or before a view model was attached are
        // dropped without sending a result.
        if (_connection is null || _viewModel is null || string.IsNullOrWhiteSpace(SessionCode))
        {
            return;
        }

        RemoteCommandResultDto result;
        try
        {
            // The view model command runs on the UI thread, and the outer await waits for the
            // inner async work to complete.
            await Dispatcher.UIThread.InvokeAsync(async () =>
            {
                await _viewModel.ExecuteRemoteCommandAsync(command);
            });
            result = RemoteCommandResultDto.Ok(command.CommandId, GetRemoteCommandSuccessMessage(command));
            ShowRemoteCommandToast(clientId, command);
            await PublishSnapshotAsync();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Remote command failed. Type={Type}", command.Type);
            // The exception message goes back to the remote client as the failure text.
            result = RemoteCommandResultDto.Fail(command.CommandId, ex.Message);
        }

        try
        {
            // A result is sent for both success and failure. Delivery errors are only logged, so
            // the command's effect stands either way.
            await _connection.InvokeAsync("SendCommandResult", SessionCode, clientId, result, CancellationToken.None);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Remote command result delivery failed");
        }
    }

    private void ShowRemoteCommandToast(string clientId, RemoteCommandDto command)
    {
        // Looks up the client by ordinal ID in the last client list. An unknown or unnamed client
        // shows as "Remote device".
        var deviceName = ConnectedClients.FirstOrDefault(client => string.Equals(client.ClientId, clientId, StringComparison.Ordinal))?.DisplayName;
        if (string.IsNullOrWhiteSpace(deviceName))
        {
            deviceName = "Remote device";
        }

        var action = DescribeRemoteCommand(command);
        if (string.IsNullOrWhiteSpace(action))
        {
            // Command types without a description produce no toast.
            return;
        }

        _toastService.ShowInfo($"{deviceName.Trim()} {action}");
    }

    private static string? GetRemoteCommandSuccessMessage(RemoteCommandDto command)
    {
        // Types are matched after trimming and lowercasing, so " Quote.CreateManual " selects
        // "Quote draft saved.". Types other than the listed quote and stage ones give null.
        var type = (command.Type ?? string.Empty).Trim().ToLowerInvariant();
        return type switch
        {
            "quote.createmanual" => "Quote draft saved.",
            "quote.createfromtranscript" => "Quote draft saved from transcript.",
            "quote.refinefromtranscript" => "AI quote draft saved.",
            "quote.presentdraft" or "quote.presentmanual" or "quote.presentfromtranscript" => "Quote sent to stage.",
            "stage.clear" => "Stage cleared.",
            _ => null
        };
    }

    /// <summary>
    /// Builds the action phrase that follows the device name in a toast. For example, type
    /// "bible.openchapter" with book "JHN", chapter 3 and verse 16 yields "opened JHN 3:16". An
    /// unmatched type yields an empty string.
    /// </summary>
    private static string DescribeRemoteCommand(RemoteCommandDto command)
    {
        var type = (command.Type ?? string.Empty).Trim().ToLowerInvariant();
        return type switch
        {
            "bible.openbook" => $"opened {FormatBook(command.BookId)}",
            "bible.openchapter" => $"opened {FormatReference(command.BookId, command.Chapter, command.Verse)}",
            "bible.submitreference" => $"presented {FormatQuery(command.Query, "a scripture reference")}",
            "bible.version" => "changed the Bible version",
            "bible.theme" => "changed the Bible theme",
            "bible.selectverse" => $"selected {FormatReference(command.BookId, command.Chapter, command.Verse)}",
            "bible.presentverse" or "search.presentresult" => $"presented {FormatReference(command.BookId, command.Chapter, command.Verse)}",
            "search.context" => $"searched {FormatQuery(command.Query, "scripture")}",
            "autopresent.set" => command.Enabled == true ? "turned auto-present on" : "turned auto-present off",
            "detected.next" => "moved to the next detected verse",
            "detected.previous" => "moved to the previous detected verse",
            "detected.jump" => command.Verse is int verse ? $"jumped to verse {verse}" : "jumped in detected verses",
            "detected.clear" => "cleared detected verses",
            "lyrics.mode" => $"changed lyrics mode to {FormatQuery(command.Mode, "default")}",
            "lyrics.load" => "loaded a song",
            "lyrics.next" => "moved lyrics forward",
            "lyrics.previous" => "moved lyrics back",
            "lyrics.stage" => "staged lyrics",
            "lyrics.theme" => "changed the lyrics theme",
            "stage.clear" => "cleared the stage",
            "quote.createmanual" => "saved a quote draft",
            "quote.createfromtranscript" => "saved a quote from transcript",
            "quote.refinefromtranscript" => "refined a quote",
            "quote.presentdraft" or "quote.presentmanual" or "quote.presentfromtranscript" => "sent a quote to stage",
            _ => string.Empty
        };
    }

    /// <summary>
    /// A null or non-positive chapter leaves only the book. A null or zero verse drops the verse
    /// part: ("JHN", 3, null) gives "JHN 3", and ("JHN", 0, 5) gives "JHN".
    /// </summary>
    private static string FormatReference(string? bookId, int? chapter, int? verse)
    {
        var book = FormatBook(bookId);
        if (chapter is null || chapter < 1)
        {
            return book;
        }

        return verse > 0 ? $"{book} {chapter}:{verse}" : $"{book} {chapter}";
    }

    private static string FormatBook(string? bookId)
    {
        return !string.IsNullOrWhiteSpace(bookId)
            ? bookId.Trim()
            : "scripture";
    }

    /// <summary>
    /// Non-blank values are trimmed and quoted, so "  love " becomes "\"love\"". Blank values use
    /// the fallback phrase unquoted.
    /// </summary>
    private static string FormatQuery(string? value, string fallback)
    {
        return !string.IsNullOrWhiteSpace(value)
            ? $"\"{value.Trim()}\""
            : fallback;
    }

    /// <summary>
    /// Reconnect delays of 0, 2, 5 and 10 seconds for the first four attempts, then 30 seconds for
    /// every later attempt. Because it never returns null, reconnection is never abandoned.
    /// </summary>
    private sealed class RemoteControlRetryPolicy : IRetryPolicy
    {
        public static readonly RemoteControlRetryPolicy Instance = new();

        public TimeSpan? NextRetryDelay(RetryContext retryContext) => retryContext.PreviousRetryCount switch
        {
            0 => TimeSpan.Zero,
            1 => TimeSpan.FromSeconds(2),
            2 => TimeSpan.FromSeconds(5),
            3 => TimeSpan.FromSeconds(10),
            _ => TimeSpan.FromSeconds(30)
        };
    }

    private void StartSnapshotPublisher()
    {
        // The previous source is cancelled here but disposed only in DisposeConnectionAsync.
        _publisherCts?.Cancel();
        _publisherCts = new CancellationTokenSource();
        var token = _publisherCts.Token;
        _ = Task.Run(async () =>
        {
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
            // Cancelling the token makes WaitForNextTickAsync throw. That ends the discarded loop
            // task, which is the only way the loop stops.
            while (await timer.WaitForNextTickAsync(token))
            {
                await PublishSnapshotAsync(token);
            }
        }, token);
    }

    private async Task DisposeConnectionAsync()
    {
        // The publisher is stopped before the connection is disposed, so no new tick starts a
        // publish on a connection being torn down.
        _publisherCts?.Cancel();
        _publisherCts?.Dispose();
        _publisherCts = null;
        if (_connection is not null)
        {
            await _connection.DisposeAsync();
            _connection = null;
        }
    }

    private void RemovePending(string requestId)
    {
        // Matches RequestId ordinally. An unknown ID changes nothing.
        var pending = PendingRequests.FirstOrDefault(p => string.Equals(p.RequestId, requestId, StringComparison.Ordinal));
        if (pending is not null)
        {
            PendingRequests.Remove(pending);
        }
    }

    /// <summary>
    /// Touches ObservableCollections directly, which is why the session-ended handler posts this
    /// call to the UI thread.
    /// </summary>
    private void ResetLocalState()
    {
        IsEnabled = false;
        IsConnected = false;
        SessionCode = string.Empty;
        RemoteUrl = string.Empty;
        SessionExpiresAtUtc = null;
        RemoteQrCode = null;
        _currentAccessToken = string.Empty;
        PendingRequests.Clear();
        ConnectedClients.Clear();
    }

    private string BuildHubUrl()
    {
        // A null BaseUrl falls back to the local address. Trimming the trailing slash keeps a base
        // ending in "/" from producing a double slash before the hub path.
        var baseUrl = (_cloudOptions.BaseUrl ?? "http://localhost:5000").TrimEnd('/');
        return $"{baseUrl}/remotecontrolhub";
    }

    private string BuildRemoteUrl(string code)
    {
        var baseUrl = (_publicWebOptions.BaseUrl ?? "https://telririx.example").TrimEnd('/');
        // The code is escaped for the query string. Since it is always six digits, escaping leaves
        // it unchanged.
        return $"{baseUrl}/remote?code={Uri.EscapeDataString(code)}";
    }

    private static string GenerateSessionCode()
    {
        Span<byte> bytes = stackalloc byte[4];
        RandomNumberGenerator.Fill(bytes);
        // Four random bytes form an unsigned integer that is reduced to 0–999,999. For example,
        // 4,294,967,295 gives 967,295, and "D6" pads 42 to "000042".
        var value = BitConverter.ToUInt32(bytes) % 1_000_000;
        return value.ToString("D6", System.Globalization.CultureInfo.InvariantCulture);
    }

    private static string MaskCode(string code)
    {
        // Keeps only the last two characters for logs, so "123456" logs as "****56". Codes of two
        // characters or fewer become "**".
        return code.Length > 2 ? $"****{code[^2..]}" : "**";
    }

    private static Bitmap? CreateQrCode(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        using var generator = new QRCodeGenerator();
        // ECC level Q lets the code scan even when part of the image is damaged, at the cost of a
        // denser symbol.
        using var data = generator.CreateQrCode(value, QRCodeGenerator.ECCLevel.Q);
        var qr = new PngByteQRCode(data);
        // Eight pixels per module plus quiet-zone borders produce the PNG bytes, which are decoded
        // into an Avalonia Bitmap below.
        var png = qr.GetGraphic(pixelsPerModule: 8, drawQuietZones: true);
        using var stream = new MemoryStream(png);
        return new Bitmap(stream);
    }

    public async ValueTask DisposeAsync()
    {
        // Disposal goes through StopAsync, so the server is told to stop the session before the
        // connection is released.
        await StopAsync();
    }
}
