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
    /// Optional, so a refresh can be requested without naming a device.
    /// </summary>
    public string? DeviceId { get; set; }
    public string RefreshToken { get; set; } = string.Empty;
}

public sealed class DesktopBrowserAuthStartResponseDto
{
    public string RequestId { get; set; } = string.Empty;
    public string VerifyUrl { get; set; } = string.Empty;
    /// <summary>
    /// After this instant the browser sign-in request can no longer be completed.
    /// </summary>
    public DateTime ExpiresAtUtc { get; set; }
}

/// <summary>
/// Poll body for browser sign-in; CodeVerifier must match the verifier the client generated when it
/// started the request identified by RequestId.
/// </summary>
public sealed class DesktopBrowserAuthPollRequestDto
{
    public string RequestId { get; set; } = string.Empty;
    public string CodeVerifier { get; set; } = string.Empty;
}

public sealed class DesktopBrowserAuthActionRequestDto
{
    public string RequestId { get; set; } = string.Empty;
}
