/*
 * Runs account scenarios end to end through the desktop's registered services. Some also run
 * through its MainWindow and LiveCastViewModel on the Avalonia headless dispatcher. The scenarios
 * cover registration, password checks, session sync, device revocation, sign-out, billing grace
 * and quota refusals, and taking over a device's seat. All tests share DesktopProgramHost's
 * services and so one sign-in state, which is why most begin by signing out or signing a new
 * account in and why the window tests close their windows. A second desktop is played by a bare
 * HttpClient that calls the cloud API with its own device id.
 */
using System.Net;
using System.Net.Http.Json;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using TelriRix.Application.DTOs;
using TelriRix.Application.Interfaces;
using TelriRix.Desktop;
using TelriRix.Desktop.Services;
using TelriRix.Desktop.ViewModels;
using TelriRix.Domain.Entities;
using TelriRix.Infrastructure.Services;

namespace TelriRix.Tests.Desktop;

/// <summary>
/// The account jobs through the desktop's own services, against the host's cloud stand-in. Every
/// test registers a new account with the desktop's RegisterAsync and signs it in.
/// </summary>
public class AccountTests
{
    /// <summary>
    /// Every property resolves from the one host-wide provider, so auth and guard state carry over
    /// from one test to the next.
    /// </summary>
    private static IServiceProvider Services => DesktopProgramHost.Services;
    private static IDesktopAuthService Auth => Services.GetRequiredService<IDesktopAuthService>();
    private static IAuthGuardService Guard => Services.GetRequiredService<IAuthGuardService>();

    private static async Task<string> RegisterAsync(string password)
    {
        // A fresh Guid makes each email unique, so a registration never collides with an account
        // made by an earlier test.
        var email = $"user-{Guid.NewGuid():N}@example.test";
        var registered = await Auth.RegisterAsync(new DesktopRegisterRequestDto { Email = email, Password = password });
        Assert.True(registered.Success, registered.Message);
        return email;
    }

    [Fact]
    public async Task A_wrong_password_is_refused_and_the_right_one_signs_in()
    {
        var email = await RegisterAsync("Right-pass1");

        var wrong = await Auth.LoginAsync(email, "Wrong-pass1");
        Assert.False(wrong.Success);

        var right = await Auth.LoginAsync(email, "Right-pass1");
        Assert.True(right.Success, right.Message);
        Assert.Equal(email, Auth.Email);
        // A new account is on the unpaid plan, in its billing grace period.
        var guard = await Guard.ValidateNowAsync();
        // ValidateNowAsync runs the guard's check at once instead of waiting for its interval.
        Assert.Equal(AuthGuardState.EntitlementGrace, guard.State);
        Assert.Equal(PlanCodes.Vine, guard.Entitlement?.PlanCode);
    }

    [Fact]
    public async Task A_session_saved_while_signed_in_is_found_on_the_cloud()
    {
        await DesktopProgramHost.SignInNewAccountAsync();
        // Desktop storage is initialized before the scope below resolves ISessionService.
        await Program.InitializeDesktopStorageAsync();
        await using var scope = Services.CreateAsyncScope();
        var sessions = scope.ServiceProvider.GetRequiredService<ISessionService>();

        var id = await sessions.CreateSessionAsync(Auth.UserId!, "AssemblyAI", "Sunday service");
        await sessions.SaveSnapshotAsync(id, Auth.UserId!,
            [new TranscriptSegment { Text = "In the beginning was the Word", IsFinal = true }], [], [], [], []);

        // The session is read back by the same id through ICloudApiClient, so a pass shows that
        // the local snapshot reached the cloud.
        var onCloud = await Services.GetRequiredService<ICloudApiClient>().GetSessionAsync(id);
        Assert.Equal("Sunday service", onCloud?.Title);
        Assert.Equal("In the beginning was the Word", Assert.Single(onCloud!.Segments).Text);
    }

    [Fact]
    public async Task A_revoked_device_is_signed_out_at_its_next_ping()
    {
        await DesktopProgramHost.SignInNewAccountAsync();

        // The desktop revokes its own device through the cloud API.
        var revoked = await Services.GetRequiredService<ICloudApiClient>().RevokeDeviceAsync(Auth.DeviceId);
        Assert.True(revoked?.Success);

        // The guard's next validation is what reports AuthExpired, and it also leaves the auth
        // service signed out.
        Assert.Equal(AuthGuardState.AuthExpired, (await Guard.ValidateNowAsync()).State);
        Assert.False(Auth.IsAuthenticated);
    }

