/*
 * Provides admin operations over ASP.NET Core Identity users and their usage records, plus a
 * health report built only from configuration values. User listings and per-user summaries combine
 * Identity users with usage totals grouped by user and type, and the grouping happens in the
 * database where the query allows. Lock, unlock, role and delete actions go through UserManager.
 * Each method that touches usage records creates its own context from the factory and disposes it
 * when the method ends, so no context is shared between calls.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using TelriRix.Application.Configuration;
using TelriRix.Application.DTOs;
using TelriRix.Application.Interfaces;
using TelriRix.Domain.Entities;
using TelriRix.Infrastructure.Data;

namespace TelriRix.Infrastructure.Services;

public class AdminService : IAdminService
{
    private readonly UserManager<ApplicationUser> _userManager;
    private readonly IDbContextFactory<TelriRixDbContext> _dbFactory;
    private readonly IOptions<SttOptions> _sttOptions;
    private readonly IOptions<AssemblyAiOptions> _assemblyAiOptions;
    private readonly IOptions<AzureSpeechOptions> _azureSpeechOptions;
    private readonly IOptions<OpenRouterOptions> _openRouterOptions;
    private readonly IOptions<QdrantOptions> _qdrantOptions;
    private readonly IOptions<R2Options> _r2Options;
    private readonly IConfiguration _configuration;

    public AdminService(
        UserManager<ApplicationUser> userManager,
        IDbContextFactory<TelriRixDbContext> dbFactory,
        IOptions<SttOptions> sttOptions,
        IOptions<AssemblyAiOptions> assemblyAiOptions,
        IOptions<AzureSpeechOptions> azureSpeechOptions,
        IOptions<OpenRouterOptions> openRouterOptions,
        IOptions<QdrantOptions> qdrantOptions,
        IOptions<R2Options> r2Options,
        IConfiguration configuration)
    {
        _userManager = userManager;
        _dbFactory = dbFactory;
        _sttOptions = sttOptions;
        _assemblyAiOptions = assemblyAiOptions;
        _azureSpeechOptions = azureSpeechOptions;
        _openRouterOptions = openRouterOptions;
        _qdrantOptions = qdrantOptions;
        _r2Options = r2Options;
        _configuration = configuration;
    }

    public async Task<List<AdminUserDto>> GetAllUsersAsync()
    {
        var users = await _userManager.Users.OrderBy(u => u.Email).ToListAsync();

        // Fetch aggregated usage for all users in a single query
        using var db = await _dbFactory.CreateDbContextAsync();
        // Grouping by user and type runs in the database and returns one row per pair, loaded
        // once. Each user below then scans this list in memory instead of issuing a query per
        // user.
        var usageByUserAndType = await db.UsageRecords
            .GroupBy(r => new { r.UserId, r.Type })
            .Select(g => new { g.Key.UserId, g.Key.Type, Total = g.Sum(r => r.Quantity) })
            .ToListAsync();

        var result = new List<AdminUserDto>();
        foreach (var user in users)
        {
            // Roles still cost one UserManager call per user.
            var roles = (await _userManager.GetRolesAsync(user)).ToList();
            // Keys are unique because the grouping includes Type. A user with no records gets an
            // empty dictionary.
            var usage = usageByUserAndType
                .Where(u => u.UserId == user.Id)
                .ToDictionary(u => u.Type, u => u.Total);

            // IsLockedOut is true only for a lockout end in the future; a past end date counts as
            // unlocked.
            result.Add(new AdminUserDto
            {
                Id = user.Id,
                Email = user.Email!,
                FirstName = user.FirstName,
                LastName = user.LastName,
                Organisation = user.Organisation,
                EmailConfirmed = user.EmailConfirmed,
                IsLockedOut = user.LockoutEnd.HasValue && user.LockoutEnd.Value > DateTimeOffset.UtcNow,
                Roles = roles,
                UsageSummary = usage
            });
        }

        return result;
    }

    public async Task LockUserAsync(string userId)
    {
        var user = await _userManager.FindByIdAsync(userId);
        // An unknown id returns silently; the same holds for unlock and both role methods.
        if (user is null) return;

        // Identity treats a user as locked out only when lockout is enabled, so it is switched on
        // before the end date is set.
        await _userManager.SetLockoutEnabledAsync(user, true);
        // An end date 100 years ahead acts as a permanent lock until UnlockUserAsync clears it.
        await _userManager.SetLockoutEndDateAsync(user, DateTimeOffset.UtcNow.AddYears(100));
        // A new security stamp makes sessions issued under the old stamp fail when stamp
        // validation next runs.
        await _userManager.UpdateSecurityStampAsync(user);
    }

    public async Task UnlockUserAsync(string userId)
    {
        var user = await _userManager.FindByIdAsync(userId);
        if (user is null) return;

        // Clearing the end date leaves lockout enabled, so the normal failed-attempt lockout still
        // applies.
        await _userManager.SetLockoutEndDateAsync(user, null);
        // Resetting the failed count keeps earlier failures from locking the account again right
        // away.
        await _userManager.ResetAccessFailedCountAsync(user);
    }

    public async Task AssignRoleAsync(string userId, string role)
    {
        var user = await _userManager.FindByIdAsync(userId);
        if (user is null) return;
        // The membership check makes repeated assignment a no-op.
        if (!await _userManager.IsInRoleAsync(user, role))
            await _userManager.AddToRoleAsync(user, role);
    }

    public async Task RemoveRoleAsync(string userId, string role)
    {
        var user = await _userManager.FindByIdAsync(userId);
        if (user is null) return;
        if (await _userManager.IsInRoleAsync(user, role))
            await _userManager.RemoveFromRoleAsync(user, role);
    }

    public async Task DeleteUserAsync(string userId)
    {
        // Remove usage records first
        using var db = await _dbFactory.CreateDbContextAsync();
        // Usage rows are deleted in the database without being loaded, and before the user lookup,
        // so they are removed even when no user has that id.
        await db.UsageRecords.Where(r => r.UserId == userId).ExecuteDeleteAsync();

        var user = await _userManager.FindByIdAsync(userId);
        if (user is not null)
            await _userManager.DeleteAsync(user);
    }

    public async Task<List<UsageDataPoint>> GetAggregateUsageAsync(DateTime from, DateTime to)
    {
        using var db = await _dbFactory.CreateDbContextAsync();
        // Both ends of the range are inclusive. Records are loaded into memory so grouping can use
        // Timestamp.Date, which splits records at midnight: one at 23:59 and one at 00:01 the next
        // day give separate points.
        var records = await db.UsageRecords
            .Where(r => r.Timestamp >= from && r.Timestamp <= to)
            .ToListAsync();

        return records
            .GroupBy(r => new { r.Timestamp.Date, r.Type })
            .Select(g => new UsageDataPoint(g.Key.Date, g.Key.Type, g.Sum(r => r.Quantity)))
            .OrderBy(p => p.Date)
            .ToList();
    }

    public async Task<List<UserUsageSummaryDto>> GetUsageByUserAsync(DateTime from, DateTime to)
    {
        using var db = await _dbFactory.CreateDbContextAsync();
        // Here the grouping runs in the database, giving one total per user and type within the
        // inclusive range.
        var records = await db.UsageRecords
            .Where(r => r.Timestamp >= from && r.Timestamp <= to)
            .GroupBy(r => new { r.UserId, r.Type })
            .Select(g => new { g.Key.UserId, g.Key.Type, Total = g.Sum(r => r.Quantity) })
            .ToListAsync();

        var userIds = records.Select(r => r.UserId).Distinct().ToList();
        // Ids that match no Identity user are dropped from the result.
        var users = await _userManager.Users.Where(u => userIds.Contains(u.Id)).ToListAsync();

        return users.Select(u =>
        {
            var byType = records.Where(r => r.UserId == u.Id)
                .ToDictionary(r => r.Type, r => r.Total);
            // TotalUsage adds all types together; totals of 30 and 12 give 42, and users are then
            // ordered from highest total down.
            return new UserUsageSummaryDto
            {
                UserId = u.Id,
                Email = u.Email!,
                FirstName = u.FirstName,
                LastName = u.LastName,
                TotalUsage = byType.Values.Sum(),
                ByType = byType
            };
        }).OrderByDescending(u => u.TotalUsage).ToList();
    }

    public async Task<List<ServiceHealthDto>> GetSystemHealthAsync()
    {
        var services = new List<ServiceHealthDto>();

        // STT – check based on active provider
        var sttProvider = _sttOptions.Value.Provider ?? "AssemblyAI";
        // A null provider falls back to AssemblyAI. The comparison ignores case, and every other
        // value, including unrecognised names, takes the Azure branch.
        if (string.Equals(sttProvider, "AssemblyAI", StringComparison.OrdinalIgnoreCase))
        {
            var configured = IsConfigured(_assemblyAiOptions.Value.ApiKey);
            services.Add(new ServiceHealthDto(
                "STT (AssemblyAI)",
                configured ? ServiceHealthStatus.Healthy : ServiceHealthStatus.Failing,
                configured ? "API key configured" : "API key not set"));
        }
        else
        {
            var configured = IsConfigured(_azureSpeechOptions.Value.Key);
            // The region is only used in the display name, with a placeholder when unset.
            var region = _azureSpeechOptions.Value.Region ?? "unknown";
            services.Add(new ServiceHealthDto(
                $"STT (Azure – {region})",
                configured ? ServiceHealthStatus.Healthy : ServiceHealthStatus.Failing,
                configured ? "API key configured" : "API key not set"));
        }

        // OpenRouter (AI chat + embeddings)
        var orConfigured = IsConfigured(_openRouterOptions.Value.ApiKey);
        // The chat model is shown only when the key is configured.
        services.Add(new ServiceHealthDto(
            "OpenRouter (AI & Embeddings)",
            orConfigured ? ServiceHealthStatus.Healthy : ServiceHealthStatus.Failing,
            orConfigured ? $"Chat model: {_openRouterOptions.Value.ChatModel}" : "API key not set"));

        // Qdrant – treated as Degraded (not failing) because SqliteVectorStore works as a fallback
        var qdrantUrl = _qdrantOptions.Value.Url;
        // Besides the YOUR_ prefix test, a URL containing the template cluster marker anywhere is
        // treated as unconfigured.
        var qdrantConfigured = IsConfigured(qdrantUrl) && !qdrantUrl.Contains("YOUR_CLUSTER_ID");
        services.Add(new ServiceHealthDto(
            "Qdrant (Vector Search)",
            qdrantConfigured ? ServiceHealthStatus.Healthy : ServiceHealthStatus.Degraded,
            qdrantConfigured ? $"URL: {qdrantUrl}" : "Not configured — local SQLite fallback active"));

        // R2 (Cloudflare)
        var r2Configured = IsConfigured(_r2Options.Value.AccessKeyId);
        // Only the access key id is checked for R2.
        services.Add(new ServiceHealthDto(
            "Cloudflare R2 (Background Storage)",
            r2Configured ? ServiceHealthStatus.Healthy : ServiceHealthStatus.Degraded,
            r2Configured ? "Configured" : "Access key not set — uploads will fail"));

        // Email
        var emailConfigured = IsConfigured(_configuration["Resend:ApiToken"] ?? Environment.GetEnvironmentVariable("RESEND_APITOKEN"));
        // The environment variable is read only when the configuration key is absent (null); an
        // empty configured value does not fall back.
        services.Add(new ServiceHealthDto(
            "Email (Resend)",
            emailConfigured ? ServiceHealthStatus.Healthy : ServiceHealthStatus.Degraded,
            emailConfigured ? "API token configured" : "API token not set — emails will fail"));

        // Nothing is awaited, so the report reflects configuration only, not whether the services
        // can be reached.
        return services;
    }

    public async Task<int> GetTotalUserCountAsync() =>
        await _userManager.Users.CountAsync();

    public async Task<int> GetActiveUserCountAsync(int days)
    {
        // With days = 7, any user with at least one usage record in the last 7×24 hours counts as
        // active; sign-ins are not considered.
        var cutoff = DateTime.UtcNow.AddDays(-days);
        using var db = await _dbFactory.CreateDbContextAsync();
        return await db.UsageRecords
            .Where(r => r.Timestamp >= cutoff)
            .Select(r => r.UserId)
            .Distinct()
            .CountAsync();
    }

    public async Task<double> GetTotalUsageAsync(UsageType type, DateTime? from = null)
    {
        using var db = await _dbFactory.CreateDbContextAsync();
        var query = db.UsageRecords.Where(r => r.Type == type);
        if (from.HasValue)
            query = query.Where(r => r.Timestamp >= from.Value);
        // Summing as nullable double gives null when no rows match, which becomes 0.
        return await query.SumAsync(r => (double?)r.Quantity) ?? 0;
    }

    /// <summary>
    /// Whitespace-only values and template placeholders such as "YOUR_API_KEY" count as unset; the
    /// prefix check ignores case.
    /// </summary>
    private static bool IsConfigured(string? value) =>
        !string.IsNullOrWhiteSpace(value) && !value.StartsWith("YOUR_", StringComparison.OrdinalIgnoreCase);
}
