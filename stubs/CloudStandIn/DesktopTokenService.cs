using System.Security.Cryptography;
using System.Text;
using Microsoft.EntityFrameworkCore;
using TelriRix.Application.DTOs;
using TelriRix.Application.Interfaces;
using TelriRix.Infrastructure.Data;

namespace TelriRix.CloudStandIn;

/// <summary>
/// The signed-in desktop behind a request: its account, sign-in session and device, and whether the
/// device holds a seat.
/// </summary>
public sealed record DesktopCaller(string UserId, string Email, Guid SessionId, string DeviceId, bool HasSeat = true);

/// <summary>
/// The stand-in's own desktop sign-in. An access token is "{session id}.{expiry}.{HMAC-SHA256}" and
/// names a DesktopAuthSessions row; it is accepted only while the signature holds, it has not
/// expired, and that row and the device's DesktopDevices row are both active. Refresh tokens are
/// random, kept only as their SHA-256 hash in DesktopRefreshTokens, and rotate on every use; a
/// used one presented again ends its session.
/// </summary>
public sealed class DesktopTokenService(
    IDbContextFactory<TelriRixDbContext> dbFactory,
    IEntitlementService entitlements,
    byte[] signingKey)
{
    public static readonly TimeSpan AccessTokenLifetime = TimeSpan.FromHours(12);
    public static readonly TimeSpan RefreshTokenLifetime = TimeSpan.FromDays(30);

    /// <summary>The signing key from the given file, made there on first use.</summary>
    public static byte[] LoadOrCreateKey(string path)
    {
        if (File.Exists(path))
            return File.ReadAllBytes(path);

        var key = RandomNumberGenerator.GetBytes(32);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, key);
        return key;
    }

    /// <summary>
    /// Signs a device in after its password or browser approval was checked: takes a device seat
    /// (EntitlementService decides), ends the device's earlier sessions and starts a new one.
    /// Returns the tokens, or the denial to send back. A device refused only a seat
    /// (device_limit_exceeded) is signed in without one: its tokens reach only the routes marked
    /// SeatNotRequired, where it can revoke or replace one of the account's devices.
    /// </summary>
    public async Task<(DesktopTokenResponseDto? Tokens, DesktopOperationResponseDto? Denial)> SignInAsync(
        ApplicationUser user, string deviceId, string? deviceName, CancellationToken ct = default)
    {
        deviceId = deviceId.Trim();
        if (deviceId.Length is 0 or > 128)
            return (null, DesktopOperationResponseDto.Fail("invalid_device", "A device id is required."));

        var seat = await entitlements.EnsureDeviceSeatAsync(user.Id, deviceId, ct);
        if (!seat.IsAllowed && seat.FailureCode != "device_limit_exceeded")
        {
            var denial = DesktopOperationResponseDto.Fail(seat.FailureCode ?? "subscription_required", seat.Message ?? "Sign-in is not allowed.");
            denial.Entitlement = seat.Status;
            return (null, denial);
        }

        await using var db = await dbFactory.CreateDbContextAsync(ct);
        var now = DateTime.UtcNow;
        if (seat.IsAllowed)
            await ActivateDeviceAsync(db, user.Id, deviceId, deviceName, now, ct);
        await RevokeSessionsAsync(db, user.Id, deviceId, null, "superseded", now, ct);

        var session = new DesktopAuthSession
        {
            Id = Guid.NewGuid(),
            UserId = user.Id,
            DeviceId = deviceId,
            CreatedAtUtc = now,
            LastSeenAtUtc = now
        };
        db.DesktopAuthSessions.Add(session);
        var refreshToken = AddRefreshToken(db, session, Guid.NewGuid(), null, now);
        await db.SaveChangesAsync(ct);
        return (Issue(session, user.Email ?? string.Empty, refreshToken, now), null);
    }

    /// <summary>Makes the device an active seat of the account, adding it when it is new.</summary>
    public static async Task ActivateDeviceAsync(
        TelriRixDbContext db, string userId, string deviceId, string? deviceName, DateTime now, CancellationToken ct)
    {
        var device = await db.DesktopDevices.FirstOrDefaultAsync(d => d.UserId == userId && d.DeviceId == deviceId, ct);
        if (device is null)
        {
            device = new DesktopDevice { Id = Guid.NewGuid(), UserId = userId, DeviceId = deviceId, CreatedAtUtc = now };
            db.DesktopDevices.Add(device);
        }

        device.Status = "active";
        device.RevokedAtUtc = null;
        device.RevocationReason = null;
        device.LastSeenAtUtc = now;
        if (!string.IsNullOrWhiteSpace(deviceName))
            device.DisplayName = deviceName.Trim()[..Math.Min(deviceName.Trim().Length, 256)];
    }

    /// <summary>
    /// Rotates a refresh token: the presented one is used up and a new pair is issued for the same
    /// session. Null when the token is unknown, used, expired, or its session or device has ended.
    /// </summary>
    public async Task<DesktopTokenResponseDto?> RefreshAsync(string refreshToken, string? deviceId, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(refreshToken))
            return null;

        await using var db = await dbFactory.CreateDbContextAsync(ct);
        var now = DateTime.UtcNow;
        var hash = Hash(refreshToken);
        var record = await db.DesktopRefreshTokens.FirstOrDefaultAsync(r => r.TokenHash == hash, ct);
        if (record is null)
            return null;

        if (record.Status != "active")
        {
            // A used or revoked token presented again may have been stolen: end its session.
            await RevokeSessionsAsync(db, record.UserId, record.DeviceId, record.SessionId, "refresh_token_reuse", now, ct);
            await db.SaveChangesAsync(ct);
            return null;
        }

        if (record.ExpiresAtUtc <= now
            || (!string.IsNullOrWhiteSpace(deviceId) && deviceId != record.DeviceId))
            return null;

        var session = await db.DesktopAuthSessions.FirstOrDefaultAsync(s => s.Id == record.SessionId && s.Status == "active", ct);
        var deviceActive = await db.DesktopDevices.AnyAsync(
            d => d.UserId == record.UserId && d.DeviceId == record.DeviceId && d.Status == "active", ct);
        var user = await db.Users.FirstOrDefaultAsync(u => u.Id == record.UserId, ct);
        if (session is null || !deviceActive || user is null)
            return null;

        // Only one of two concurrent refreshes with the same token gets to use it.
        var used = await db.DesktopRefreshTokens
            .Where(r => r.Id == record.Id && r.Status == "active")
            .ExecuteUpdateAsync(s => s.SetProperty(r => r.Status, "consumed").SetProperty(r => r.ConsumedAtUtc, now), ct);
        if (used != 1)
            return null;

        session.LastSeenAtUtc = now;
        var newToken = AddRefreshToken(db, session, record.FamilyId, record.TokenHash, now);
        await db.SaveChangesAsync(ct);
        return Issue(session, user.Email ?? string.Empty, newToken, now);
    }

    /// <summary>
    /// The caller named by an access token, or null when the token is not accepted; a session whose
    /// device holds no seat is accepted only when seatless is true.
    /// </summary>
    public async Task<DesktopCaller?> ValidateAsync(string accessToken, CancellationToken ct = default, bool seatless = false)
    {
        var parts = accessToken.Split('.');
        if (parts.Length != 3
            || !Guid.TryParseExact(parts[0], "N", out var sessionId)
            || !long.TryParse(parts[1], out var expiresUnix)
            || !CryptographicOperations.FixedTimeEquals(
                Encoding.ASCII.GetBytes(parts[2]), Encoding.ASCII.GetBytes(Sign(parts[0] + "." + parts[1])))
            || DateTimeOffset.FromUnixTimeSeconds(expiresUnix) <= DateTimeOffset.UtcNow)
            return null;

        await using var db = await dbFactory.CreateDbContextAsync(ct);
        var session = await db.DesktopAuthSessions.AsNoTracking()
            .FirstOrDefaultAsync(s => s.Id == sessionId && s.Status == "active", ct);
        if (session is null)
            return null;

        var deviceActive = await db.DesktopDevices.AnyAsync(
            d => d.UserId == session.UserId && d.DeviceId == session.DeviceId && d.Status == "active", ct);
        var email = await db.Users.Where(u => u.Id == session.UserId).Select(u => u.Email).FirstOrDefaultAsync(ct);
        if ((!deviceActive && !seatless) || email is null)
            return null;

        var now = DateTime.UtcNow;
        if (now - session.LastSeenAtUtc > TimeSpan.FromMinutes(1))
        {
            await db.DesktopAuthSessions.Where(s => s.Id == session.Id)
                .ExecuteUpdateAsync(s => s.SetProperty(x => x.LastSeenAtUtc, now), ct);
            await db.DesktopDevices.Where(d => d.UserId == session.UserId && d.DeviceId == session.DeviceId)
                .ExecuteUpdateAsync(s => s.SetProperty(x => x.LastSeenAtUtc, now), ct);
        }

        return new DesktopCaller(session.UserId, email, session.Id, session.DeviceId, deviceActive);
    }

    /// <summary>Ends one sign-in session (logout).</summary>
    public async Task EndSessionAsync(DesktopCaller caller, string reason, CancellationToken ct = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        await RevokeSessionsAsync(db, caller.UserId, caller.DeviceId, caller.SessionId, reason, DateTime.UtcNow, ct);
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Revokes an active device of the account and ends its sessions, so its tokens stop working.
    /// False when the account has no such active device.
    /// </summary>
    public static async Task<bool> RevokeDeviceAsync(
        TelriRixDbContext db, string userId, string deviceId, string reason, CancellationToken ct)
    {
        var device = await db.DesktopDevices.FirstOrDefaultAsync(
            d => d.UserId == userId && d.DeviceId == deviceId && d.Status == "active", ct);
        if (device is null)
            return false;

        var now = DateTime.UtcNow;
        device.Status = "revoked";
        device.RevokedAtUtc = now;
        device.RevocationReason = reason;
        await RevokeSessionsAsync(db, userId, deviceId, null, reason, now, ct);
        return true;
    }

    /// <summary>
    /// Marks the device's active sessions (or only the one named) and their refresh tokens revoked;
    /// the caller saves.
    /// </summary>
    private static async Task RevokeSessionsAsync(
        TelriRixDbContext db, string userId, string deviceId, Guid? sessionId, string reason, DateTime now, CancellationToken ct)
    {
        reason = reason[..Math.Min(reason.Length, 128)];
        var sessions = await db.DesktopAuthSessions
            .Where(s => s.UserId == userId && s.DeviceId == deviceId && s.Status == "active")
            .Where(s => sessionId == null || s.Id == sessionId)
            .ToListAsync(ct);
        foreach (var session in sessions)
        {
            session.Status = "revoked";
            session.RevokedAtUtc = now;
            session.RevocationReason = reason;
        }

        var sessionIds = sessions.Select(s => s.Id).ToList();
        var tokens = await db.DesktopRefreshTokens
            .Where(r => sessionIds.Contains(r.SessionId) && r.Status == "active")
            .ToListAsync(ct);
        foreach (var token in tokens)
        {
            token.Status = "revoked";
            token.RevokedAtUtc = now;
        }
    }

    private static string AddRefreshToken(
        TelriRixDbContext db, DesktopAuthSession session, Guid familyId, string? parentHash, DateTime now)
    {
        var token = Base64Url(RandomNumberGenerator.GetBytes(32));
        db.DesktopRefreshTokens.Add(new DesktopRefreshTokenRecord
        {
            Id = Guid.NewGuid(),
            UserId = session.UserId,
            DeviceId = session.DeviceId,
            SessionId = session.Id,
            FamilyId = familyId,
            TokenHash = Hash(token),
            RotationParentHash = parentHash,
            IssuedAtUtc = now,
            ExpiresAtUtc = now + RefreshTokenLifetime
        });
        return token;
    }

    private DesktopTokenResponseDto Issue(DesktopAuthSession session, string email, string refreshToken, DateTime now)
    {
        var expiresAt = now + AccessTokenLifetime;
        var payload = $"{session.Id:N}.{new DateTimeOffset(expiresAt).ToUnixTimeSeconds()}";
        return new DesktopTokenResponseDto
        {
            AccessToken = payload + "." + Sign(payload),
            RefreshToken = refreshToken,
            AccessTokenExpiresAtUtc = expiresAt,
            UserId = session.UserId,
            Email = email
        };
    }

    private string Sign(string payload) => Base64Url(HMACSHA256.HashData(signingKey, Encoding.ASCII.GetBytes(payload)));

    internal static string Hash(string token) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(token)));

    public static string Base64Url(byte[] bytes)
        => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