    [AvaloniaFact]
    public async Task A_desktop_signed_out_from_its_window_is_still_signed_out_after_its_next_check()
    {
        var (window, vm) = await DesktopProgramHost.OpenWindowForNewAccountAsync();
        // Logout goes through the window's command, not the auth service, so the view model's own
        // handling is what is tested.
        await vm.LogoutCommand.ExecuteAsync(null);

        // The check the guard runs every interval.
        var check = await Guard.ValidateNowAsync();
        // RunJobs drains queued UI-thread work so the view model has taken in the guard's result
        // before its banner is read.
        Dispatcher.UIThread.RunJobs();
        Assert.Equal((AuthGuardState.Unauthenticated, "signed_out"), (check.State, check.Reason));
        // After a deliberate sign-out the banner stays hidden, though its message reads Signed
        // out.
        Assert.Equal((false, "Signed out."), (vm.IsAuthStatusBannerVisible, vm.AuthStatusMessage));
        DesktopProgramHost.Close(window);
    }

    [AvaloniaFact]
    public async Task An_account_in_its_billing_grace_gets_past_the_gate_and_sees_its_plan_and_devices()
    {
        // Signing out first makes the new window open at the auth gate.
        await Auth.LogoutAsync();
        var (window, vm) = await DesktopProgramHost.OpenWindowAsync();
        // UntilAsync waits for the lambda to give a non-null value, here for the gate to show.
        await DesktopProgramHost.UntilAsync(() => vm.IsAuthGateVisible ? vm : null);

        var email = await RegisterAsync("Right-pass1");
        Assert.True((await Auth.LoginAsync(email, "Right-pass1")).Success);
        // The sign-in happened through the service, outside the window, so the window only leaves
        // the gate once ReconnectNow checks again.
        await vm.ReconnectNowCommand.ExecuteAsync(null);
        Assert.False(vm.IsAuthGateVisible);

        // Device management opens inside the gate, in devices mode, and loads the account's
        // devices.
        await vm.ShowDeviceManagementFromProfileCommand.ExecuteAsync(null);
        await DesktopProgramHost.UntilAsync(() => vm.HasAuthDevices ? vm : null);
        Assert.True(vm.IsAuthGateVisible && vm.IsAuthModeDevices);
        Assert.Equal(PlanCodes.Vine, vm.AccountEntitlement?.PlanCode);
        Assert.Contains(vm.AuthDevices, d => d.IsCurrentDevice);
        DesktopProgramHost.Close(window);
    }

    [AvaloniaFact]
    public async Task An_account_past_its_grace_and_over_a_quota_is_refused_a_quote_refinement_and_a_speech_token_and_told_why()
    {
        await DesktopProgramHost.SignInNewAccountAsync();
        var (window, vm) = await DesktopProgramHost.OpenWindowAsync();
        // Past its grace, an account is refused only over its plan's free limits: here its 40 quote
        // refinements a month.
        await new UsageService(DesktopProgramHost.Cloud.Database).TrackUsageAsync(Auth.UserId!, UsageType.QuoteRefinement, 41);
        const string graceOver = "Your billing grace period has ended. Choose a plan to continue.";
        var refusals = new List<string>();
        // Only SubscriptionInactive changes are collected, and the handler is removed in finally
        // so later tests add nothing to the list.
        Action<AuthGuardResult> refused = r => { if (r.State == AuthGuardState.SubscriptionInactive) refusals.Add(r.Message); };
        Guard.StateChanged += refused;
        try
        {
            // With the grace ended the quota counts, so the quote refinement below gives the first
            // refusal.
            await DesktopProgramHost.Cloud.BackdateEntitlementAsync(Auth.UserId!, endGrace: true);
            // Cloud versions are awaited first, so their later removal shows that the refusal
            // arrived.
            await DesktopProgramHost.UntilAsync(() => vm.AvailableVersions.Any(v => !v.IsLocal) ? vm : null);
            await vm.CreateQuoteFromTextCommand.ExecuteAsync("Grace is enough for today and for every day after it");
            // The refusal drops the cloud's Bible versions, and the banner still tells why.
            await DesktopProgramHost.UntilAsync(() => vm.AvailableVersions.All(v => v.IsLocal) ? vm : null);
            Assert.Equal((true, graceOver), (vm.IsAuthStatusBannerVisible, vm.AuthStatusBannerText));
            // The grace is ended again before recording starts, which needs a speech token and
            // gives the second refusal.
            await DesktopProgramHost.Cloud.BackdateEntitlementAsync(Auth.UserId!, endGrace: true);
            await vm.ToggleRecordingCommand.ExecuteAsync(null);
        }
        finally
        {
            Guard.StateChanged -= refused;
        }

        // Exactly two refusals, both carrying the grace-ended message: one for the refinement and
        // one for the speech token.
        Assert.Equal(new[] { graceOver, graceOver }, refusals);
        // With the speech token refused, recording stays off.
        Assert.False(vm.IsRecording);
        DesktopProgramHost.Close(window);
        // ForceLogoutAsync leaves the shared auth state signed out for the next test.
        await Guard.ForceLogoutAsync();
    }

