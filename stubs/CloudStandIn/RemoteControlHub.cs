// Stand-in for the cloud's remote-control hub ({DesktopCloud:BaseUrl}/remotecontrolhub, ASP.NET Core
// SignalR, JSON protocol) and its remote/session-email route. A signed-in desktop registers a
// session code; a phone or browser (the remote page is another program, not served here) asks to
// pair with that code, the desktop approves, trusts or rejects it, and only paired remotes' commands
// are relayed to the desktop, whose results and state go back to them. A trusted remote gets a
// device token (stored hashed in TrustedRemoteDevices) that pairs it again without asking.
// The remote's side of the hub:
//   RequestPairing(code, displayName, deviceToken or null) -> request id, or "" when paired at once
//   SendCommand(code, RemoteCommandDto)
//   events RemotePairingApproved(deviceToken or null), RemotePairingRejected(reason),
//   RemoteState(RemoteControlStateDto), RemoteCommandResult(RemoteCommandResultDto),
//   RemoteSessionEnded(reason)
// No mail is sent: the session e-mail is written to the log.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using TelriRix.Application.DTOs;
using TelriRix.Infrastructure.Data;

namespace TelriRix.CloudStandIn;

/// <summary>A desktop's remote-control session, by its code.</summary>
public sealed class RemoteSession(string code, string userId, DateTime expiresAtUtc)
{
    public string Code { get; } = code;
    public string UserId { get; } = userId;
    public DateTime ExpiresAtUtc { get; } = expiresAtUtc;
    public string DesktopConnectionId { get; set; } = string.Empty;

    /// <summary>Pairing requests waiting for the desktop, by request id.</summary>
    public ConcurrentDictionary<string, RemotePairingWait> Pending { get; } = new();

    /// <summary>Paired remotes: connection id → display name.</summary>
    public ConcurrentDictionary<string, string> Clients { get; } = new();
}

public sealed record RemotePairingWait(string ConnectionId, string DisplayName, string? UserAgent);

public sealed class RemoteSessionRegistry
{
    public ConcurrentDictionary<string, RemoteSession> Sessions { get; } = new();
}

public sealed class RemoteControlHub(RemoteSessionRegistry registry, DesktopTokenService tokens, TelriRixDbContext db) : Hub
{
    private static readonly TimeSpan SessionLifetime = TimeSpan.FromHours(12);

    // ── The desktop's calls ──

    public async Task RegisterDesktop(string code, string accessToken)
    {
        var caller = await tokens.ValidateAsync(accessToken, Context.ConnectionAborted)
            ?? throw new HubException("Sign in again to use remote control.");
        if (string.IsNullOrWhiteSpace(code))
            throw new HubException("A session code is required.");

        var session = registry.Sessions.GetOrAdd(code, c => new RemoteSession(c, caller.UserId, DateTime.UtcNow + SessionLifetime));
        if (session.UserId != caller.UserId)
            throw new HubException("That session code is in use.");

        // A reconnecting desktop registers the same code again from its new connection.
        session.DesktopConnectionId = Context.ConnectionId;
        await Clients.Caller.SendAsync("RemoteDesktopRegistered", code, session.ExpiresAtUtc);
    }

    public async Task StopDesktopSession(string code)
    {
        var session = DesktopSession(code);
        registry.Sessions.TryRemove(code, out _);
        await Clients.Group(GroupName(session)).SendAsync("RemoteSessionEnded", "Remote control stopped on the desktop.");
        foreach (var client in session.Clients.Keys)
            await Groups.RemoveFromGroupAsync(client, GroupName(session));
    }

    public async Task ApprovePairing(string code, string requestId, bool trustDevice)
    {
        var session = DesktopSession(code);
        if (!session.Pending.TryRemove(requestId, out var wait))
            throw new HubException("That pairing request is no longer waiting.");

        string? deviceToken = null;
        if (trustDevice)
        {
            deviceToken = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
            var now = DateTime.UtcNow;
            db.TrustedRemoteDevices.Add(new TrustedRemoteDevice
            {
                Id = Guid.NewGuid(),
                UserId = session.UserId,
                DisplayName = wait.DisplayName,
                TokenHash = DesktopTokenService.Hash(deviceToken),
                UserAgent = wait.UserAgent?[..Math.Min(wait.UserAgent.Length, 512)],
                CreatedAtUtc = now,
                LastSeenAtUtc = now
            });
            await db.SaveChangesAsync();
        }

        await PairAsync(session, wait.ConnectionId, wait.DisplayName, deviceToken);
    }

    public async Task RejectPairing(string code, string requestId)
    {
        var session = DesktopSession(code);
        if (session.Pending.TryRemove(requestId, out var wait))
            await Clients.Client(wait.ConnectionId).SendAsync("RemotePairingRejected", "The desktop declined the pairing request.");
    }

    public Task PublishState(string code, RemoteControlStateDto state)
        => Clients.Group(GroupName(DesktopSession(code))).SendAsync("RemoteState", state);

