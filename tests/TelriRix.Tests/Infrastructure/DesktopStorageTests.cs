/*
 * Tests the desktop session, settings and theme-seeding services through InfrastructureHost, each
 * on its own SQLite file in a temporary folder. Every test reads back through the service
 * interfaces what it wrote, and checks that data keyed to InfrastructureHost.UserId is not
 * returned for another user id. One test bypasses the service to backdate a row, so that closing
 * stale sessions can be tested without waiting.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using TelriRix.Application.DTOs;
using TelriRix.Application.Interfaces;
using TelriRix.Domain.Entities;
using TelriRix.Infrastructure.Data;

namespace TelriRix.Tests.Infrastructure;

public class DesktopStorageTests : IDisposable
{
    /// <summary>
    /// A new host, and so a new temporary folder and database, is made for each test, because xUnit
    /// creates a new class instance per test.
    /// </summary>
    private readonly InfrastructureHost _host = new();

    public void Dispose() => _host.Dispose();

    [Fact]
    public async Task A_session_is_saved_ended_and_read_back()
    {
        var sessions = _host.Get<ISessionService>();
        var id = await sessions.CreateSessionAsync(InfrastructureHost.UserId, "whisper", "Sunday");
        // The snapshot carries one segment, one verse, one quote, an empty fourth list and one
        // pinned key, and each is checked on the read-back below.
        await sessions.SaveSnapshotAsync(id, InfrastructureHost.UserId,
            [new TranscriptSegment { Text = "For God so loved the world", IsFinal = true }],
            [new BibleVerse { Reference = "John 3:16", BookId = "JHN", Chapter = 3, Verse = 16, Text = "For God so loved" }],
            [new Quote { Title = "Love", Text = "God so loved" }],
            [],
            ["verse:JHN 3:16"]);
        await sessions.EndSessionAsync(id, InfrastructureHost.UserId);

        var detail = await sessions.GetSessionAsync(id, InfrastructureHost.UserId);
        Assert.NotNull(detail);
        Assert.NotNull(detail.EndedAt);
        Assert.Equal("For God so loved the world", Assert.Single(detail.Segments).Text);
        Assert.Equal("John 3:16", Assert.Single(detail.Verses).Reference);
        Assert.Equal("Love", Assert.Single(detail.Quotes).Title);
        Assert.Equal(["verse:JHN 3:16"], detail.PinnedApprovedKeys);
        Assert.Null(await sessions.GetOpenSessionAsync(InfrastructureHost.UserId));
        // Sessions are looked up by user as well as id, so another user id gets null for an
        // existing session.
        Assert.Null(await sessions.GetSessionAsync(id, "another-user"));
    }

    [Fact]
    public async Task Stale_open_sessions_are_closed_and_recent_ones_kept()
    {
        var sessions = _host.Get<ISessionService>();
        var stale = await sessions.CreateSessionAsync(InfrastructureHost.UserId, "whisper", "Old");
        // StartedAt is rewritten straight in the database to two days ago, making this session
        // older than the 12-hour limit used below.
        await using (var db = await _host.Services.GetRequiredService<IDbContextFactory<DesktopDbContext>>().CreateDbContextAsync())
        {
            var row = await db.Sessions.SingleAsync(s => s.Id == stale);
            row.StartedAt = DateTime.UtcNow.AddDays(-2);
            await db.SaveChangesAsync();
        }
        // Created after the backdating, so it keeps a start time of about now.
        var recent = await sessions.CreateSessionAsync(InfrastructureHost.UserId, "whisper", "New");

        // With a 12-hour limit, the 48-hour-old session is past it and gets an EndedAt, while the
        // new one, only moments old, stays open.
        await sessions.CloseStaleSessionsAsync(TimeSpan.FromHours(12));

        Assert.NotNull((await sessions.GetSessionAsync(stale, InfrastructureHost.UserId))!.EndedAt);
        Assert.Equal(recent, (await sessions.GetOpenSessionAsync(InfrastructureHost.UserId))!.Id);
    }

    [Fact]
    public async Task Settings_are_saved_and_a_version_change_keeps_the_rest()
    {
        var settings = _host.Get<IUserSettingsService>();
        // The full settings are saved first, so the version-only save below can be checked for
        // keeping them.
        await settings.SaveSettingsAsync(InfrastructureHost.UserId,
            new UserSettingsDto { AutoSendToStage = true, StageContentFont = 90, FavoriteThemeIds = [Guid.Empty] });

        // Only the Bible version is changed; AutoSendToStage and StageContentFont must still read
        // as saved above.
        await settings.SaveBibleVersionIdAsync(InfrastructureHost.UserId, "eng_kjv");

        var saved = await settings.GetSettingsAsync(InfrastructureHost.UserId);
        Assert.NotNull(saved);
        Assert.True(saved.AutoSendToStage);
        Assert.Equal(90, saved.StageContentFont);
        Assert.Equal("eng_kjv", saved.BibleVersionId);
        Assert.Null(await settings.GetSettingsAsync("someone-else"));
    }

    [Fact]
    public async Task The_built_in_themes_are_seeded_once()
    {
        var factory = _host.Services.GetRequiredService<IDbContextFactory<DesktopDbContext>>();

        // Seeding runs twice on the same database to show a second run adds nothing.
        await StageThemeSeeder.SeedAsync(factory);
        await StageThemeSeeder.SeedAsync(factory);

        await using var db = await factory.CreateDbContextAsync();
        var builtIn = await db.StageThemePresets.Where(p => p.IsBuiltIn).ToListAsync();
        Assert.Equal(6, builtIn.Count);
        // Six distinct names among six built-in rows means no preset was inserted twice.
        Assert.Equal(6, builtIn.Select(p => p.Name).Distinct().Count());
    }
}
