/*
 * Keeps the view model's computed properties in step with the source-generated observable fields
 * they depend on. The CommunityToolkit generator calls each partial On...Changed hook after a
 * field's value changes, and the hook raises PropertyChanged for the derived getters so Avalonia
 * bindings re-read them. The auto-download preference hook also persists the new value. It skips
 * the save while preferences are still being loaded or when no preferences service exists.
 */
using System.Net.Http;
using Avalonia;
using Avalonia.Input.Platform;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;
using QRCoder;
using Velopack;
using TelriRix.Application.DTOs;
using TelriRix.Application.Services;
using TelriRix.Desktop.Views;

// Resolve ambiguity between Avalonia's Window and exported Velopack updateWindow (per Velopack Avalonia sample).
using Window = Avalonia.Controls.Window;

namespace TelriRix.Desktop.ViewModels;

public partial class LiveCastViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// The generator turns this field into IsUpdateReadyBannerVisible and calls the hook below only
    /// when the assigned value differs from the current one.
    /// </summary>
    [ObservableProperty] private bool isUpdateReadyBannerVisible;

    partial void OnIsUpdateReadyBannerVisibleChanged(bool value)
    {
        OnPropertyChanged(nameof(IsUpdateAvailableBannerVisible));
        OnPropertyChanged(nameof(IsUpdateDownloadedBannerVisible));
    }

    partial void OnUpdateReadyVersionChanged(string? value)
    {
        OnPropertyChanged(nameof(UpdateReadyReleaseNotesUrl));
        OnPropertyChanged(nameof(UpdateBannerStatusText));
    }

    /// <summary>
    /// All three derived getters are re-announced together so every binding that reads them
    /// refreshes in the same change.
    /// </summary>
    partial void OnIsUpdateDownloadedChanged(bool value)
    {
        OnPropertyChanged(nameof(UpdateBannerStatusText));
        OnPropertyChanged(nameof(IsUpdateAvailableBannerVisible));
        OnPropertyChanged(nameof(IsUpdateDownloadedBannerVisible));
    }
    /// <summary>
    /// Stays true while stored preferences are applied to properties, so setting
    /// DownloadUpdatesAutomatically then does not write the same value back.
    /// </summary>
    private bool _isLoadingUpdatePreferences;

    partial void OnDownloadUpdatesAutomaticallyChanged(bool value)
    {
        if (_isLoadingUpdatePreferences || _updatePreferencesService == null)
        {
            return;
        }

        // The save is not awaited; the setter returns at once and the discarded task is not
        // observed here.
        _ = SaveDownloadUpdatesAutomaticallyAsync(value);
    }
    partial void OnIsCloudActionsEnabledChanged(bool value)
    {
        OnPropertyChanged(nameof(CanOpenCloudPanels));
        OnPropertyChanged(nameof(CanUseQuoteRefinement));
    }

    partial void OnIsResourceSetupConsentRequiredChanged(bool value)
    {
        OnPropertyChanged(nameof(ResourceSetupStartActionLabel));
        OnPropertyChanged(nameof(CanDismissResourceSetupBanner));
    }

    /// <summary>
    /// CanDismissResourceSetupBanner is also refreshed from the consent hook above, so either
    /// change can alter whether the banner is dismissable.
    /// </summary>
    partial void OnIsResourceSetupInProgressChanged(bool value)
    {
        OnPropertyChanged(nameof(CanStartResourceSetupNow));
        OnPropertyChanged(nameof(CanDismissResourceSetupBanner));
    }

    partial void OnIsResourceSetupFailedChanged(bool value)
    {
        OnPropertyChanged(nameof(CanStartResourceSetupNow));
    }

    partial void OnIsResourceSetupCompleteChanged(bool value)
    {
        OnPropertyChanged(nameof(CanStartResourceSetupNow));
    }

    partial void OnResourceSetupProgressChanged(double value)
    {
        OnPropertyChanged(nameof(ResourceSetupProgressPercent));
    }

    /// <summary>
    /// Whisper readiness is re-announced to both the start-listening gate and the listening button
    /// tooltip.
    /// </summary>
    [ObservableProperty] private bool isWhisperReady;
    partial void OnIsWhisperReadyChanged(bool value)
    {
        OnPropertyChanged(nameof(CanStartListening));
        OnPropertyChanged(nameof(ListeningButtonTooltip));
    }

    partial void OnIsEmbeddingReadyChanged(bool value)
    {
        OnPropertyChanged(nameof(CanUseSemanticSearch));
    }

    partial void OnIsQuoteModelReadyChanged(bool value)
    {
        OnPropertyChanged(nameof(CanUseQuoteRefinement));
    }

    [ObservableProperty] private bool isLlamaRuntimeReady;
    partial void OnIsLlamaRuntimeReadyChanged(bool value)
    {
        OnPropertyChanged(nameof(CanUseQuoteRefinement));
    }

    partial void OnStageBibleSuggestionChanged(string? value)
    {
        OnPropertyChanged(nameof(HasStageBibleSuggestion));
    }

    /// <summary>
    /// No change hooks are declared here for these two fields, so only their own generated
    /// properties notify.
    /// </summary>
    [ObservableProperty] private bool isNdiReady;
    [ObservableProperty] private double updateDownloadProgress;
}
