using System.Security.Claims;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Options;

namespace TelriRix.CloudStandIn;

/// <summary>
/// Checks "Authorization: Bearer …" on every authorized route with DesktopTokenService; a token
/// that is not accepted gets 401, as does one of a device without a seat on a route not marked
/// SeatNotRequired.
/// </summary>
public sealed class DesktopBearerHandler(
    IOptionsMonitor<AuthenticationSchemeOptions> options,
    ILoggerFactory logger,
    UrlEncoder encoder,
    DesktopTokenService tokens) : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
{
    public const string SchemeName = "DesktopBearer";

    protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        var header = Request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            return AuthenticateResult.NoResult();

        var seatless = Context.GetEndpoint()?.Metadata.GetMetadata<SeatNotRequired>() is not null;
        var caller = await tokens.ValidateAsync(header["Bearer ".Length..].Trim(), Context.RequestAborted, seatless);
        if (caller is null)
            return AuthenticateResult.Fail("The access token is not valid.");

        Context.Items[typeof(DesktopCaller)] = caller;
        var identity = new ClaimsIdentity([new Claim(ClaimTypes.NameIdentifier, caller.UserId)], SchemeName);
        return AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), SchemeName));
    }
}

/// <summary>
/// Marks the routes a desktop signed in without a device seat may call: its check, the account's
/// devices, revoking or replacing one, and signing out.
/// </summary>
public sealed class SeatNotRequired;

public static class DesktopCallerExtensions
{
    /// <summary>The caller that DesktopBearerHandler let through; only on authorized routes.</summary>
    public static DesktopCaller Caller(this HttpContext http) => (DesktopCaller)http.Items[typeof(DesktopCaller)]!;
}