    public Task SendCommandResult(string code, string clientId, RemoteCommandResultDto result)
    {
        var session = DesktopSession(code);
        return session.Clients.ContainsKey(clientId)
            ? Clients.Client(clientId).SendAsync("RemoteCommandResult", result)
            : Task.CompletedTask;
    }

    // ── The remote's calls ──

    public async Task<string> RequestPairing(string code, string displayName, string? deviceToken)
    {
        var session = OpenSession(code);
        var name = string.IsNullOrWhiteSpace(displayName) ? "Remote device" : displayName.Trim()[..Math.Min(displayName.Trim().Length, 256)];

        if (!string.IsNullOrWhiteSpace(deviceToken))
        {
            var hash = DesktopTokenService.Hash(deviceToken);
            var trusted = await db.TrustedRemoteDevices.FirstOrDefaultAsync(d =>
                d.TokenHash == hash && d.UserId == session.UserId && d.Status == "active");
            if (trusted is not null)
            {
                trusted.LastSeenAtUtc = DateTime.UtcNow;
                await db.SaveChangesAsync();
                await PairAsync(session, Context.ConnectionId, trusted.DisplayName, null);
                return string.Empty;
            }
        }

        var request = new RemotePairingRequestDto
        {
            RequestId = Guid.NewGuid().ToString("N"),
            DisplayName = name,
            RequestedAtUtc = DateTime.UtcNow
        };
        var userAgent = Context.GetHttpContext()?.Request.Headers.UserAgent.ToString();
        session.Pending[request.RequestId] = new RemotePairingWait(Context.ConnectionId, name, userAgent);
        await Clients.Client(session.DesktopConnectionId).SendAsync("RemotePairingRequested", request);
        return request.RequestId;
    }

    public Task SendCommand(string code, RemoteCommandDto command)
    {
        var session = OpenSession(code);
        if (!session.Clients.ContainsKey(Context.ConnectionId))
            throw new HubException("This remote is not paired with the desktop.");

        return Clients.Client(session.DesktopConnectionId).SendAsync("RemoteCommandReceived", Context.ConnectionId, command);
    }

    public override async Task OnDisconnectedAsync(Exception? exception)
    {
        // A remote that leaves is dropped from its session; a desktop that drops keeps its session
        // for its reconnect, which registers the code again.
        foreach (var session in registry.Sessions.Values)
        {
            foreach (var pending in session.Pending.Where(p => p.Value.ConnectionId == Context.ConnectionId))
                session.Pending.TryRemove(pending.Key, out _);
            if (session.Clients.TryRemove(Context.ConnectionId, out _))
                await SendClientsAsync(session);
        }

        await base.OnDisconnectedAsync(exception);
    }

    private async Task PairAsync(RemoteSession session, string connectionId, string displayName, string? deviceToken)
    {
        session.Clients[connectionId] = displayName;
        await Groups.AddToGroupAsync(connectionId, GroupName(session));
        await Clients.Client(connectionId).SendAsync("RemotePairingApproved", deviceToken);
        await SendClientsAsync(session);
    }

    private Task SendClientsAsync(RemoteSession session)
        => Clients.Client(session.DesktopConnectionId).SendAsync("RemoteClientsChanged",
            session.Clients.Select(c => new RemoteConnectedClientDto { ClientId = c.Key, DisplayName = c.Value }).ToList());

    /// <summary>The session this connection registered as its desktop.</summary>
    private RemoteSession DesktopSession(string code)
        => registry.Sessions.TryGetValue(code, out var session) && session.DesktopConnectionId == Context.ConnectionId
            ? session
            : throw new HubException("This connection has not registered that session.");

    /// <summary>A registered session that has not expired, for a remote.</summary>
    private RemoteSession OpenSession(string code)
        => registry.Sessions.TryGetValue(code ?? string.Empty, out var session) && session.ExpiresAtUtc > DateTime.UtcNow
            ? session
            : throw new HubException("No remote-control session has that code.");

    private static string GroupName(RemoteSession session) => "remote:" + session.Code;
}

public static class RemoteControlRoutes
{
    public static void Map(WebApplication app, RouteGroupBuilder authorized)
    {
        app.MapHub<RemoteControlHub>("/remotecontrolhub");

        authorized.MapPost("remote/session-email", (DesktopRemoteSessionEmailRequestDto dto, HttpContext http,
            RemoteSessionRegistry registry, ILogger<RemoteControlHub> logger) =>
        {
            var caller = http.Caller();
            if (!registry.Sessions.TryGetValue(dto.SessionCode, out var session) || session.UserId != caller.UserId)
                return Results.NotFound(DesktopOperationResponseDto.Fail("session_not_found", "No remote-control session of yours has that code."));

            logger.LogWarning(
                "Remote-control session e-mail to {Email} (the stand-in sends no mail): code {Code}, link {Url}, expires {ExpiresAtUtc:u}",
                caller.Email, session.Code, dto.RemoteUrl, session.ExpiresAtUtc);
            return Results.Ok(DesktopOperationResponseDto.Ok($"Session details sent to {caller.Email}."));
        });
    }
}
