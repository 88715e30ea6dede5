using System.Security.Claims;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Options;

namespace TelriRix.CloudStandIn;

/// <summary>
/// Checks "Authorization: Bearer …" on every authorized route with DesktopTokenService; a token
/// that is not accepted gets 401.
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

        var caller = await tokens.ValidateAsync(header["Bearer ".Length..].Trim(), Context.RequestAborted);
        if (caller is null)
            return AuthenticateResult.Fail("The access token is not valid.");

        Context.Items[typeof(DesktopCaller)] = caller;
        var identity = new ClaimsIdentity([new Claim(ClaimTypes.NameIdentifier, caller.UserId)], SchemeName);
        return AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), SchemeName));
    }
}

public static class DesktopCallerExtensions
{
    /// <summary>The caller that DesktopBearerHandler let through; only on authorized routes.</summary>
    public static DesktopCaller Caller(this HttpContext http) => (DesktopCaller)http.Items[typeof(DesktopCaller)]!;
}
