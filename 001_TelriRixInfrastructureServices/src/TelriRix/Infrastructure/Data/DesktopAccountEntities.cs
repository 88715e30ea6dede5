namespace TelriRix.Infrastructure.Data;

/// <summary>A desktop signed in to an account; it takes one device seat while active.</summary>
public class DesktopDevice : IAccountDevice
{
    public Guid Id { get; set; }
    public string UserId { get; set; } = string.Empty;
    public string DeviceId { get; set; } = string.Empty;
    public string? DisplayName { get; set; }
    public string Status { get; set; } = "active";
    public DateTime CreatedAtUtc { get; set; }
    public DateTime LastSeenAtUtc { get; set; }
    public DateTime? RevokedAtUtc { get; set; }
    public string? RevocationReason { get; set; }
}

/// <summary>One sign-in of a desktop device.</summary>
public class DesktopAuthSession
{
    public Guid Id { get; set; }
    public string UserId { get; set; } = string.Empty;
    public string DeviceId { get; set; } = string.Empty;
    public string Status { get; set; } = "active";
    public DateTime CreatedAtUtc { get; set; }
    public DateTime LastSeenAtUtc { get; set; }
    public DateTime? RevokedAtUtc { get; set; }
    public string? RevocationReason { get; set; }
}

/// <summary>A sign-in started on the desktop and finished in the browser (PKCE).</summary>
public class DesktopBrowserAuthRequest
{
    public Guid Id { get; set; }
    public string RequestId { get; set; } = string.Empty;
    public string DeviceId { get; set; } = string.Empty;
    public string? DeviceName { get; set; }
    public string CodeChallenge { get; set; } = string.Empty;
    public string CodeChallengeMethod { get; set; } = "S256";
    public string Status { get; set; } = "pending";
    public string? UserId { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime ExpiresAtUtc { get; set; }
    public DateTime? ApprovedAtUtc { get; set; }
    public DateTime? ConsumedAtUtc { get; set; }
}

/// <summary>A refresh token, kept only as its hash; rotation links a token to its parent.</summary>
public class DesktopRefreshTokenRecord
{
    public Guid Id { get; set; }
    public string UserId { get; set; } = string.Empty;
    public string DeviceId { get; set; } = string.Empty;
    public Guid SessionId { get; set; }
    public Guid FamilyId { get; set; }
    public string TokenHash { get; set; } = string.Empty;
    public string? RotationParentHash { get; set; }
    public string Status { get; set; } = "active";
    public DateTime IssuedAtUtc { get; set; }
    public DateTime ExpiresAtUtc { get; set; }
    public DateTime? ConsumedAtUtc { get; set; }
    public DateTime? RevokedAtUtc { get; set; }
}

/// <summary>A phone or browser trusted to control a desktop remotely without asking again.</summary>
public class TrustedRemoteDevice : IAccountDevice
{
    public Guid Id { get; set; }
    public string UserId { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string TokenHash { get; set; } = string.Empty;
    public string? UserAgent { get; set; }
    public string Status { get; set; } = "active";
    public DateTime CreatedAtUtc { get; set; }
    public DateTime LastSeenAtUtc { get; set; }
    public DateTime? RevokedAtUtc { get; set; }
    public string? RevocationReason { get; set; }
}

/// <summary>A device let in to an account (a desktop, a trusted remote), listed active first.</summary>
public interface IAccountDevice
{
    string UserId { get; }
    string Status { get; }
    DateTime LastSeenAtUtc { get; }
}
