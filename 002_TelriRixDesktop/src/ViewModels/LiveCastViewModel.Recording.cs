/*
 * Starts live listening. If listening can't start, it prompts for resource setup and returns.
 * Otherwise it logs the device choice, reuses or creates a session, starts speech-to-text and then
 * audio capture, resets the stats, and sets the recording state, status text and level polling.
 * Any exception is shown in the status text and logged. The file also declares two private enums
 * that name feature demands and verse-flow sources.
 */
using System.IO;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Material.Icons;
using NuGet.Versioning;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using TelriRix.Desktop.Services;
using TelriRix.Application.Interfaces;
using TelriRix.Domain.Entities;

namespace TelriRix.Desktop.ViewModels;

public partial class LiveCastViewModel : ObservableObject, IDisposable
{
    private async Task StartRecordingAsync()
    {
        // When listening is blocked, the status text is set after the setup prompt returns, and
        // the recording state and capture are not touched.
        if (!CanStartListening)
        {
            await PromptResourceSetupForListeningAsync();
            StatusMessage = "Whisper model is required for this provider. Use Resource setup to download it.";
            return;
        }

        try
        {
            var userId = await GetRequiredUserIdAsync();

            var devices = NativeAudioCaptureService.GetInputDevices();
            // The device lookup ignores case and is used only for logging. Capture itself uses
            // ResolveDeviceIndex, so an unmatched ID logs "(not-found)".
            var selectedDevice = devices.FirstOrDefault(d =>
                string.Equals(d.Id, Settings.SelectedAudioInputDeviceId, StringComparison.OrdinalIgnoreCase));
            var defaultDevice = devices.FirstOrDefault(d => d.IsDefault);

            _logger.LogInformation(
                "StartRecording requested. configuredProvider={ConfiguredProvider} selectedInputId={SelectedInputId} selectedInputName={SelectedInputName} defaultInputId={DefaultInputId} defaultInputName={DefaultInputName} whisperReady={WhisperReady} embeddingReady={EmbeddingReady}",
                SttProvider,
                Settings.SelectedAudioInputDeviceId ?? "(default)",
                selectedDevice?.Name ?? "(not-found)",
                defaultDevice?.Id ?? "(none)",
                defaultDevice?.Name ?? "(none)",
                IsWhisperReady,
                IsEmbeddingReady);

            // An existing session is kept when recording restarts, so a new session is created
            // only when none is active.
            if (!ActiveSessionId.HasValue)
            {
                ActiveSessionId = await _sessionService.CreateSessionAsync(userId, SttProvider, SessionTitle);
            }

            // Speech-to-text starts before capture is opened. If StartAsync throws, capture never
            // starts and IsRecording stays false.
            await _sttService.StartAsync(CancellationToken.None);
            UpdateTranscriptStatsProviderName();

            _logger.LogInformation(
                "STT started. activeProvider={ActiveProvider} isFallback={IsFallback} status={Status}",
                _effectiveSttRuntimeStatusSource?.ActiveProvider ?? "unknown",
                _effectiveSttRuntimeStatusSource?.IsFallback ?? false,
                _effectiveSttRuntimeStatusSource?.LastStatusMessage ?? "(none)");

            var audioCapture = GetAudioCaptureService();
            var deviceIndex = NativeAudioCaptureService.ResolveDeviceIndex(Settings.SelectedAudioInputDeviceId);
            // With no capture service, the null-conditional calls are skipped, but the state is
            // still marked as recording.
            audioCapture?.Start(deviceIndex);
            IsTranscriptBreatheActive = false;
            audioCapture?.SetFeedEnabled(true);

            ResetTranscriptStatsCounters(true);
            IsRecording = true;
            _recordingStartTime = DateTime.UtcNow;
            StatusMessage = "Listening...";

            // A fallback message takes priority. The Whisper backup notice shows only when there
            // is no fallback message, Whisper isn't ready and the provider name lacks "whisper".
            // For example, provider "Azure" with no fallback gets the backup notice.
            if ((_effectiveSttRuntimeStatusSource?.IsFallback ?? false)
                && !string.IsNullOrWhiteSpace(_effectiveSttRuntimeStatusSource.LastStatusMessage))
            {
                StatusMessage = _effectiveSttRuntimeStatusSource.LastStatusMessage;
            }
            else if (!IsWhisperReady
                     && !(SttProvider ?? string.Empty).Contains("whisper", StringComparison.OrdinalIgnoreCase))
            {
                StatusMessage = "Listening... Whisper backup is unavailable until the local model download completes.";
            }

            MarkActivity();
            StartAudioLevelPolling();
        }
        catch (FileNotFoundException ex)
        {
            // A missing model file is caught before the general handler so that it gets its own
            // status prefix.
            StatusMessage = "STT model not found: " + ex.Message;
            _logger.LogError(ex, "Failed to start STT");
        }
        catch (Exception ex)
        {
            StatusMessage = "Error: " + ex.Message;
            _logger.LogError(ex, "Failed to start recording");
        }
    }

    /// <summary>
    /// Names which feature is asking for resource setup, with All covering every feature.
    /// </summary>
    private enum ResourceSetupFeatureDemand
    {
        Listening,
        SemanticSearch,
        QuoteRefinement,
        All
    }

    /// <summary>
    /// Names the origin of a verse-flow event: transcript partial or final text, a manual search,
    /// or manual interaction.
    /// </summary>
    private enum VerseFlowSource
    {
        TranscriptPartial,
        TranscriptFinal,
        ManualSearchDetected,
        ManualInteraction
    }
}
