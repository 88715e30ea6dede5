using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using TelriRix.Application.DTOs;
using TelriRix.Application.Interfaces;
using TelriRix.Desktop;
using TelriRix.Desktop.Controls;
using TelriRix.Desktop.Services;
using TelriRix.Desktop.ViewModels;
using TelriRix.Infrastructure.Services;

namespace TelriRix.Tests.Desktop;

public class LiveTranscriptionTests
{
    [Fact]
    public async Task When_the_streaming_service_refuses_the_session_falls_back_to_whisper()
    {
        var services = DesktopProgramHost.Services;
        // The cloud's http address becomes a ws address carrying a token the cloud rejects, so the
        // handshake fails with the 401 asserted below.
        var refusedUrl = DesktopProgramHost.Cloud.BaseUrl.Replace("http://", "ws://") + "/v3/ws?token=not-a-token";
        var streaming = new AssemblyAiRealtimeSttService(
            services.GetRequiredService<ILogger<AssemblyAiRealtimeSttService>>(), new FixedSpeechConfig(refusedUrl));
        // The resilient service is built by hand around that streaming service and the host's
        // WhisperSttService. Only its fallback logic decides the outcome.
        using var stt = new ResilientDesktopSttService(streaming, services.GetRequiredService<WhisperSttService>(),
            services.GetRequiredService<ILogger<ResilientDesktopSttService>>());

        // There is no Whisper model in the models folder, so the backup cannot start either.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => stt.StartAsync());

        // The thrown error wraps Whisper's FileNotFoundException while its message carries the
        // streaming 401, so both failures are reported together.
        Assert.IsType<FileNotFoundException>(error.InnerException);
        Assert.Contains("401", error.Message);
        Assert.False(stt.IsActive);
        Assert.Equal("AssemblyAI failed and Whisper backup could not start.", stt.LastStatusMessage);
    }

    [AvaloniaFact]
    public async Task Speech_from_the_microphone_reaches_the_live_transcript()
    {
        // Reading Services builds the host once and starts the cloud process, before storage is
        // initialized.
        _ = DesktopProgramHost.Services;
        await Program.InitializeDesktopStorageAsync();
        var wav = Path.Combine(DesktopProgramHost.Home, "speech.wav");
        // espeak-ng must be installed where the tests run. It writes the sentence, at 130 words
        // per minute, to a WAV in the test home folder.
        using (var espeak = Process.Start("espeak-ng", ["-v", "en-us+klatt2", "-s", "130", "-w", wav, "The Lord is my shepherd. I shall not want."]))
            await espeak.WaitForExitAsync();
        // Set before recording starts, since the test expects the microphone input to come from
        // this file.
        Environment.SetEnvironmentVariable("TELRIRIX_MIC_WAV", wav);
        await DesktopProgramHost.SignInNewAccountAsync();

        var window = new MainWindow();
        window.Show();
        var vm = Assert.IsType<LiveCastViewModel>(window.DataContext);
        await vm.ToggleRecordingCommand.ExecuteAsync(null);
        // The status message is the failure text, so a recording that does not start shows why.
        Assert.True(vm.IsRecording, vm.StatusMessage);

        // Polls for up to 30 seconds, running UI jobs between checks. The Contains assertion after
        // the loop is what reports a timeout.
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (!vm.TranscriptSegments.Any(s => s.IsFinal && s.Text.Contains("shepherd", StringComparison.OrdinalIgnoreCase))
               && DateTime.UtcNow < deadline)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(100);
        }

        Assert.Contains(vm.TranscriptSegments, s => s.IsFinal && s.Text.Contains("shepherd", StringComparison.OrdinalIgnoreCase));
        // A second toggle stops recording before the window closes.
        await vm.ToggleRecordingCommand.ExecuteAsync(null);
        Assert.False(vm.IsRecording);
        DesktopProgramHost.Close(window);
    }

    [AvaloniaFact]
    public async Task Transcript_lines_selected_and_opened_with_ctrl_i_are_copied_made_a_quote_and_searched()
    {
        var (window, vm) = await DesktopProgramHost.OpenWindowForNewAccountAsync();
        // The tour a new account starts would lie over the transcript.
        await vm.SkipOnboardingCommand.ExecuteAsync(null);
        ScriptureTests.Speak("So, um, grace is, uh, enough for today");
        ScriptureTests.Speak("and for every day after it");
        var list = window.FindControl<LiveTranscriptPanel>("TranscriptPanel")!.FindControl<ListBox>("TranscriptList")!;
        // Line returns null until the list has realized a container for that index with its card,
        // which is why the test waits on Line(1).
        Border? Line(int index) => list.ContainerFromIndex(index)?.GetVisualDescendants().OfType<Border>()
            .FirstOrDefault(b => b.Classes.Contains("transcriptCard"));
        await DesktopProgramHost.UntilAsync(() => Line(1));
        foreach (var (index, modifiers) in new[] { (0, RawInputModifiers.None), (1, RawInputModifiers.Control) })
        {
            var point = Line(index)!.TranslatePoint(new Point(6, 6), window)!.Value;
            window.MouseDown(point, MouseButton.Left, modifiers);
            window.MouseUp(point, MouseButton.Left, modifiers);
        }

        // The editor joins the selected lines in order with a space and still contains the
        // fillers.
        const string selected = "So, um, grace is, uh, enough for today and for every day after it";
        // Each action reopens the editor with Ctrl+I, checks it holds the same selection and
        // raises the button's Click event directly.
        void FromEditor(string button)
        {
            window.KeyPressQwerty(PhysicalKey.I, RawInputModifiers.Control);
            Assert.Equal(selected, window.FindControl<TextBox>("TranscriptEditTextBox")!.Text);
            window.FindControl<Button>(button)!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        }

        FromEditor("TranscriptEditCopyBtn");
        Assert.Equal(selected, await window.Clipboard!.TryGetTextAsync());
        FromEditor("TranscriptEditQuoteBtn");
        // The draft appears asynchronously. Its text drops "um" and "uh", starts with a capital
        // and ends with a full stop.
        var draft = await DesktopProgramHost.UntilAsync(() => vm.QuoteDrafts.FirstOrDefault());
        Assert.Equal("Grace is enough for today and for every day after it.", draft.Quote.Text);
        // With no embedding model in the models folder, searching offers its setup.
        FromEditor("TranscriptEditSearchBtn");
        await DesktopProgramHost.UntilAsync(() => vm.ResourceSetupTitle == "Semantic search requires local resources" ? vm : null);
        DesktopProgramHost.Close(window);
    }

    /// <summary>
    /// Always answers with an AssemblyAI config carrying the given URL, so the streaming service
    /// connects where the test chooses.
    /// </summary>
    private sealed class FixedSpeechConfig(string webSocketUrl) : IAssemblyAiSpeechConfigProvider
    {
        public Task<SpeechConfigDto> GetSpeechConfigAsync(CancellationToken cancellationToken = default) =>
            Task.FromResult(new SpeechConfigDto { Provider = "AssemblyAI", WebSocketUrl = webSocketUrl });
    }
}