    [AvaloniaFact]
    public async Task A_desktop_at_the_device_limit_replaces_the_first_device_which_is_signed_out_at_its_next_check()
    {
        await Auth.LogoutAsync();
        var email = await RegisterAsync("Right-pass1");
        // This client plays another desktop, signing in directly with the device id first-desktop
        // and so holding the account's one seat.
        using var first = new HttpClient { BaseAddress = new Uri(DesktopProgramHost.Cloud.BaseUrl + "/api/desktop/v1/") };
        var firstSignIn = await first.PostAsJsonAsync("auth/login",
            new DesktopAuthRequestDto { Email = email, Password = "Right-pass1", DeviceId = "first-desktop" });
        var firstTokens = await firstSignIn.Content.ReadFromJsonAsync<DesktopTokenResponseDto>();
        first.DefaultRequestHeaders.Authorization = new("Bearer", firstTokens!.AccessToken);
        // The account's settings, saved by the first desktop.
        Assert.True((await first.PostAsJsonAsync("settings", new UserSettingsDto { QuoteDefaultTitle = "Morning prayer" })).IsSuccessStatusCode);
        // Reads the account's SettingsJson straight from the cloud database, not through the API.
        async Task<string?> CloudSettingsAsync()
        {
            await using var db = await DesktopProgramHost.Cloud.Database.CreateDbContextAsync();
            return (await db.Users.SingleAsync(u => u.Email == email)).SettingsJson;
        }
        // The cloud copy is taken before the swap so it can be compared afterwards.
        var saved = await CloudSettingsAsync();

        var (window, vm, firstDevice) = await OpenSeatlessWindowAsync(email);
        // Replacing gives this desktop the seat of the row passed in.
        await vm.ReplaceAuthDeviceWithCurrentCommand.ExecuteAsync(firstDevice);
        Assert.False(vm.IsAuthGateVisible);
        Assert.True(Guard.IsCloudAllowed);
        // The device list is loaded again: the replaced device shows as revoked.
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("revoked", vm.AuthDevices.Single(d => d.DeviceId == "first-desktop").Status);
        // The account's settings are applied here as at a sign-in, and nothing is saved over the cloud's copy.
        await DesktopProgramHost.UntilAsync(() => vm.Settings.QuoteDefaultTitle == "Morning prayer" ? vm : null);
        // An unchanged SettingsJson shows that the desktop applied the settings without writing
        // them back.
        Assert.Equal(saved, await CloudSettingsAsync());
        // The replaced device's access token is now refused.
        Assert.Equal(HttpStatusCode.Unauthorized, (await first.GetAsync("me/ping")).StatusCode);
        DesktopProgramHost.Close(window);
    }

    [AvaloniaFact]
    public async Task A_desktop_at_the_device_limit_that_revokes_the_first_device_sees_it_revoked_and_takes_its_seat()
    {
        await Auth.LogoutAsync();
        var email = await RegisterAsync("Right-pass1");
        using var first = new HttpClient { BaseAddress = new Uri(DesktopProgramHost.Cloud.BaseUrl + "/api/desktop/v1/") };
        (await first.PostAsJsonAsync("auth/login",
            new DesktopAuthRequestDto { Email = email, Password = "Right-pass1", DeviceId = "first-desktop" })).EnsureSuccessStatusCode();

        var (window, vm, firstDevice) = await OpenSeatlessWindowAsync(email);
        // Revoking the first device also frees its seat, as the guard now allows the cloud without
        // a separate replace.
        await vm.RevokeAuthDeviceCommand.ExecuteAsync(firstDevice);
        Assert.True(Guard.IsCloudAllowed);
        // The device list is loaded again: the revoked device shows as revoked.
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("revoked", vm.AuthDevices.Single(d => d.DeviceId == "first-desktop").Status);
        DesktopProgramHost.Close(window);
    }

    /// <summary>
    /// Signs this desktop in to an account whose one seat the first desktop holds, so it gets none,
    /// opens its window at the device-limit action and its device list, and returns the first
    /// desktop's row.
    /// </summary>
    private static async Task<(MainWindow Window, LiveCastViewModel Vm, DesktopDeviceDto FirstDevice)> OpenSeatlessWindowAsync(string email)
    {
        // Desktop storage is initialized before the sign-in and before the window is built.
        await Program.InitializeDesktopStorageAsync();
        Assert.True((await Auth.LoginAsync(email, "Right-pass1")).Success);
        var window = new MainWindow();
        window.Show();
        var vm = Assert.IsType<LiveCastViewModel>(window.DataContext);
        // The device-limit action shows once the sign-in has found no free seat for this desktop.
        await DesktopProgramHost.UntilAsync(() => vm.IsAuthDeviceLimitActionVisible ? vm : null);
        Assert.True(vm.IsAuthGateVisible && !Guard.IsCloudAllowed);

        await vm.OpenDeviceManagementCommand.ExecuteAsync(null);
        // The first row of the loaded device list is taken as the first desktop's.
        return (window, vm, await DesktopProgramHost.UntilAsync(() => vm.AuthDevices.FirstOrDefault()));
    }
}
