/*
 * Stores per-user transcription sessions through EF Core, keeping each session's transcript
 * segments, staged verses, quotes, pending items and pinned keys as camelCase JSON columns on one
 * Session row, along with stored counts for list views. Each public method opens its own
 * short-lived context from the factory and filters by both session id and user id. When no row
 * matches, it returns without effect, or returns null or an empty string. A sermon summary is kept
 * inside the pending-items JSON as an item tagged "SermonSummary": GenerateSermonSummaryAsync
 * writes it, SaveSnapshotAsync carries it forward when a snapshot lacks one, and detail and export
 * read the newest. CloseStaleSessionsAsync ends sessions left open past a given age.
 */
using System.Text;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using TelriRix.Application.DTOs;
using TelriRix.Application.Interfaces;
using TelriRix.Domain.Entities;
using TelriRix.Infrastructure.Data;

namespace TelriRix.Infrastructure.Services;

public class SessionService(
    IDbContextFactory<TelriRixDbContext> dbFactory,
    ISermonSummaryService sermonSummaryService,
    ILogger<SessionService> logger) : ISessionService
{
    /// <summary>
    /// Used for every serialize and deserialize here. System.Text.Json matches property names
    /// case-sensitively by default, so changing the naming policy would leave properties in already
    /// stored rows unbound.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new()
    {
        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// Compared case-insensitively everywhere it is matched, so "sermonsummary" in stored JSON
    /// counts too.
    /// </summary>
    private const string SermonSummaryItemType = "SermonSummary";
    /// <summary>
    /// Generation is refused only when both limits fail. For example, 5 segments totalling 900
    /// characters pass, while 9 segments of 50 characters each (450) are rejected.
    /// </summary>
    private const int MinSummarySegments = 10;
    private const int MinSummaryCharacters = 800;

    /// <summary>
    /// The new row has no EndedAt set here, so it is the kind of session GetOpenSessionAsync
    /// returns.
    /// </summary>
    public async Task<Guid> CreateSessionAsync(string userId, string sttProvider, string title)
    {
        using var context = await dbFactory.CreateDbContextAsync();
        var session = new Session
        {
            UserId = userId,
            SttProvider = sttProvider,
            Title = title,
            StartedAt = DateTime.UtcNow
        };
        context.Sessions.Add(session);
        await context.SaveChangesAsync();
        return session.Id;
    }

    /// <summary>
    /// Overwrites every JSON column with the caller's lists. An unknown id, or a session owned by
    /// another user, is ignored silently.
    /// </summary>
    public async Task SaveSnapshotAsync(
        Guid sessionId,
        string userId,
        List<TranscriptSegment> segments,
        List<BibleVerse> verses,
        List<Quote> quotes,
        List<PendingItemDto> pendingItems,
        List<string> pinnedApprovedKeys,
        int draftQuoteCount = 0)
    {
        using var context = await dbFactory.CreateDbContextAsync();
        var session = await context.Sessions
            .FirstOrDefaultAsync(s => s.Id == sessionId && s.UserId == userId);
        if (session == null) return;

        // Must read the stored PendingItemsJson before it is overwritten below. Otherwise a
        // snapshot without a summary item would erase a generated summary.
        var normalizedPendingItems = PreserveSessionMetadataItems(session.PendingItemsJson, pendingItems);

        session.TranscriptJson = System.Text.Json.JsonSerializer.Serialize(segments, JsonOptions);
        session.StagedVersesJson = System.Text.Json.JsonSerializer.Serialize(verses, JsonOptions);
        session.StagedQuotesJson = System.Text.Json.JsonSerializer.Serialize(quotes, JsonOptions);
        session.PendingItemsJson = System.Text.Json.JsonSerializer.Serialize(normalizedPendingItems, JsonOptions);
        session.PinnedApprovedKeysJson = System.Text.Json.JsonSerializer.Serialize(pinnedApprovedKeys, JsonOptions);
        session.SegmentCount = segments.Count;
        session.VerseCount = verses.Count;
        // Negative draft counts are clamped. With 3 quotes, a draft count of -2 gives 3 and a
        // draft count of 4 gives 7.
        session.QuoteCount = quotes.Count + Math.Max(0, draftQuoteCount);

        await context.SaveChangesAsync();
    }

    /// <summary>
    /// Calling this again on an already ended session moves EndedAt to the new time.
    /// </summary>
    public async Task EndSessionAsync(Guid sessionId, string userId)
    {
        using var context = await dbFactory.CreateDbContextAsync();
        var session = await context.Sessions
            .FirstOrDefaultAsync(s => s.Id == sessionId && s.UserId == userId);
        if (session == null) return;
        session.EndedAt = DateTime.UtcNow;
        await context.SaveChangesAsync();
    }

    /// <summary>
    /// If several sessions are open, the one with the latest StartedAt wins.
    /// </summary>
    public async Task<SessionSummaryDto?> GetOpenSessionAsync(string userId)
    {
        using var context = await dbFactory.CreateDbContextAsync();
        var session = await context.Sessions
            .Where(s => s.UserId == userId && s.EndedAt == null)
            .OrderByDescending(s => s.StartedAt)
            .FirstOrDefaultAsync();

        return session == null ? null : MapToSummary(session);
    }

    /// <summary>
    /// Unlike GetOpenSessionAsync, ended sessions are included.
    /// </summary>
    public async Task<SessionSummaryDto?> GetLastSessionAsync(string userId)
    {
        using var context = await dbFactory.CreateDbContextAsync();
        var session = await context.Sessions
            .Where(s => s.UserId == userId)
            .OrderByDescending(s => s.StartedAt)
            .FirstOrDefaultAsync();

        return session == null ? null : MapToSummary(session);
    }

    /// <summary>
    /// Only EndedAt is cleared and StartedAt is kept. A reopened old session can therefore be ended
    /// again by the next CloseStaleSessionsAsync run.
    /// </summary>
    public async Task ReopenSessionAsync(Guid sessionId, string userId)
    {
        using var context = await dbFactory.CreateDbContextAsync();
        var session = await context.Sessions
            .FirstOrDefaultAsync(s => s.Id == sessionId && s.UserId == userId);
        if (session == null) return;
        session.EndedAt = null;
        await context.SaveChangesAsync();
    }

    /// <summary>
    /// Any missing or unparsable JSON column becomes an empty list rather than an error.
    /// </summary>
    public async Task<SessionDetailDto?> GetSessionAsync(Guid sessionId, string userId)
    {
        using var context = await dbFactory.CreateDbContextAsync();
        var session = await context.Sessions
            .FirstOrDefaultAsync(s => s.Id == sessionId && s.UserId == userId);

        if (session == null) return null;

        return new SessionDetailDto
        {
            Id = session.Id,
            Title = session.Title,
            StartedAt = session.StartedAt,
            EndedAt = session.EndedAt,
            Segments = Deserialize<List<TranscriptSegment>>(session.TranscriptJson) ?? [],
            Verses = Deserialize<List<BibleVerse>>(session.StagedVersesJson) ?? [],
            Quotes = Deserialize<List<Quote>>(session.StagedQuotesJson) ?? [],
            PendingItems = Deserialize<List<PendingItemDto>>(session.PendingItemsJson) ?? [],
            SermonSummary = ExtractSermonSummary(Deserialize<List<PendingItemDto>>(session.PendingItemsJson) ?? []),
            PinnedApprovedKeys = Deserialize<List<string>>(session.PinnedApprovedKeysJson) ?? []
        };
    }

    public async Task<List<SessionSummaryDto>> GetUserSessionsAsync(string userId, int page, int pageSize)
    {
        // Out-of-range inputs are corrected instead of rejected. Page 0 becomes 1, and pageSize
        // 500 becomes 100. Page 3 with size 20 skips 40 rows.
        page = Math.Max(1, page);
        pageSize = Math.Clamp(pageSize, 1, 100);
        using var context = await dbFactory.CreateDbContextAsync();
        var sessions = await context.Sessions
            .Where(s => s.UserId == userId)
            .OrderByDescending(s => s.StartedAt)
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .ToListAsync();

        return sessions.Select(MapToSummary).ToList();
    }

    public async Task UpdateTitleAsync(Guid sessionId, string userId, string title)
    {
        using var context = await dbFactory.CreateDbContextAsync();
        var session = await context.Sessions
            .FirstOrDefaultAsync(s => s.Id == sessionId && s.UserId == userId);
        if (session == null) return;
        session.Title = title;
        await context.SaveChangesAsync();
    }

    public async Task DeleteSessionAsync(Guid sessionId, string userId)
    {
        using var context = await dbFactory.CreateDbContextAsync();
        var session = await context.Sessions
            .FirstOrDefaultAsync(s => s.Id == sessionId && s.UserId == userId);
        if (session == null) return;
        context.Sessions.Remove(session);
        await context.SaveChangesAsync();
    }

    /// <summary>
    /// An unmatched session yields an empty string, not null. Sections with no content are left
    /// out.
    /// </summary>
    public async Task<string> ExportAsTextAsync(Guid sessionId, string userId)
    {
        using var context = await dbFactory.CreateDbContextAsync();
        var session = await context.Sessions
            .FirstOrDefaultAsync(s => s.Id == sessionId && s.UserId == userId);
        if (session == null) return string.Empty;

        var segments = Deserialize<List<TranscriptSegment>>(session.TranscriptJson) ?? [];
        var verses = Deserialize<List<BibleVerse>>(session.StagedVersesJson) ?? [];
        var quotes = Deserialize<List<Quote>>(session.StagedQuotesJson) ?? [];
        var summary = ExtractSermonSummary(Deserialize<List<PendingItemDto>>(session.PendingItemsJson) ?? []);
        var sb = new StringBuilder();
        sb.AppendLine(session.Title ?? "Untitled Session");
        sb.AppendLine($"Date: {session.StartedAt:f}");
        // An open session is measured up to the current UTC time.
        sb.AppendLine($"Duration: {(session.EndedAt ?? DateTime.UtcNow) - session.StartedAt:hh\\:mm\\:ss}");
        sb.AppendLine();

        if (segments.Count > 0)
        {
            sb.AppendLine("=== Transcript ===");
            sb.AppendLine();
            foreach (var seg in segments)
                sb.AppendLine(seg.Text);
            sb.AppendLine();
        }

        if (verses.Count > 0)
        {
            sb.AppendLine("=== Bible Verses ===");
            sb.AppendLine();
            foreach (var v in verses)
            {
                sb.AppendLine($"{v.Reference}");
                sb.AppendLine(v.Text);
                sb.AppendLine();
            }
        }

        if (quotes.Count > 0)
        {
            sb.AppendLine("=== Quotes ===");
            sb.AppendLine();
            foreach (var q in quotes)
            {
                sb.AppendLine($"— {q.Title}");
                sb.AppendLine(q.Text);
                sb.AppendLine();
            }
        }

        // Covers both a missing summary and one whose text is blank.
        if (!string.IsNullOrWhiteSpace(summary?.Text))
        {
            sb.AppendLine("=== Sermon Summary ===");
            sb.AppendLine();
            sb.AppendLine(summary.Text.Trim());
            sb.AppendLine();
        }

        return sb.ToString();
    }

    /// <summary>
    /// Returns null for an unmatched session. It throws InvalidOperationException when the
    /// transcript is too short or the summary service gives nothing.
    /// </summary>
    public async Task<SessionDetailDto?> GenerateSermonSummaryAsync(Guid sessionId, string userId, bool regenerate = false, CancellationToken ct = default)
    {
        using var context = await dbFactory.CreateDbContextAsync();
        var session = await context.Sessions
            .FirstOrDefaultAsync(s => s.Id == sessionId && s.UserId == userId, ct);
        if (session == null)
            return null;

        var segments = Deserialize<List<TranscriptSegment>>(session.TranscriptJson) ?? [];
        // Segments that are blank after trimming are dropped. They count toward neither the
        // segment limit nor the character total.
        var transcriptLines = segments
            .Select(s => s.Text?.Trim())
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Cast<string>()
            .ToList();
        var transcriptCharCount = transcriptLines.Sum(line => line.Length);

        // Runs before the existing-summary check, so a session whose transcript falls below both
        // limits throws even if it already holds a summary.
        if (transcriptLines.Count < MinSummarySegments && transcriptCharCount < MinSummaryCharacters)
            throw new InvalidOperationException($"Transcript is not sufficient for summary generation. Need at least {MinSummarySegments} segments or {MinSummaryCharacters} characters.");

        var pendingItems = Deserialize<List<PendingItemDto>>(session.PendingItemsJson) ?? [];
        var existingSummary = ExtractSermonSummary(pendingItems);

        // Without regenerate, a stored summary is returned and the summary service is not called.
        if (existingSummary is not null && !regenerate)
            return BuildSessionDetail(session, pendingItems);

        var transcript = string.Join("\n", transcriptLines);
        var summaryResult = await sermonSummaryService.GenerateAsync(transcript, ct);
        if (summaryResult is null || string.IsNullOrWhiteSpace(summaryResult.Value.Text))
        {
            logger.LogWarning("[SessionService] Sermon summary generation returned no content for session {SessionId}", sessionId);
            throw new InvalidOperationException("Unable to generate sermon summary at the moment. Please try again.");
        }

        // Removes every earlier summary item so the list holds exactly one after the Add.
        pendingItems.RemoveAll(item => string.Equals(item.Type, SermonSummaryItemType, StringComparison.OrdinalIgnoreCase));
        pendingItems.Add(new PendingItemDto
        {
            Type = SermonSummaryItemType,
            SermonSummary = new SermonSummaryDto
            {
                Text = summaryResult.Value.Text.Trim(),
                GeneratedAtUtc = DateTime.UtcNow,
                SourceSegmentCount = transcriptLines.Count,
                SourceCharacterCount = transcriptCharCount,
                Model = summaryResult.Value.Model
            }
        });

        // Only the pending-items column changes. Transcript, verses, quotes and counts stay as
        // stored.
        session.PendingItemsJson = System.Text.Json.JsonSerializer.Serialize(pendingItems, JsonOptions);
        await context.SaveChangesAsync(ct);

        // Builds the result from the in-memory list instead of re-reading the JSON just written.
        return BuildSessionDetail(session, pendingItems);
    }

    /// <summary>
    /// Applies to all users' sessions. For example, with maxAge of 6 hours at 18:00 UTC the cutoff
    /// is 12:00, so an open session started at 11:59 is ended. EndedAt is set to now, not to
    /// StartedAt plus maxAge.
    /// </summary>
    public async Task CloseStaleSessionsAsync(TimeSpan maxAge)
    {
        using var context = await dbFactory.CreateDbContextAsync();
        var cutoff = DateTime.UtcNow - maxAge;
        var stale = await context.Sessions
            .Where(s => s.EndedAt == null && s.StartedAt < cutoff)
            .ToListAsync();

        foreach (var session in stale)
            session.EndedAt = DateTime.UtcNow;

        // Skips the database round trip when nothing matched.
        if (stale.Count > 0)
            await context.SaveChangesAsync();
    }

    /// <summary>
    /// Copies the stored counts rather than parsing the JSON, so list views reflect the last
    /// snapshot's figures.
    /// </summary>
    private static SessionSummaryDto MapToSummary(Session session) => new()
    {
        Id = session.Id,
        Title = session.Title,
        StartedAt = session.StartedAt,
        EndedAt = session.EndedAt,
        SegmentCount = session.SegmentCount,
        VerseCount = session.VerseCount,
        QuoteCount = session.QuoteCount
    };

    /// <summary>
    /// Any parse failure is swallowed and returns default, so corrupt JSON looks the same to
    /// callers as an empty column.
    /// </summary>
    private static T? Deserialize<T>(string? json)
    {
        if (string.IsNullOrEmpty(json)) return default;
        try { return System.Text.Json.JsonSerializer.Deserialize<T>(json, JsonOptions); }
        catch { return default; }
    }

    /// <summary>
    /// Works on a copy, so the caller's list is not mutated. Stored summary items are appended only
    /// if the incoming list has none.
    /// </summary>
    private static List<PendingItemDto> PreserveSessionMetadataItems(string? existingPendingItemsJson, List<PendingItemDto> incomingPendingItems)
    {
        var normalized = incomingPendingItems.ToList();
        var existing = Deserialize<List<PendingItemDto>>(existingPendingItemsJson) ?? [];

        foreach (var item in existing)
        {
            if (!string.Equals(item.Type, SermonSummaryItemType, StringComparison.OrdinalIgnoreCase))
                continue;

            // Re-checked on each pass over normalized, so once one stored summary has been added,
            // any later ones are skipped. At most one stored summary is carried over, the first in
            // stored order.
            if (normalized.Any(x => string.Equals(x.Type, SermonSummaryItemType, StringComparison.OrdinalIgnoreCase)))
                continue;

            normalized.Add(item);
        }

        return normalized;
    }

    /// <summary>
    /// Items tagged as summaries but with a null payload are ignored. The newest GeneratedAtUtc
    /// wins, and an empty list yields null.
    /// </summary>
    private static SermonSummaryDto? ExtractSermonSummary(List<PendingItemDto> pendingItems)
        => pendingItems
            .Where(item => string.Equals(item.Type, SermonSummaryItemType, StringComparison.OrdinalIgnoreCase) && item.SermonSummary != null)
            .Select(item => item.SermonSummary!)
            .OrderByDescending(summary => summary.GeneratedAtUtc)
            .FirstOrDefault();

    /// <summary>
    /// Same shape as GetSessionAsync, except PendingItems is the given list rather than one parsed
    /// from the row.
    /// </summary>
    private static SessionDetailDto BuildSessionDetail(Session session, List<PendingItemDto> pendingItems)
        => new()
        {
            Id = session.Id,
            Title = session.Title,
            StartedAt = session.StartedAt,
            EndedAt = session.EndedAt,
            Segments = Deserialize<List<TranscriptSegment>>(session.TranscriptJson) ?? [],
            Verses = Deserialize<List<BibleVerse>>(session.StagedVersesJson) ?? [],
            Quotes = Deserialize<List<Quote>>(session.StagedQuotesJson) ?? [],
            PendingItems = pendingItems,
            SermonSummary = ExtractSermonSummary(pendingItems),
            PinnedApprovedKeys = Deserialize<List<string>>(session.PinnedApprovedKeysJson) ?? []
        };
}
