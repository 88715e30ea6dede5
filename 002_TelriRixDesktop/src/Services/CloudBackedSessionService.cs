/*
 * Puts a local session store and a cloud API behind one session interface, and decides per call
 * which to use from the auth guard's IsCloudAllowed flag. Reads try the cloud first and fall back
 * to the local store when the cloud is not allowed or returns null or blank. Saving, ending,
 * retitling and deleting write to the local store first and then push to the cloud when allowed.
 * Cloud-side edits are sent as full upserts built from the cloud's existing copy. A bulk method
 * pages through local sessions and uploads those the cloud does not have.
 */
using Microsoft.Extensions.Logging;
using TelriRix.Application.Interfaces;
using TelriRix.Domain.Entities;
using TelriRix.Application.DTOs;
using TelriRix.Infrastructure.Services;

namespace TelriRix.Desktop.Services;

public sealed class CloudBackedSessionService : ISessionService, ICloudSessionSyncService
{
    /// <summary>
    /// Concrete local store. It is the fallback for every read and the first target of every write
    /// except creation, which goes to it only when the cloud path is skipped or returns null.
    /// </summary>
    private readonly DesktopSessionService _local;
    private readonly ICloudApiClient _cloud;
    /// <summary>
    /// Checked through CanUseCloud before each cloud call. Its Reason is only logged.
    /// </summary>
    private readonly IAuthGuardService _authGuard;
    private readonly ILogger<CloudBackedSessionService> _logger;

    public CloudBackedSessionService(
        DesktopSessionService local,
        ICloudApiClient cloud,
        IAuthGuardService authGuard,
        ILogger<CloudBackedSessionService> logger)
    {
        _local = local;
        _cloud = cloud;
        _authGuard = authGuard;
        _logger = logger;
    }

    /// <summary>
    /// If the cloud upsert succeeds, the cloud's id is returned and no local row is created. The
    /// request leaves SessionId unset, so the returned Id comes from the cloud response. userId is
    /// used only on the local path.
    /// </summary>
    public async Task<Guid> CreateSessionAsync(string userId, string sttProvider, string title)
    {
        if (CanUseCloud())
        {
            var cloudSession = await _cloud.UpsertSessionAsync(new DesktopSessionUpsertRequestDto
            {
                Title = title,
                SttProvider = sttProvider,
                Segments = [],
                Verses = [],
                Quotes = [],
                PendingItems = [],
                PinnedApprovedKeys = []
            });

            // A null response counts as a deferred create, and control falls through to local
            // creation.
            if (cloudSession != null)
            {
                return cloudSession.Id;
            }
            _logger.LogInformation(
                "Cloud session create deferred; using local session.");
        }
        else
        {
            _logger.LogDebug("Cloud session create blocked_by_auth_state ({Reason})", _authGuard.Reason);
        }

        return await _local.CreateSessionAsync(userId, sttProvider, title);
    }

    public async Task SaveSnapshotAsync(
        Guid sessionId,
        string userId,
        List<TranscriptSegment> segments,
        List<BibleVerse> verses,
        List<TelriRix.Domain.Entities.Quote> quotes,
        List<PendingItemDto> pendingItems,
        List<string> pinnedApprovedKeys,
        int draftQuoteCount = 0)
    {
        // The local save runs before the auth check, so the snapshot is kept on disk even when
        // cloud sync is skipped or fails.
        await _local.SaveSnapshotAsync(
            sessionId, userId, segments, verses, quotes, pendingItems, pinnedApprovedKeys, draftQuoteCount);

        if (!CanUseCloud())
        {
            return;
        }

        var existing = await _cloud.GetSessionAsync(sessionId);
        // The snapshot carries no title, so one is looked up from the cloud copy first, then the
        // local record. It stays null if neither exists.
        var title = existing?.Title ?? (await _local.GetSessionAsync(sessionId, userId))?.Title;

        var synced = await _cloud.UpsertSessionAsync(new DesktopSessionUpsertRequestDto
        {
            SessionId = sessionId,
            Title = title,
            Segments = segments,
            Verses = verses,
            Quotes = quotes,
            PendingItems = pendingItems,
            PinnedApprovedKeys = pinnedApprovedKeys,
            DraftQuoteCount = draftQuoteCount
        });

        // A failed sync is only logged. The bulk sync skips sessions the cloud already holds, so
        // it will not later resend this snapshot for a session that exists in the cloud.
        if (synced == null)
        {
            _logger.LogInformation(
                "Cloud session snapshot sync deferred; local snapshot retained.");
        }
    }

