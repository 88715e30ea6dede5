/*
 * Request and reply shapes for desktop sign-in: password login, registration, password reset and
 * change, confirmation resend, token refresh, and a browser sign-in that is started and then
 * polled by RequestId. The classes are sealed and their properties are mutable. String properties
 * start as empty strings, so an unset value reads as empty, not null.
 */
namespace TelriRix.Application.DTOs;

public sealed class DesktopForgotPasswordRequestDto
{
    public string Email { get; set; } = string.Empty;
}

public sealed class DesktopResendConfirmationRequestDto
{
    public string Email { get; set; } = string.Empty;
}

public sealed class DesktopRefreshRequestDto
{
    /// <summary>
    /// DeviceId is nullable here, unlike in DesktopAuthRequestDto and
    /// DesktopBrowserAuthStartRequestDto, where it starts as an empty string.
    /// </summary>
    public string? DeviceId { get; set; }
    public string RefreshToken { get; set; } = string.Empty;
}

public sealed class DesktopBrowserAuthStartResponseDto
{
    public string RequestId { get; set; } = string.Empty;
    public string VerifyUrl { get; set; } = string.Empty;
    /// <summary>
    /// Nothing initialises ExpiresAtUtc, so it reads as DateTime.MinValue until it is set.
    /// </summary>
    public DateTime ExpiresAtUtc { get; set; }
}

public sealed class DesktopBrowserAuthPollRequestDto
{
    public string RequestId { get; set; } = string.Empty;
    /// <summary>
    /// Under the S256 method named at start, the challenge is the base64url-encoded SHA-256 hash of
    /// this verifier.
    /// </summary>
    public string CodeVerifier { get; set; } = string.Empty;
}

public sealed class DesktopBrowserAuthActionRequestDto
{
    public string RequestId { get; set; } = string.Empty;
}

public sealed class DesktopAuthRequestDto
{
    public string Email { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string DeviceId { get; set; } = string.Empty;
    public string? DeviceName { get; set; }
}

/// <summary>The tokens a sign-in, browser sign-in or refresh hands back.</summary>
public sealed class DesktopTokenResponseDto
{
    public string AccessToken { get; set; } = string.Empty;
    public string RefreshToken { get; set; } = string.Empty;
    public DateTime AccessTokenExpiresAtUtc { get; set; }
    public string UserId { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
}

public sealed class DesktopRegisterRequestDto
{
    public string Email { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    public string? Organisation { get; set; }
}

public sealed class DesktopResetPasswordRequestDto
{
    public string Email { get; set; } = string.Empty;
    public string Token { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
}

public sealed class DesktopChangePasswordRequestDto
{
    public string CurrentPassword { get; set; } = string.Empty;
    public string NewPassword { get; set; } = string.Empty;
}

public sealed class DesktopBrowserAuthStartRequestDto
{
    public string DeviceId { get; set; } = string.Empty;
    public string? DeviceName { get; set; }
    public string CodeChallenge { get; set; } = string.Empty;
    /// <summary>
    /// This defaults to S256, so a client that omits the method is read as using a hashed challenge
    /// rather than the plain one.
    /// </summary>
    public string CodeChallengeMethod { get; set; } = "S256";
}

/// <summary>The answer of me/ping: who the token belongs to and what the account may use.</summary>
public sealed class DesktopPingResponseDto
{
    public string UserId { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public EntitlementStatusDto? Entitlement { get; set; }
}
