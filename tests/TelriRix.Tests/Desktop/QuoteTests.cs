/*
 * Checks quote refinement in three ways. Signed out, the refinement service from a fresh scope
 * answers with its offline result. Signed in as a new account, the view model's command turns the
 * same sentence into a titled quote draft, and both the usage dashboard and the plan's
 * entitlements count it once. A draft written by hand and sent to the stage appears in the preview
 * canvas with its text and its title. The tests share one host's services, so the signed-in tests
 * log out again.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using TelriRix.Application.DTOs;
using TelriRix.Application.Interfaces;
using TelriRix.Desktop;
using TelriRix.Desktop.Controls;
using TelriRix.Desktop.Services;
using TelriRix.Desktop.ViewModels;

namespace TelriRix.Tests.Desktop;

public class QuoteTests
{
    /// <summary>
    /// Both expected titles are the first six words of their refined text. Offline, the result
    /// keeps the fillers and drops only the leading "So, ". In the cloud, the fillers are stripped
    /// and the first word is capitalised. Both results end with a full stop.
    /// </summary>
    private const string Sentence = "So, um, grace is, uh, enough for today and for every day after it";

    [Fact]
    public async Task Offline_a_transcript_sentence_is_refined_by_the_offline_service()
    {
        var services = DesktopProgramHost.Services;
        // Signed out, whatever an earlier test left.
        var guard = services.GetRequiredService<IAuthGuardService>();
        await guard.ForceLogoutAsync();
        // The offline answer expected below depends on cloud use being disallowed, so the test
        // confirms that first.
        Assert.False(guard.IsCloudAllowed);

        // A new scope resolves any scoped services fresh from the root provider for this one call.
        using var scope = services.CreateScope();
        var refined = await scope.ServiceProvider.GetRequiredService<IQuoteRefinementService>().RefineAsync(Sentence);

        // The result is a (title, text) tuple, compared as a whole.
        Assert.Equal(("um, grace is, uh, enough for", "um, grace is, uh, enough for today and for every day after it."), refined);
    }

    [AvaloniaFact]
    public async Task Signed_in_a_transcript_sentence_becomes_a_titled_quote_draft_from_the_cloud()
    {
        var guard = DesktopProgramHost.Services.GetRequiredService<IAuthGuardService>();
        var (window, vm) = await DesktopProgramHost.OpenWindowForNewAccountAsync();
        try
        {
            // The command below is only worth running if the view model allows refinement for this
            // new account.
            Assert.True(vm.CanUseQuoteRefinement);

            await vm.CreateQuoteFromTextCommand.ExecuteAsync(Sentence);

            // Exactly one draft must exist, because a second draft would mean the sentence was
            // refined twice.
            var draft = Assert.Single(vm.QuoteDrafts);
            Assert.Equal("Grace is enough for today and", draft.Quote.Title);
            Assert.Equal("Grace is enough for today and for every day after it.", draft.Quote.Text);
            Assert.True(vm.IsQuotesTabActive);
            // Counted once on the usage dashboard, which adds up every usage type of quotes.
            await vm.OpenResourceUsageCommand.ExecuteAsync(null);
            Assert.Equal(1, vm.UsageModal.Metrics.Single(m => m.Key == UsageMetricContract.Quotes).Value);
            // And once in the plan's own count of quote refinements.
            var auth = DesktopProgramHost.Services.GetRequiredService<IDesktopAuthService>();
            await DesktopProgramHost.Cloud.BackdateEntitlementAsync(auth.UserId!, endGrace: false);
            Assert.Equal(1, (await DesktopProgramHost.Services.GetRequiredService<ICloudApiClient>().GetEntitlementsAsync())?.Used.QuoteRefinements);
        }
        finally
        {
            // The window is closed and the account logged out even if an assertion failed, so the
            // shared host starts the next test signed out.
            DesktopProgramHost.Close(window);
            await guard.ForceLogoutAsync();
        }
    }

    [AvaloniaFact]
    public async Task A_quote_draft_written_by_hand_shows_its_text_and_title_on_the_stage()
    {
        // No sign-in is needed here: the draft is typed in, not refined.
        var (window, vm) = await DesktopProgramHost.OpenWindowAsync();

        vm.SwitchToQuotesTabCommand.Execute(null);
        vm.ShowAddQuoteDraftFormCommand.Execute(null);
        vm.QuoteDraftTitleInput = "Faith over fear";
        vm.QuoteDraftTextInput = "Faith is trust in the middle of fear.";
        vm.SaveQuoteDraftInputCommand.Execute(null);
        // The first draft is the one just saved from the two inputs.
        vm.SendQuoteDraftToStageCommand.Execute(vm.QuoteDrafts[0]);

        // The preview canvas is reached by name through the output panel, and its text parts are
        // then found by their template names.
        var canvas = window.FindControl<OutputPanel>("OutputPanelControl")!.FindControl<StageCanvas>("PreviewStageCanvas")!;
        var mainText = canvas.FindControl<TextBlock>("PART_MainText")!;
        // The preview cross-fades to the new content.
        for (var i = 0; i < 100 && mainText.Text?.Contains("Faith is trust") != true; i++)
        {
            // Queued UI-thread work is drained on each pass, and the loop stops after at most 100
            // passes of 20 ms.
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }

        Assert.Contains("Faith is trust in the middle of fear.", mainText.Text);
        // The title can sit above or below the main text, so only a title part that is actually
        // visible counts.
        var titles = new[] { "PART_RefAboveText", "PART_RefBelowText" }
            .Select(name => canvas.FindControl<TextBlock>(name)!)
            .Where(t => t.IsEffectivelyVisible)
            .Select(t => t.Text);
        Assert.Contains(titles, t => t?.Contains("Faith over fear") == true);
        DesktopProgramHost.Close(window);
    }
}
