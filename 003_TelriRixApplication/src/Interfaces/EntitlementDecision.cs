/*
 * Carries the result of an entitlement check: an allow flag, an optional failure code and message,
 * and the status snapshot. Allow sets only the flag and status, while Deny also fills the code and
 * message.
 */
using EntitlementStatus = TelriRix.Application.DTOs.EntitlementStatusDto;

namespace TelriRix.Application.Interfaces;

public sealed class EntitlementDecision
{
    public bool IsAllowed { get; init; }
    public string? FailureCode { get; init; }
    public string? Message { get; init; }
    public EntitlementStatus Status { get; init; } = new();

    public static EntitlementDecision Allow(EntitlementStatus status) => new()
    {
        IsAllowed = true,
        Status = status
    };

    public static EntitlementDecision Deny(EntitlementStatus status, string code, string message) => new()
    {
        IsAllowed = false,
        Status = status,
        FailureCode = code,
        Message = message
    };
}
