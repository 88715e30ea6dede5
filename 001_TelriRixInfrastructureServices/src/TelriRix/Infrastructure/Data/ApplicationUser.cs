using Microsoft.AspNetCore.Identity;

namespace TelriRix.Infrastructure.Data;

/// <summary>A cloud account, with its profile and its settings as one JSON blob.</summary>
public class ApplicationUser : IdentityUser
{
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    public string? Organisation { get; set; }
    public string? SettingsJson { get; set; }
}
