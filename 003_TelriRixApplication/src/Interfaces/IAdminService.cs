/*
 * Declares the account operations of an administration service: list, lock, unlock, delete and
 * change the roles of users by id. It also reports usage over a time range, totals per usage type,
 * user counts and the health of each configured service. Every member is asynchronous.
 */
using TelriRix.Application.DTOs;
using TelriRix.Domain.Entities;

namespace TelriRix.Application.Interfaces;

/// <summary>Account administration, usage totals and the health of the configured services.</summary>
public interface IAdminService
{
    Task<List<AdminUserDto>> GetAllUsersAsync();
    Task LockUserAsync(string userId);
    Task UnlockUserAsync(string userId);
    Task AssignRoleAsync(string userId, string role);
    Task RemoveRoleAsync(string userId, string role);
    Task DeleteUserAsync(string userId);
    Task<List<UsageDataPoint>> GetAggregateUsageAsync(DateTime from, DateTime to);
    Task<List<UserUsageSummaryDto>> GetUsageByUserAsync(DateTime from, DateTime to);
    Task<List<ServiceHealthDto>> GetSystemHealthAsync();
    Task<int> GetTotalUserCountAsync();
    Task<int> GetActiveUserCountAsync(int days);
    Task<double> GetTotalUsageAsync(UsageType type, DateTime? from = null);
}
