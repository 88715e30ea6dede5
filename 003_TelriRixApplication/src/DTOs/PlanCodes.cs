/*
 * Plan code constants, with a normaliser that maps any input onto one of the three.
 */
namespace TelriRix.Application.DTOs;

public static class PlanCodes
{
    public const string Vine = "vine";
    public const string Branch = "branch";
    public const string Fruitful = "fruitful";

    public static string Normalize(string? value)
    {
        var normalized = (value ?? string.Empty).Trim().ToLowerInvariant();
        // For example, " Fruitful " gives fruitful, while null, empty or unknown text gives vine.
        return normalized is Branch or Fruitful ? normalized : Vine;
    }
}
