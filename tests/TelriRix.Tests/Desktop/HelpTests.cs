/*
 * Exercises help features of the desktop program on the shared host. What's New is compared with
 * the release that the cloud's update feed lists for the running version. The onboarding tour is
 * walked in a headless window for a new account. Typed digits are sent as key presses to select a
 * verse, and a logger from the host is checked against LogCapture. Window tests close through
 * DesktopProgramHost.Close so that a later test does not inherit an open window.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using TelriRix.Application.Interfaces;
using TelriRix.Desktop;
using TelriRix.Desktop.Services;
using TelriRix.Desktop.ViewModels;

namespace TelriRix.Tests.Desktop;

/// <summary>What's New, the onboarding tour, the verse-number keys and the log viewer's capture.</summary>
public class HelpTests
{
    /// <summary>
    /// This test needs no window, so it is a plain Fact that does not run on the Avalonia
    /// dispatcher.
    /// </summary>
    [Fact]
    public async Task Whats_new_shows_a_newer_version_from_the_feed_once_and_not_again()
    {
        var whatsNew = DesktopProgramHost.Services.GetRequiredService<WhatsNewService>();
        using var http = new HttpClient();
        // The expected highlights come from the feed the host was pointed at. Single fails the
        // test unless exactly one release matches CurrentVersion.
        var feed = await http.GetFromJsonAsync<JsonElement>(DesktopProgramHost.Cloud.BaseUrl + "/updates/feed.json");
        var release = feed.GetProperty("releases").EnumerateArray()
            .Single(r => r.GetProperty("version").GetString() == whatsNew.CurrentVersion);
        // The state an earlier version left when it was last launched.
        var state = Path.Combine(DesktopProgramHost.Home, ".telririx", "whats-new-state.json");
        // Home is shared by the whole run, so .telririx may not exist yet. Writing the file
        // replaces any state an earlier test left.
        Directory.CreateDirectory(Path.GetDirectoryName(state)!);
        await File.WriteAllTextAsync(state, """{"lastSeenVersion":"0.9.0","lastLaunchedVersion":"0.9.0"}""");

        // The first evaluation shows What's New. Marking the current version as seen stores it, so
        // the second evaluation below returns ShouldShow false.
        var first = await whatsNew.EvaluateStartupAsync();
        Assert.True(first.ShouldShow);
        Assert.Equal(release.GetProperty("highlights").EnumerateArray().Select(h => h.GetString()!), first.Highlights);
        await whatsNew.MarkCurrentVersionSeenAsync();

        Assert.False((await whatsNew.EvaluateStartupAsync()).ShouldShow);
    }

    [AvaloniaFact]
    public async Task The_tour_starts_for_a_new_account_walks_its_steps_and_once_finished_does_not_start_again()
    {
        // A new account has not finished the tour, so the window shows it once start-up is done,
        // opening on the output-mode step.
        var (window, vm) = await DesktopProgramHost.OpenWindowForNewAccountAsync();
        await DesktopProgramHost.UntilAsync(() => vm.IsOnboardingTourVisible ? vm : null);
        Assert.Equal("Set your output mode", vm.OnboardingTitle);

        // Advance and then Previous check movement both ways before the loop. The loop advances
        // while the button reads Next, so it stops on step 15.
        await vm.AdvanceOnboardingCommand.ExecuteAsync(null);
        Assert.Equal(("Step 2 of 15", "Start listening quickly"), (vm.OnboardingProgressText, vm.OnboardingTitle));
        vm.PreviousOnboardingStepCommand.Execute(null);
        Assert.Equal("Set your output mode", vm.OnboardingTitle);
        while (vm.OnboardingPrimaryActionLabel == "Next")
            await vm.AdvanceOnboardingCommand.ExecuteAsync(null);
        Assert.Equal(("Step 15 of 15", "Manage your account"), (vm.OnboardingProgressText, vm.OnboardingTitle));
        await vm.AdvanceOnboardingCommand.ExecuteAsync(null);

        Assert.False(vm.IsOnboardingTourVisible);
        // Completion is read back from the stored user settings through a new scope. If no
        // settings exist, the ?. yields null, and Assert.True fails on null.
        await using var scope = DesktopProgramHost.Services.CreateAsyncScope();
        var userId = DesktopProgramHost.Services.GetRequiredService<IDesktopAuthService>().UserId!;
        Assert.True((await scope.ServiceProvider.GetRequiredService<IUserSettingsService>().GetSettingsAsync(userId))?.HasCompletedOnboardingTour);
        // A new window for the same user must honour the stored flag and keep the tour closed.
        DesktopProgramHost.Close(window);
        (window, vm) = await DesktopProgramHost.OpenWindowAsync();
        Assert.False(vm.IsOnboardingOpen);
        DesktopProgramHost.Close(window);
    }

    [AvaloniaFact]
    public async Task A_digit_typed_twice_jumps_to_that_verse_of_the_chapter()
    {
        var (window, vm) = await DesktopProgramHost.OpenWindowAsync();
        // The chapter needs at least 11 verses, because the two presses below aim at verse 11.
        await DesktopProgramHost.UntilAsync(() => vm.ChapterVerses.Count >= 11 ? vm : null);

        // Pressing 1 twice selects verse 11 rather than verse 1 twice.
        window.KeyPressQwerty(PhysicalKey.Digit1, RawInputModifiers.None);
        window.KeyPressQwerty(PhysicalKey.Digit1, RawInputModifiers.None);

        Assert.Equal(11, vm.SelectedVerse?.Verse);
        DesktopProgramHost.Close(window);
    }

    [AvaloniaFact]
    public void Log_entries_written_through_the_programs_logger_reach_the_log_capture()
    {
        // The logger comes from the program's own container, so its entries pass through the same
        // providers the app uses.
        var logger = DesktopProgramHost.Services.GetRequiredService<ILogger<HelpTests>>();
        var message = "log capture " + Guid.NewGuid();

        logger.LogInformation("{Message}", message);
        // Pending UI-thread jobs are run first, so any entry posted through the dispatcher is
        // present. The Guid keeps entries from other tests from matching.
        Dispatcher.UIThread.RunJobs();

        Assert.Contains(LogCapture.Entries, e => e.Message == message && e.Level == LogLevel.Information);
    }
}
