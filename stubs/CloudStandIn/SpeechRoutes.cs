// Stand-in for the streaming speech service (AssemblyAI's temporary-token route and its
// wss://streaming.assemblyai.com/v3/ws streaming socket), which can't be had here.
// speech/token answers a signed-in desktop as the cloud's AssemblyAiSttService does: a short-lived
// token and the websocket URL that carries it, here /v3/ws on this same localhost server.
// The websocket takes binary PCM s16le 16 kHz mono frames and hands them, as they arrive, to a
// recogniser: Debian's pocketsphinx (pocketsphinx_continuous reading raw audio from its standard
// input, with the pocketsphinx-en-us model; CloudStandIn:Recogniser names another command). Each
// utterance it recognises is answered as an ended, formatted Turn message. {"type":"ForceEndpoint"}
// sends the recogniser a second of silence so the current utterance ends; {"type":"Terminate"}
// ends the audio, answers the last utterance and closes.
using System.Diagnostics;
using System.Net.WebSockets;
using System.Text.Json;
using Microsoft.AspNetCore.DataProtection;
using TelriRix.Application.DTOs;

namespace TelriRix.CloudStandIn;

/// <summary>
/// speech/token (its group refuses an account that the plan denies) and the streaming speech
/// websocket /v3/ws.
/// </summary>
public static class SpeechRoutes
{
    private const int SampleRate = 16000;
    private static readonly TimeSpan TokenLifetime = TimeSpan.FromMinutes(10);

    public static void Map(WebApplication app, RouteGroupBuilder authorized)
    {
        authorized.MapGet("speech/token", (HttpContext http, IDataProtectionProvider protection) =>
        {
            var token = Tokens(protection).Protect(http.Caller().UserId, TokenLifetime);
            var socketUrl = new UriBuilder("ws", http.Request.Host.Host, http.Request.Host.Port ?? 80, "/v3/ws")
            {
                Query = $"token={Uri.EscapeDataString(token)}&sample_rate={SampleRate}&encoding=pcm_s16le"
            };
            return Results.Ok(new SpeechConfigDto
            {
                Provider = "AssemblyAI",
                Token = token,
                WebSocketUrl = socketUrl.Uri.ToString(),
                SampleRate = SampleRate
            });
        });

        app.Map("/v3/ws", async (HttpContext http, IDataProtectionProvider protection, IConfiguration config) =>
        {
            if (!http.WebSockets.IsWebSocketRequest)
                return Results.BadRequest();
            try
            {
                Tokens(protection).Unprotect(http.Request.Query["token"].ToString());
            }
            catch (Exception)
            {
                return Results.Unauthorized();
            }

            Process recogniser;
            try
            {
                recogniser = Process.Start(new ProcessStartInfo(
                    config["CloudStandIn:Recogniser"] ?? "pocketsphinx_continuous",
                    ["-infile", "/dev/stdin", "-samprate", SampleRate.ToString(), "-logfn", "/dev/null"])
                {
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true
                })!;
            }
            catch (Exception ex)
            {
                return Results.Problem("The speech recogniser could not be started: " + ex.Message, statusCode: 503);
            }

            using (recogniser)
            using (var socket = await http.WebSockets.AcceptWebSocketAsync())
            {
                await StreamAsync(socket, recogniser, http.RequestAborted);
            }

            return Results.Empty;
        });
    }

    private static ITimeLimitedDataProtector Tokens(IDataProtectionProvider protection) =>
        protection.CreateProtector("TelriRix.CloudStandIn.SpeechToken").ToTimeLimitedDataProtector();

    private static async Task StreamAsync(WebSocket socket, Process recogniser, CancellationToken aborted)
    {
        var audio = recogniser.StandardInput.BaseStream;
        // The recogniser prints one line for each utterance once the speaker pauses (or the audio
        // ends); only this task sends on the socket until it is closed.
        var turns = Task.Run(async () =>
        {
            while (await recogniser.StandardOutput.ReadLineAsync() is { } line)
            {
                var text = line.Trim();
                if (text.Length == 0)
                    continue;

                var turn = JsonSerializer.SerializeToUtf8Bytes(new
                {
                    type = "Turn",
                    transcript = char.ToUpperInvariant(text[0]) + text[1..] + ".",
                    end_of_turn = true,
                    turn_is_formatted = true
                });
                await socket.SendAsync(turn, WebSocketMessageType.Text, endOfMessage: true, CancellationToken.None);
            }
        });

        var buffer = new byte[16 * 1024];
        try
        {
            while (true)
            {
                var frame = await socket.ReceiveAsync(buffer, aborted);
                if (frame.MessageType == WebSocketMessageType.Close)
                    break;

                if (frame.MessageType == WebSocketMessageType.Binary)
                {
                    await audio.WriteAsync(buffer.AsMemory(0, frame.Count), aborted);
                    await audio.FlushAsync(aborted);
                    continue;
                }

                var type = MessageType(buffer.AsSpan(0, frame.Count));
                if (type == "Terminate")
                    break;
                if (type == "ForceEndpoint")
                {
                    await audio.WriteAsync(new byte[SampleRate * 2], aborted);
                    await audio.FlushAsync(aborted);
                }
            }
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or IOException)
        {
        }
        finally
        {
            // The end of the audio makes the recogniser answer the utterance in progress and exit.
            try { audio.Close(); } catch (IOException) { }
            try { await turns.WaitAsync(TimeSpan.FromSeconds(10)); } catch (Exception) { }
            if (!recogniser.HasExited)
                recogniser.Kill();
            if (socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
            {
                try { await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "terminated", CancellationToken.None); }
                catch (WebSocketException) { }
            }
        }
    }

    private static string? MessageType(ReadOnlySpan<byte> json)
    {
        try
        {
            var reader = new Utf8JsonReader(json);
            using var doc = JsonDocument.ParseValue(ref reader);
            return doc.RootElement.TryGetProperty("type", out var type) ? type.GetString() : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
