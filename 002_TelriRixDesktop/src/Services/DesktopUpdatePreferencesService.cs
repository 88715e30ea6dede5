/*
 * Stores the single "download updates automatically" preference as a string row in SystemSettings,
 * and opens a short-lived DbContext from the factory for each call.
 */
using Microsoft.EntityFrameworkCore;
using TelriRix.Domain.Entities;
using TelriRix.Infrastructure.Data;

namespace TelriRix.Desktop.Services;

public sealed class DesktopUpdatePreferencesService : IDesktopUpdatePreferencesService
{
    internal const string DownloadUpdatesAutomaticallyKey = "desktop:update-downloads-automatically";
    private readonly IDbContextFactory<DesktopDbContext> _dbContextFactory;

    public DesktopUpdatePreferencesService(IDbContextFactory<DesktopDbContext> dbContextFactory)
    {
        _dbContextFactory = dbContextFactory;
    }

    public async Task<bool> GetDownloadUpdatesAutomaticallyAsync(CancellationToken ct = default)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync(ct);
        var setting = await db.SystemSettings.AsNoTracking()
            .FirstOrDefaultAsync(s => s.Key == DownloadUpdatesAutomaticallyKey, ct);

        // A missing row, a null value or text that bool.TryParse rejects all fall back to the
        // default of true.
        return setting?.Value is { } value && bool.TryParse(value, out var enabled) ? enabled : true;
    }

    public async Task SetDownloadUpdatesAutomaticallyAsync(bool enabled, CancellationToken ct = default)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync(ct);
        // FindAsync looks the row up by primary key and returns a tracked entity, so the Value
        // change below is saved by SaveChangesAsync.
        var setting = await db.SystemSettings.FindAsync(new object[] { DownloadUpdatesAutomaticallyKey }, ct);
        if (setting is null)
        {
            db.SystemSettings.Add(new SystemSetting
            {
                Key = DownloadUpdatesAutomaticallyKey,
                Value = enabled.ToString()
            });
        }
        else
        {
            // bool.ToString stores "True" or "False", which bool.TryParse reads back.
            setting.Value = enabled.ToString();
        }

        await db.SaveChangesAsync(ct);
    }
}
