/*
 * Runs the real session and entitlement services against a fresh PostgreSQL database. xUnit builds
 * a new class instance for each test, so every test gets its own database, which Dispose drops
 * afterwards. The three tests cover a full session lifecycle, the default unpaid plan for a user
 * without a subscription, and concurrent first reads of a new user's status.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using TelriRix.Application.Configuration;
using TelriRix.Domain.Entities;
using TelriRix.Infrastructure.Services;

namespace TelriRix.Tests.Infrastructure;

public class CloudDatabaseTests : IDisposable
{
    private readonly PostgresDatabase _db = new();

    public void Dispose() => _db.Dispose();

    [Fact]
    public async Task A_session_round_trips_through_the_cloud_database()
    {
        // NoSummary returns no summary, so ending the session below stores none.
        var sessions = new SessionService(_db.Factory, new NoSummary(), NullLogger<SessionService>.Instance);
        var id = await sessions.CreateSessionAsync("user-1", "assemblyai", "Evening");
        // One final segment and one verse are saved, and the other three collections are empty.
        await sessions.SaveSnapshotAsync(id, "user-1",
            [new TranscriptSegment { Text = "Let us read Romans eight", IsFinal = true }],
            [new BibleVerse { Reference = "Romans 8:28", BookId = "ROM", Chapter = 8, Verse = 28, Text = "And we know" }],
            [],
            [],
            []);

        var detail = await sessions.GetSessionAsync(id, "user-1");
        Assert.Equal("Romans 8:28", Assert.Single(detail!.Verses).Reference);
        // Before EndSessionAsync, the session is the user's open one.
        Assert.Equal(id, (await sessions.GetOpenSessionAsync("user-1"))!.Id);

        await sessions.EndSessionAsync(id, "user-1");
        Assert.Null(await sessions.GetOpenSessionAsync("user-1"));
        // After ending, the session is no longer open but is still listed for the user.
        Assert.Single(await sessions.GetUserSessionsAsync("user-1", 1, 10));
    }

    [Fact]
    public async Task A_user_with_no_subscription_is_on_the_unpaid_plan()
    {
        // Default BillingOptions, so the result depends only on the user having no subscription
        // row.
        var entitlements = new EntitlementService(_db.Factory, Options.Create(new BillingOptions()), NullLogger<EntitlementService>.Instance);

        var status = await entitlements.GetStatusAsync("user-without-plan");

        // With no subscription, the status falls back to plan "vine" from source "free", flags
        // "subscription_required" and allows one active device.
        Assert.Equal("vine", status.PlanCode);
        Assert.Equal("free", status.Source);
        Assert.Equal("subscription_required", status.FailureCode);
        Assert.Equal(1, status.Limits.ActiveDevices);
    }

    [Fact]
    public async Task A_new_users_first_status_reads_made_at_once_all_answer()
    {
        var entitlements = new EntitlementService(_db.Factory, Options.Create(new BillingOptions()), NullLogger<EntitlementService>.Instance);

        // Eight reads for the same new user start together on thread-pool threads; the test passes
        // only if each one returns rather than throws and reports the unpaid plan.
        var statuses = await Task.WhenAll(Enumerable.Range(0, 8)
            .Select(_ => Task.Run(() => entitlements.GetStatusAsync("user-signing-in"))));

        Assert.All(statuses, status => Assert.Equal("vine", status.PlanCode));
    }
}
