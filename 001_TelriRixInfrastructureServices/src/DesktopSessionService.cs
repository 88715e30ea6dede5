/*
 * Stores a user's transcription sessions as database rows. Each call opens its own short-lived
 * context and disposes it, so no tracked entity outlives a method. The transcript, verses, quotes,
 * pending items and pinned keys are kept on the row as camelCase JSON text. They are written by
 * the snapshot save and read back through a lenient deserializer that turns missing or malformed
 * JSON into empty lists. Every lookup by id also matches the user id; on a miss, mutators return
 * silently and readers return null or an empty string. A sermon summary is held as a specially
 * typed pending item, which snapshot saves carry over and summary generation replaces.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using TelriRix.Application.DTOs;
using TelriRix.Application.Interfaces;
using TelriRix.Domain.Entities;
using TelriRix.Infrastructure.Data;

namespace TelriRix.Infrastructure.Services;

public class DesktopSessionService : ISessionService
{
    /// <summary>
    /// Type tag that marks a pending item holding a sermon summary; every comparison against it
    /// here ignores case.
    /// </summary>
    private const string SermonSummaryItemType = "SermonSummary";
    /// <summary>
    /// Generation is refused only when the transcript is below both this segment count and
    /// MinSummaryCharacters, so meeting either one is enough.
    /// </summary>
    private const int MinSummarySegments = 10;
    private const int MinSummaryCharacters = 800;
    private readonly IDbContextFactory<DesktopDbContext> _dbFactory;
    private readonly ISermonSummaryService _sermonSummaryService;
    private readonly ILogger<DesktopSessionService> _logger;
    /// <summary>
    /// Shared by every serialize and deserialize call in this class, so stored JSON uses camelCase
    /// names and reads back under the same policy.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new()
    {
        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase
    };

    public DesktopSessionService(IDbContextFactory<DesktopDbContext> dbFactory, ISermonSummaryService sermonSummaryService, ILogger<DesktopSessionService> logger)
    {
        _dbFactory = dbFactory;
        _sermonSummaryService = sermonSummaryService;
        _logger = logger;
    }

    /// <summary>
    /// StartedAt is stamped in UTC and no EndedAt is assigned here, so GetOpenSessionAsync can find
    /// the new session; the returned key is read after the save.
    /// </summary>
    public async Task<Guid> CreateSessionAsync(string userId, string sttProvider, string title)
    {
        await using var ctx = await _dbFactory.CreateDbContextAsync();

        var session = new Session
        {
            UserId = userId,
            SttProvider = sttProvider,
            Title = title,
            StartedAt = DateTime.UtcNow
        };

        ctx.Sessions.Add(session);
        await ctx.SaveChangesAsync();

        return session.Id;
    }

    public async Task SaveSnapshotAsync(Guid sessionId, string userId,
        List<TranscriptSegment> segments,
        List<BibleVerse> verses,
        List<Quote> quotes,
        List<PendingItemDto> pendingItems,
        List<string> pinnedApprovedKeys,
        int draftQuoteCount = 0)
    {
        await using var ctx = await _dbFactory.CreateDbContextAsync();

        var session = await ctx.Sessions
            .FirstOrDefaultAsync(s => s.Id == sessionId && s.UserId == userId);

        // A session that does not exist or belongs to another user is ignored without error, so
        // nothing is written for a foreign id.
        if (session is null) return;

        // This must run before PendingItemsJson is overwritten below, because it reads the stored
        // summary item from the old JSON.
        var preservedPendingItems = PreserveSessionMetadataItems(session.PendingItemsJson, pendingItems);

        session.TranscriptJson = System.Text.Json.JsonSerializer.Serialize(segments, JsonOptions);
        session.StagedVersesJson = System.Text.Json.JsonSerializer.Serialize(verses, JsonOptions);
        session.StagedQuotesJson = System.Text.Json.JsonSerializer.Serialize(quotes, JsonOptions);
        session.PendingItemsJson = System.Text.Json.JsonSerializer.Serialize(preservedPendingItems, JsonOptions);
        session.PinnedApprovedKeysJson = System.Text.Json.JsonSerializer.Serialize(pinnedApprovedKeys, JsonOptions);
        // The counts are stored on the row so that MapToSummary-based list views never have to
        // parse the JSON columns.
        session.SegmentCount = segments.Count;
        session.VerseCount = verses.Count;
        // Draft quotes are counted but not stored, and a negative draft count is clamped: 3 quotes
        // with 2 drafts gives 5, and 3 quotes with -2 gives 3.
        session.QuoteCount = quotes.Count + Math.Max(0, draftQuoteCount);

        await ctx.SaveChangesAsync();
    }

    public async Task EndSessionAsync(Guid sessionId, string userId)
    {
        await using var ctx = await _dbFactory.CreateDbContextAsync();

        var session = await ctx.Sessions
            .FirstOrDefaultAsync(s => s.Id == sessionId && s.UserId == userId);

        if (session is null) return;

        session.EndedAt = DateTime.UtcNow;
        await ctx.SaveChangesAsync();
    }

    public async Task ReopenSessionAsync(Guid sessionId, string userId)
    {
        await using var ctx = await _dbFactory.CreateDbContextAsync();

        var session = await ctx.Sessions
            .FirstOrDefaultAsync(s => s.Id == sessionId && s.UserId == userId);

        if (session is null) return;

        // Clearing EndedAt makes the session eligible again for GetOpenSessionAsync and excludes
        // it from CloseStaleSessionsAsync until it ages past the cutoff.
        session.EndedAt = null;
        await ctx.SaveChangesAsync();
    }

    public async Task<SessionSummaryDto?> GetOpenSessionAsync(string userId)
    {
        await using var ctx = await _dbFactory.CreateDbContextAsync();

        // If several sessions are open, the most recently started one is returned.
        var session = await ctx.Sessions
            .Where(s => s.UserId == userId && s.EndedAt == null)
            .OrderByDescending(s => s.StartedAt)
            .FirstOrDefaultAsync();

        return session is null ? null : MapToSummary(session);
    }

    public async Task<SessionSummaryDto?> GetLastSessionAsync(string userId)
    {
        await using var ctx = await _dbFactory.CreateDbContextAsync();

        var session = await ctx.Sessions
            .Where(s => s.UserId == userId)
            .OrderByDescending(s => s.StartedAt)
            .FirstOrDefaultAsync();

        return session is null ? null : MapToSummary(session);
    }

    public async Task<SessionDetailDto?> GetSessionAsync(Guid sessionId, string userId)
    {
        await using var ctx = await _dbFactory.CreateDbContextAsync();

        var session = await ctx.Sessions
            .FirstOrDefaultAsync(s => s.Id == sessionId && s.UserId == userId);

        if (session is null) return null;

        // Pending items are deserialized once and used both for PendingItems and for extracting
        // the summary.
        var pendingItems = Deserialize<List<PendingItemDto>>(session.PendingItemsJson) ?? [];

        return new SessionDetailDto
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

    public async Task<List<SessionSummaryDto>> GetUserSessionsAsync(string userId, int page, int pageSize)
    {
        await using var ctx = await _dbFactory.CreateDbContextAsync();

        // Pages are 1-based, e.g. page 2 with pageSize 20 skips 20 rows and returns rows 21 to 40
        // in newest-first order.
        var sessions = await ctx.Sessions
            .Where(s => s.UserId == userId)
            .OrderByDescending(s => s.StartedAt)
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .ToListAsync();

        return sessions.Select(MapToSummary).ToList();
    }

    public async Task UpdateTitleAsync(Guid sessionId, string userId, string title)
    {
        await using var ctx = await _dbFactory.CreateDbContextAsync();

        var session = await ctx.Sessions
            .FirstOrDefaultAsync(s => s.Id == sessionId && s.UserId == userId);

        if (session is null) return;

        session.Title = title;
        await ctx.SaveChangesAsync();
    }

    public async Task DeleteSessionAsync(Guid sessionId, string userId)
    {
        await using var ctx = await _dbFactory.CreateDbContextAsync();

        var session = await ctx.Sessions
            .FirstOrDefaultAsync(s => s.Id == sessionId && s.UserId == userId);

        if (session is null) return;

        ctx.Sessions.Remove(session);
        await ctx.SaveChangesAsync();
    }

    public async Task<string> ExportAsTextAsync(Guid sessionId, string userId)
    {
        await using var ctx = await _dbFactory.CreateDbContextAsync();

        var session = await ctx.Sessions
            .FirstOrDefaultAsync(s => s.Id == sessionId && s.UserId == userId);

        // A missing or foreign session yields an empty string rather than null.
        if (session is null) return string.Empty;

        var segments = Deserialize<List<TranscriptSegment>>(session.TranscriptJson) ?? [];
        var verses = Deserialize<List<BibleVerse>>(session.StagedVersesJson) ?? [];
        var quotes = Deserialize<List<Quote>>(session.StagedQuotesJson) ?? [];
        var pendingItems = Deserialize<List<PendingItemDto>>(session.PendingItemsJson) ?? [];
        var sermonSummary = ExtractSermonSummary(pendingItems);

        var sb = new System.Text.StringBuilder();

        sb.AppendLine(session.Title ?? "Untitled Session");
        sb.AppendLine($"Date: {session.StartedAt:f}");

        // An open session is measured up to the current UTC time, which matches StartedAt because
        // CreateSessionAsync stamps it in UTC.
        var duration = (session.EndedAt ?? DateTime.UtcNow) - session.StartedAt;
        // The escaped colons are literal separators in a TimeSpan custom format; 1 hour 5 minutes
        // 9 seconds renders as 01:05:09.
        sb.AppendLine($"Duration: {duration:hh\\:mm\\:ss}");
        sb.AppendLine();

        // Each section is written only when it has content, so an empty session exports just the
        // title, date and duration lines.
        if (segments.Count > 0)
        {
            sb.AppendLine("=== Transcript ===");
            sb.AppendLine();
            foreach (var seg in segments)
            {
                sb.AppendLine(seg.Text);
            }
            sb.AppendLine();
        }

        if (verses.Count > 0)
        {
            sb.AppendLine("=== Bible Verses ===");
            sb.AppendLine();
            foreach (var verse in verses)
            {
                sb.AppendLine(verse.Reference);
                sb.AppendLine(verse.Text);
                sb.AppendLine();
            }
        }

        if (quotes.Count > 0)
        {
            sb.AppendLine("=== Quotes ===");
            sb.AppendLine();
            foreach (var quote in quotes)
            {
                sb.AppendLine($"— {quote.Title}");
                sb.AppendLine(quote.Text);
                sb.AppendLine();
            }
        }

        // When there is no summary, sermonSummary?.Text is null and fails this test, so the
        // null-forgiving access below is reached only when text exists.
        if (!string.IsNullOrWhiteSpace(sermonSummary?.Text))
        {
            sb.AppendLine("=== Sermon Summary ===");
            sb.AppendLine();
            sb.AppendLine(sermonSummary.Text!.Trim());
            sb.AppendLine();
        }

        return sb.ToString();
    }

    public async Task<SessionDetailDto?> GenerateSermonSummaryAsync(Guid sessionId, string userId, bool regenerate = false, CancellationToken ct = default)
    {
        await using var ctx = await _dbFactory.CreateDbContextAsync();
        // The cancellation token reaches this query, the summary service and the final save, but
        // not the context creation.
        var session = await ctx.Sessions
            .FirstOrDefaultAsync(s => s.Id == sessionId && s.UserId == userId, ct);
        if (session is null) return null;

        var segments = Deserialize<List<TranscriptSegment>>(session.TranscriptJson) ?? [];
        // Segments whose text is null, empty or whitespace are dropped and the rest are trimmed;
        // the Cast only narrows the nullable element type after that filter.
        var transcriptLines = segments
            .Select(s => s.Text?.Trim())
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Cast<string>()
            .ToList();

        var transcriptCharCount = transcriptLines.Sum(line => line.Length);
        // Example: 6 segments of 200 characters (1200 in total) pass on length, 12 segments of 20
        // characters pass on count, and 6 segments of 20 characters fail both checks and throw.
        if (transcriptLines.Count < MinSummarySegments && transcriptCharCount < MinSummaryCharacters)
        {
            throw new InvalidOperationException($"Transcript is not sufficient for summary generation. Need at least {MinSummarySegments} segments or {MinSummaryCharacters} characters.");
        }

        var pendingItems = Deserialize<List<PendingItemDto>>(session.PendingItemsJson) ?? [];
        var existingSummary = ExtractSermonSummary(pendingItems);
        // Without regenerate, an existing summary is returned as it is and the summary service is
        // not called. The sufficiency check above still runs first and can throw even then.
        if (existingSummary is not null && !regenerate)
        {
            return BuildSessionDetail(session, pendingItems);
        }

        var transcript = string.Join("\n", transcriptLines);
        var generated = await _sermonSummaryService.GenerateAsync(transcript, ct);
        // The service result is a nullable struct, so a missing result and blank text are both
        // treated as failure and logged before throwing.
        if (generated is null || string.IsNullOrWhiteSpace(generated.Value.Text))
        {
            _logger.LogWarning("[DesktopSessionService] Sermon summary generation returned no content for session {SessionId}", sessionId);
            throw new InvalidOperationException("Unable to generate sermon summary in offline mode.");
        }

        // Every earlier summary item, whatever the case of its tag, is removed before the new one
        // is added, leaving exactly one summary item.
        pendingItems.RemoveAll(item =>
            string.Equals(item.Type, SermonSummaryItemType, StringComparison.OrdinalIgnoreCase));

        pendingItems.Add(new PendingItemDto
        {
            Type = SermonSummaryItemType,
            SermonSummary = new SermonSummaryDto
            {
                Text = generated.Value.Text.Trim(),
                GeneratedAtUtc = DateTime.UtcNow,
                SourceSegmentCount = transcriptLines.Count,
                SourceCharacterCount = transcriptCharCount,
                Model = generated.Value.Model
            }
        });

        // Only PendingItemsJson is rewritten; the transcript and other columns stay as stored.
        session.PendingItemsJson = System.Text.Json.JsonSerializer.Serialize(pendingItems, JsonOptions);
        await ctx.SaveChangesAsync(ct);

        return BuildSessionDetail(session, pendingItems);
    }

    public async Task CloseStaleSessionsAsync(TimeSpan maxAge)
    {
        await using var ctx = await _dbFactory.CreateDbContextAsync();

        // The cutoff is not filtered by user, so open sessions of all users that started more than
        // maxAge ago are closed, each stamped with the current time.
        var cutoff = DateTime.UtcNow - maxAge;
        var stale = await ctx.Sessions
            .Where(s => s.EndedAt == null && s.StartedAt < cutoff)
            .ToListAsync();

        foreach (var session in stale)
        {
            session.EndedAt = DateTime.UtcNow;
        }

        // Skips the database round trip when nothing was stale.
        if (stale.Count > 0)
        {
            await ctx.SaveChangesAsync();
        }
    }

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
    /// Null or empty JSON and any deserialization exception both yield default, which is null for
    /// the list types used here; callers turn that into an empty list with ??.
    /// </summary>
    private static T? Deserialize<T>(string? json)
    {
        if (string.IsNullOrEmpty(json)) return default;
        try
        {
            return System.Text.Json.JsonSerializer.Deserialize<T>(json, JsonOptions);
        }
        catch
        {
            return default;
        }
    }

    /// <summary>
    /// Incoming items take precedence: a stored summary item is appended only while the result has
    /// none. If the stored JSON holds two summary items, only the first is kept. The result is a
    /// copy, so the caller's list is not changed.
    /// </summary>
    private static List<PendingItemDto> PreserveSessionMetadataItems(string? existingPendingItemsJson, List<PendingItemDto> incomingPendingItems)
    {
        var result = incomingPendingItems.ToList();
        var existingItems = Deserialize<List<PendingItemDto>>(existingPendingItemsJson) ?? [];

        foreach (var item in existingItems)
        {
            if (string.Equals(item.Type, SermonSummaryItemType, StringComparison.OrdinalIgnoreCase)
                && !result.Any(i => string.Equals(i.Type, SermonSummaryItemType, StringComparison.OrdinalIgnoreCase)))
            {
                result.Add(item);
            }
        }

        return result;
    }

    /// <summary>
    /// When several summary items exist, the one with the latest GeneratedAtUtc is returned, and
    /// items of that type with a null SermonSummary are skipped.
    /// </summary>
    private static SermonSummaryDto? ExtractSermonSummary(List<PendingItemDto> pendingItems)
    {
        return pendingItems
            .Where(item => string.Equals(item.Type, SermonSummaryItemType, StringComparison.OrdinalIgnoreCase)
                           && item.SermonSummary is not null)
            .Select(item => item.SermonSummary!)
            .OrderByDescending(summary => summary.GeneratedAtUtc)
            .FirstOrDefault();
    }

    /// <summary>
    /// Same mapping as GetSessionAsync, but it takes the in-memory pending list, so a summary just
    /// added is returned without reloading the row.
    /// </summary>
    private static SessionDetailDto BuildSessionDetail(Session session, List<PendingItemDto> pendingItems) => new()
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
