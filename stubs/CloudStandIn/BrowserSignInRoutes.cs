using System.Net;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using TelriRix.Application.DTOs;
using TelriRix.Infrastructure.Data;

namespace TelriRix.CloudStandIn;

/// <summary>
/// auth/browser/start and auth/browser/poll (PKCE S256, DesktopBrowserAuthRequests), and the small
/// page at /desktop-sign-in that the desktop opens in the browser, where the user signs in with
/// e-mail and password to approve (or cancel) the request.
/// </summary>
public static class BrowserSignInRoutes
{
    private const string PagePath = "/desktop-sign-in";
    private static readonly TimeSpan RequestLifetime = TimeSpan.FromMinutes(10);

    public static void Map(WebApplication app, RouteGroupBuilder api)
    {
        api.MapPost("auth/browser/start", async (DesktopBrowserAuthStartRequestDto dto, HttpContext http, TelriRixDbContext db) =>
        {
            var deviceId = dto.DeviceId.Trim();
            if (deviceId.Length is 0 or > 128
                || dto.CodeChallengeMethod != "S256"
                || dto.CodeChallenge.Length is < 43 or > 128)
                return Results.BadRequest(DesktopOperationResponseDto.Fail("invalid_request", "A device id and an S256 code challenge are required."));

            var now = DateTime.UtcNow;
            var request = new DesktopBrowserAuthRequest
            {
                Id = Guid.NewGuid(),
                RequestId = DesktopTokenService.Base64Url(RandomNumberGenerator.GetBytes(24)),
                DeviceId = deviceId,
                DeviceName = dto.DeviceName?[..Math.Min(dto.DeviceName.Length, 256)],
                CodeChallenge = dto.CodeChallenge,
                CodeChallengeMethod = "S256",
                CreatedAtUtc = now,
                ExpiresAtUtc = now + RequestLifetime
            };
            db.DesktopBrowserAuthRequests.Add(request);
            await db.SaveChangesAsync();

            return Results.Ok(new DesktopBrowserAuthStartResponseDto
            {
                RequestId = request.RequestId,
                VerifyUrl = $"{http.Request.Scheme}://{http.Request.Host}{PagePath}?requestId={Uri.EscapeDataString(request.RequestId)}",
                ExpiresAtUtc = request.ExpiresAtUtc
            });
        });

        api.MapPost("auth/browser/poll", async (DesktopBrowserAuthPollRequestDto dto, TelriRixDbContext db,
            UserManager<ApplicationUser> users, DesktopTokenService tokens) =>
        {
            var request = await db.DesktopBrowserAuthRequests.FirstOrDefaultAsync(r => r.RequestId == dto.RequestId);
            if (request is null || request.ExpiresAtUtc <= DateTime.UtcNow || !VerifierMatches(dto.CodeVerifier, request.CodeChallenge))
                return Results.Unauthorized();

            switch (request.Status)
            {
                case "pending":
                    return Results.Ok(new DesktopOperationResponseDto { Code = "pending", Message = "Waiting for approval in the browser." });
                case "denied":
                    return Results.Ok(DesktopOperationResponseDto.Fail("browser_auth_denied", "Browser sign-in was cancelled."));
                case not "approved":
                    return Results.Unauthorized();
            }

            // Only one poll gets to use an approval.
            var consumed = await db.DesktopBrowserAuthRequests
                .Where(r => r.Id == request.Id && r.Status == "approved")
                .ExecuteUpdateAsync(s => s.SetProperty(r => r.Status, "consumed").SetProperty(r => r.ConsumedAtUtc, DateTime.UtcNow));
            var user = request.UserId is null ? null : await users.FindByIdAsync(request.UserId);
            if (consumed != 1 || user is null)
                return Results.Unauthorized();

            // A refusal (no usable plan) goes back as a 2xx coded answer, which ends the desktop's
            // polling with that result.
            var (issued, denial) = await tokens.SignInAsync(user, request.DeviceId, request.DeviceName);
            return issued is not null ? Results.Ok(issued) : Results.Ok(denial);
        });

        app.MapGet(PagePath, async (string? requestId, TelriRixDbContext db) =>
        {
            var request = await FindOpenRequestAsync(db, requestId);
            if (request is null)
                return Page("This sign-in request has expired or was already used. Start again in TelriRix.");

            return Page($"""
                <p>Sign in to approve TelriRix on <b>{Encode(request.DeviceName ?? request.DeviceId)}</b>.</p>
                <form method="post" action="{PagePath}">
                  <input type="hidden" name="requestId" value="{Encode(request.RequestId)}">
                  <p><label>E-mail<br><input name="email" type="email" required autofocus></label></p>
                  <p><label>Password<br><input name="password" type="password" required></label></p>
                  <p><button name="action" value="approve">Sign in and approve</button>
                     <button name="action" value="deny" formnovalidate>Cancel</button></p>
                </form>
                """);
        });

        app.MapPost(PagePath, async (HttpRequest http, TelriRixDbContext db, UserManager<ApplicationUser> users) =>
        {
            var form = await http.ReadFormAsync();
            var request = await FindOpenRequestAsync(db, form["requestId"]);
            if (request is null)
                return Page("This sign-in request has expired or was already used. Start again in TelriRix.");

            if (form["action"] == "deny")
            {
                request.Status = "denied";
                await db.SaveChangesAsync();
                return Page("Sign-in cancelled. You can close this page.");
            }

            var user = await AuthRoutes.CheckPasswordAsync(users, form["email"].ToString(), form["password"].ToString());
            if (user is null)
                return Page($"""<p>Email or password is incorrect.</p><p><a href="{PagePath}?requestId={Uri.EscapeDataString(request.RequestId)}">Try again</a></p>""");

            request.Status = "approved";
            request.UserId = user.Id;
            request.ApprovedAtUtc = DateTime.UtcNow;
            await db.SaveChangesAsync();
            return Page("Signed in. Return to TelriRix; you can close this page.");
        });
    }

    /// <summary>base64url(SHA256(ASCII verifier)) must equal the challenge sent at start.</summary>
    private static bool VerifierMatches(string? verifier, string challenge)
    {
        if (string.IsNullOrEmpty(verifier))
            return false;

        var computed = DesktopTokenService.Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        return CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(computed), Encoding.ASCII.GetBytes(challenge));
    }

    private static Task<DesktopBrowserAuthRequest?> FindOpenRequestAsync(TelriRixDbContext db, string? requestId)
    {
        var now = DateTime.UtcNow;
        return db.DesktopBrowserAuthRequests.FirstOrDefaultAsync(
            r => r.RequestId == requestId && r.Status == "pending" && r.ExpiresAtUtc > now);
    }

    private static IResult Page(string body)
        => Results.Content($"""
            <!doctype html>
            <html><head><meta charset="utf-8"><title>TelriRix sign-in</title></head>
            <body style="font-family: sans-serif; max-width: 28em; margin: 3em auto">
            <h1>TelriRix</h1>
            {(body.StartsWith('<') ? body : $"<p>{Encode(body)}</p>")}
            </body></html>
            """, "text/html; charset=utf-8");

    private static string Encode(string value) => WebUtility.HtmlEncode(value);
}