    public async Task EndSessionAsync(Guid sessionId, string userId)
    {
        // The local end runs before the auth check, so the local record is closed even when the
        // cloud is unavailable.
        await _local.EndSessionAsync(sessionId, userId);

        if (!CanUseCloud())
        {
            return;
        }

        var existing = await _cloud.GetSessionAsync(sessionId);
        // A session known only locally is not created in the cloud here, so the cloud is left
        // untouched.
        if (existing == null)
        {
            return;
        }

        // Resends the cloud's own content unchanged, so only the end flag differs from what the
        // cloud already holds.
        await _cloud.UpsertSessionAsync(new DesktopSessionUpsertRequestDto
        {
            SessionId = sessionId,
            Title = existing.Title,
            EndSessionAfterSave = true,
            Segments = existing.Segments,
            Verses = existing.Verses,
            Quotes = existing.Quotes,
            PendingItems = existing.PendingItems,
            PinnedApprovedKeys = existing.PinnedApprovedKeys
        });
    }

    /// <summary>
    /// Reopening affects the local store only. No cloud call is made.
    /// </summary>
    public Task ReopenSessionAsync(Guid sessionId, string userId)
    {
        return _local.ReopenSessionAsync(sessionId, userId);
    }

    public async Task<SessionSummaryDto?> GetOpenSessionAsync(string userId)
    {
        if (CanUseCloud())
        {
            // Only the first 30 cloud sessions are checked, so an open session outside them is
            // missed. Among them, the most recently started one with no EndedAt wins, and if none
            // qualifies the local store is asked.
            var cloudSessions = await _cloud.GetSessionsAsync(1, 30);
            var cloudOpenSession = cloudSessions?
                .OrderByDescending(s => s.StartedAt)
                .FirstOrDefault(s => s.EndedAt == null);

            if (cloudOpenSession != null)
            {
                return cloudOpenSession;
            }
        }

        return await _local.GetOpenSessionAsync(userId);
    }

    public async Task<SessionSummaryDto?> GetLastSessionAsync(string userId)
    {
        if (CanUseCloud())
        {
            // Same 30-session window, but ended sessions also count, so the most recently started
            // session is returned.
            var cloudSessions = await _cloud.GetSessionsAsync(1, 30);
            var cloudLastSession = cloudSessions?
                .OrderByDescending(s => s.StartedAt)
                .FirstOrDefault();

            if (cloudLastSession != null)
            {
                return cloudLastSession;
            }
        }

        return await _local.GetLastSessionAsync(userId);
    }

    public async Task<SessionDetailDto?> GetSessionAsync(Guid sessionId, string userId)
    {
        if (CanUseCloud())
        {
            // The cloud copy is preferred whenever it exists, even if a local copy of the same id
            // is also present.
            var cloudSession = await _cloud.GetSessionAsync(sessionId);
            if (cloudSession != null)
            {
                return cloudSession;
            }
        }

        return await _local.GetSessionAsync(sessionId, userId);
    }

    public async Task<List<SessionSummaryDto>> GetUserSessionsAsync(string userId, int page, int pageSize)
    {
        _logger.LogInformation(
            "Loading sessions (userId={UserId}, page={Page}, pageSize={PageSize}, cloudEligible={CloudEligible})",
            userId,
            page,
            pageSize,
            CanUseCloud());

        if (CanUseCloud())
        {
            var sessions = await _cloud.GetSessionsAsync(page, pageSize);
            if (sessions != null)
            {
                var localSessions = await _local.GetUserSessionsAsync(userId, page, pageSize);
                // Cloud entries come first, so GroupBy(...).First() keeps the cloud version when
                // an id appears in both lists. Both lists use the same page number. For example,
                // with pageSize 20, cloud 20 and local 20 sharing 5 ids, there are 35 distinct
                // sessions, and the 20 most recently started are kept.
                var merged = sessions
                    .Concat(localSessions)
                    .GroupBy(s => s.Id)
                    .Select(g => g.First())
                    .OrderByDescending(s => s.StartedAt)
                    .Take(pageSize)
                    .ToList();
                _logger.LogInformation(
                    "Sessions merged cloud+local (cloud={CloudCount}, local={LocalCount}, merged={MergedCount})",
                    sessions.Count,
                    localSessions.Count,
                    merged.Count);
                return merged;
            }

            // A null cloud list means the request failed, unlike an empty list, which is still
            // merged with local.
            _logger.LogWarning("Cloud session list unavailable; falling back to local cache.");
        }

        var fallback = await _local.GetUserSessionsAsync(userId, page, pageSize);
        _logger.LogInformation("Sessions fetched from local cache: {Count}", fallback.Count);
        return fallback;
    }

    public async Task UpdateTitleAsync(Guid sessionId, string userId, string title)
    {
        // The local title is updated first, so it changes even when the cloud step is skipped.
        await _local.UpdateTitleAsync(sessionId, userId, title);

        if (!CanUseCloud())
        {
            return;
        }

        var existing = await _cloud.GetSessionAsync(sessionId);
        // Without an existing cloud copy there is nothing to send, because the upsert needs its
        // lists.
        if (existing == null)
        {
            return;
        }

        await _cloud.UpsertSessionAsync(new DesktopSessionUpsertRequestDto
        {
            SessionId = sessionId,
            Title = title,
            Segments = existing.Segments,
            Verses = existing.Verses,
            Quotes = existing.Quotes,
            PendingItems = existing.PendingItems,
            PinnedApprovedKeys = existing.PinnedApprovedKeys
        });
    }

