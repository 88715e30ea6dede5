/*
 * Drives the main window's view model through commands sent over a SignalR hub connection, as a
 * phone would send them. WithRemoteControlAsync signs in a fresh account, shows the window,
 * enables remote control and waits for the connection before running the test body. Afterwards it
 * always stops remote control, closes the window and logs out. RemoteClient pairs using the
 * desktop's session code and answers the request from the desktop side. It then sends commands
 * whose results come back as a separate hub message. An approved remote must clear the stage, and
 * a rejected one must be refused by the hub.
 */
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using TelriRix.Application.DTOs;
using TelriRix.Desktop;
using TelriRix.Desktop.Services;
using TelriRix.Desktop.ViewModels;
using TelriRix.Domain.Entities;
using static TelriRix.Tests.Desktop.DesktopProgramHost;

namespace TelriRix.Tests.Desktop;

/// <summary>
/// Remote control of a signed-in main window's live view model by a remote client on the test's
/// cloud stand-in hub, paired with the desktop's session code.
/// </summary>
public class RemoteControlTests
{
    /// <summary>
    /// Declared internal so the other desktop test classes can stage the same verse.
    /// </summary>
    internal static readonly BibleVerse John316 = new()
    {
        Reference = "John 3:16",
        Text = "For God so loved the world, that he gave his only begotten Son",
        BookId = "JHN",
        Chapter = 3,
        Verse = 16,
        VersionId = "eng_kjv"
    };

    [AvaloniaFact]
    public async Task An_approved_remote_clears_the_stage()
    {
        await WithRemoteControlAsync(async vm =>
        {
            await using var remote = await RemoteClient.PairAsync(vm, approve: true);
            // The verse is staged after pairing so the clear command has something to remove.
            vm.SendToStageCommand.Execute(John316);

            var result = await remote.SendAsync(new RemoteCommandDto { Type = "stage.clear" });

            Assert.True(result.Success, result.Message);
            // Both the canvas text and the staged text must be gone for the clear to count.
            Assert.Null(vm.CurrentStageCanvasState.Text);
            Assert.Null(vm.StagedText);
        });
    }

    [AvaloniaFact]
    public async Task A_rejected_remote_command_is_not_run()
    {
        await WithRemoteControlAsync(async vm =>
        {
            await using var remote = await RemoteClient.PairAsync(vm, approve: false);
            vm.SendToStageCommand.Execute(John316);

            // The hub refuses a command from an unapproved remote, and the client sees that
            // refusal as a HubException.
            await Assert.ThrowsAsync<HubException>(() => remote.SendAsync(new RemoteCommandDto { Type = "stage.clear" }));

            // Pending UI work is drained first, so a command that had slipped through would
            // already show before the stage is checked.
            Dispatcher.UIThread.RunJobs();
            Assert.Equal(John316.Text, vm.CurrentStageCanvasState.Text);
        });
    }

    /// <summary>Signs in a new account, opens the main window and enables remote control.</summary>
    private static async Task WithRemoteControlAsync(Func<LiveCastViewModel, Task> test)
    {
        var services = DesktopProgramHost.Services;
        await Program.InitializeDesktopStorageAsync();
        var guard = services.GetRequiredService<IAuthGuardService>();
        await DesktopProgramHost.SignInNewAccountAsync();
        // The window is built directly, and its DataContext must be the live view model that the
        // test body drives.
        var window = new MainWindow();
        var vm = Assert.IsType<LiveCastViewModel>(window.DataContext);
        try
        {
            window.Show();
            await vm.EnableRemoteControlCommand.ExecuteAsync(null);
            // The selector yields the view model only once the connection is up, so the test body
            // starts with a live connection.
            await UntilAsync(() => vm.RemoteControl.IsConnected ? vm : null);
            await test(vm);
        }
        finally
        {
            // Remote control is stopped before the window closes, and the logout leaves the shared
            // host signed out for the next test.
            await vm.StopRemoteControlCommand.ExecuteAsync(null);
            DesktopProgramHost.Close(window);
            await guard.ForceLogoutAsync();
        }
    }

    /// <summary>A phone's side of the hub: asks to pair with the desktop's code, sends commands.</summary>
    private sealed class RemoteClient(HubConnection connection, string code) : IAsyncDisposable
    {
        /// <summary>
        /// This source is replaced for every command. RunContinuationsAsynchronously keeps awaiting
        /// code from running inline on the hub's receive callback.
        /// </summary>
        private TaskCompletionSource<RemoteCommandResultDto> _result = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public static async Task<RemoteClient> PairAsync(LiveCastViewModel vm, bool approve)
        {
            var connection = new HubConnectionBuilder()
                .WithUrl(DesktopProgramHost.Cloud.BaseUrl + "/remotecontrolhub")
                .Build();
            var code = vm.RemoteControl.SessionCode;
            var client = new RemoteClient(connection, code);
            var answered = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            // Approval and rejection complete the same source, so pairing waits for an answer
            // either way; the outcome only shows when a command is sent.
            connection.On<string?>("RemotePairingApproved", _ => answered.TrySetResult());
            connection.On<string>("RemotePairingRejected", _ => answered.TrySetResult());
            // The handler reads the field when a message arrives, so it completes whichever source
            // the latest SendAsync installed.
            connection.On<RemoteCommandResultDto>("RemoteCommandResult", r => client._result.TrySetResult(r));
            await connection.StartAsync();

            // The hub returns the request id, which is then matched against the desktop's list of
            // pending requests.
            var requestId = await connection.InvokeAsync<string>("RequestPairing", code, "Test phone", null);
            var request = await UntilAsync(() => vm.RemoteControl.PendingRequests.FirstOrDefault(r => r.RequestId == requestId));
            // The desktop side approves or rejects the request through its own view model
            // commands, as a user would.
            await (approve ? vm.ApproveRemotePairingCommand : vm.RejectRemotePairingCommand).ExecuteAsync(request);
            // The selector returns the source only once it has completed, because the wait needs a
            // non-null value.
            await UntilAsync(() => answered.Task.IsCompleted ? answered : null);
            return client;
        }

        public async Task<RemoteCommandResultDto> SendAsync(RemoteCommandDto command)
        {
            // A fresh source means this call waits for a result that arrives after it, not the
            // previous command's completed one.
            _result = new(TaskCreationOptions.RunContinuationsAsynchronously);
            await connection.InvokeAsync("SendCommand", code, command);
            // The invoke returns when the hub method ends, but the result arrives as its own
            // message, hence the wait. Reading Task.Result does not block, because the wait ends
            // only after completion.
            return (await UntilAsync(() => _result.Task.IsCompleted ? _result : null)).Task.Result;
        }

        public ValueTask DisposeAsync() => connection.DisposeAsync();
    }
}
