/*
 * Declares entitlement checks for a user: reading status, deciding whether the account is usable
 * or a device may take a seat, and looking up limits by plan code without a user.
 */
using TelriRix.Application.DTOs;

namespace TelriRix.Application.Interfaces;

public interface IEntitlementService
{
    Task<EntitlementStatusDto> GetStatusAsync(string userId, CancellationToken ct = default);
    Task<EntitlementDecision> EnsureUsableAsync(string userId, CancellationToken ct = default);
    Task<EntitlementDecision> EnsureDeviceSeatAsync(string userId, string deviceId, CancellationToken ct = default);
    EntitlementQuotaDto GetPlanLimits(string planCode);
}