    public async Task DeleteSessionAsync(Guid sessionId, string userId)
    {
        // The local delete runs before the auth check. A false cloud result is only logged, and
        // the local deletion stands.
        await _local.DeleteSessionAsync(sessionId, userId);

        if (!CanUseCloud())
        {
            return;
        }

        var deleted = await _cloud.DeleteSessionAsync(sessionId);
        if (!deleted)
        {
            _logger.LogInformation(
                "Cloud session delete deferred; local delete applied.");
        }
    }

    public async Task<string> ExportAsTextAsync(Guid sessionId, string userId)
    {
        if (CanUseCloud())
        {
            var export = await _cloud.ExportSessionAsync(sessionId);
            // A blank export is treated like a failure and falls back to the local exporter.
            if (!string.IsNullOrWhiteSpace(export))
            {
                return export;
            }
        }

        return await _local.ExportAsTextAsync(sessionId, userId);
    }

    public async Task<SessionDetailDto?> GenerateSermonSummaryAsync(Guid sessionId, string userId, bool regenerate = false, CancellationToken ct = default)
    {
        if (CanUseCloud())
        {
            // The same token and regenerate flag go to whichever path produces the result.
            var cloudResult = await _cloud.GenerateSummaryAsync(sessionId, regenerate, ct);
            if (cloudResult != null)
            {
                return cloudResult;
            }
        }

        return await _local.GenerateSermonSummaryAsync(sessionId, userId, regenerate, ct);
    }

    /// <summary>
    /// Stale sessions are closed locally only.
    /// </summary>
    public Task CloseStaleSessionsAsync(TimeSpan maxAge)
    {
        return _local.CloseStaleSessionsAsync(maxAge);
    }

    /// <summary>
    /// Returns how many sessions were uploaded. It returns 0 at once when the cloud is not allowed.
    /// </summary>
    public async Task<int> SyncLocalSessionsToCloudAsync(string userId, CancellationToken ct = default)
    {
        if (!CanUseCloud())
        {
            _logger.LogInformation("Skipping local->cloud session sync because cloud auth is unavailable.");
            return 0;
        }

        var uploaded = 0;
        var page = 1;

        // Cancellation between pages ends the loop quietly and returns the count so far. Inside a
        // page, ThrowIfCancellationRequested throws instead.
        while (!ct.IsCancellationRequested)
        {
            var localSessions = await _local.GetUserSessionsAsync(userId, page, 100);
            if (localSessions.Count == 0)
            {
                break;
            }

            foreach (var summary in localSessions)
            {
                ct.ThrowIfCancellationRequested();

                // Sessions already in the cloud are never overwritten, so only missing ones are
                // uploaded.
                var existingCloud = await _cloud.GetSessionAsync(summary.Id, ct);
                if (existingCloud != null)
                {
                    continue;
                }

                // A summary whose detail can no longer be loaded is skipped without counting.
                var localDetail = await _local.GetSessionAsync(summary.Id, userId);
                if (localDetail == null)
                {
                    continue;
                }

                // EndSessionAfterSave mirrors whether the local session has ended. DraftQuoteCount
                // is the summary's quote count minus the detail's quotes, clamped at zero. For
                // example, 7 and 5 give 2, while 3 and 5 give 0.
                var synced = await _cloud.UpsertSessionAsync(new DesktopSessionUpsertRequestDto
                {
                    SessionId = localDetail.Id,
                    Title = localDetail.Title,
                    StartedAtUtc = localDetail.StartedAt,
                    EndSessionAfterSave = localDetail.EndedAt.HasValue,
                    Segments = localDetail.Segments,
                    Verses = localDetail.Verses,
                    Quotes = localDetail.Quotes,
                    PendingItems = localDetail.PendingItems,
                    PinnedApprovedKeys = localDetail.PinnedApprovedKeys,
                    DraftQuoteCount = Math.Max(0, summary.QuoteCount - localDetail.Quotes.Count)
                }, ct);

                // A failed upload is logged and left uncounted, and the loop goes on to the next
                // session.
                if (synced == null)
                {
                    _logger.LogWarning(
                        "Failed to upload local session {SessionId} during manual sync.",
                        localDetail.Id);
                    continue;
                }

                uploaded++;
            }

            // A short page is the last one. A page of exactly 100 triggers one more fetch, which
            // comes back empty and breaks the loop above.
            if (localSessions.Count < 100)
            {
                break;
            }

            page++;
        }

        _logger.LogInformation("Manual local->cloud session sync completed. Uploaded {UploadedCount} sessions.", uploaded);
        return uploaded;
    }

    /// <summary>
    /// Read fresh on every call, so the auth state can change between calls, or between two checks
    /// within one call.
    /// </summary>
    private bool CanUseCloud() => _authGuard.IsCloudAllowed;
}
