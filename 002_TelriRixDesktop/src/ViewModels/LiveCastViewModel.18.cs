using System;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using TelriRix.Application.Services.RemoteControl;
using TelriRix.Desktop.Services;
using TelriRix.Domain.Entities;

namespace TelriRix.Desktop.ViewModels;

public partial class LiveCastViewModel
    : ObservableObject, IDisposable
{
    /// <summary>
    /// The toolkit generates a public property named without the underscore for each of these
    /// fields, and it raises change notification only when the value actually differs.
    /// </summary>
    [ObservableProperty]
    private bool _ndiEnabled;

    [ObservableProperty]
    private bool _isStagePresentationModeActive;

    /// <summary>
    /// Full screen is the output mode until the user picks another one.
    /// </summary>
    [ObservableProperty]
    private DisplayOutputMode _selectedDisplayOutputMode = DisplayOutputMode.FullScreen;

    [ObservableProperty]
    private bool _isDisplayOutputFlyoutOpen;

    [ObservableProperty]
    private bool _isRemoteControlModalOpen;

    [ObservableProperty]
    private bool _remoteControlStartOnStartup;

    /// <summary>
    /// Emailing session details starts switched on.
    /// </summary>
    [ObservableProperty]
    private bool _remoteControlEmailSessionDetails = true;

    /// <summary>
    /// All four remote control tabs start visible, so a remote sees every tab unless one is turned
    /// off.
    /// </summary>
    [ObservableProperty]
    private bool _remoteControlBibleTabVisible = true;

    [ObservableProperty]
    private bool _remoteControlSuggestionsTabVisible = true;

    [ObservableProperty]
    private bool _remoteControlQuotesTabVisible = true;

    [ObservableProperty]
    private bool _remoteControlLyricsTabVisible = true;

    [ObservableProperty]
    private int _selectedScreenIndex;

    [ObservableProperty]
    private string _ndiStreamName;

    [ObservableProperty]
    private string _ndiResolutionPreset;

    [ObservableProperty]
    private string _ndiFrameRatePreset;

    [ObservableProperty]
    private bool _ndiTransparentEnabled;

    /// <summary>
    /// The state starts as Unknown, so views can tell detection has not finished yet.
    /// </summary>
    [ObservableProperty]
    private NdiReadinessState _ndiState = NdiReadinessState.Unknown;

    [ObservableProperty]
    private string _ndiStatusTitle;

    [ObservableProperty]
    private string _ndiStatusDetail;

    [ObservableProperty]
    private bool _isNdiRuntimeInstalled;

    [ObservableProperty]
    private bool _isNdiOutputWindowOpen;

    [ObservableProperty]
    private bool _isNdiStreamActive;

    [ObservableProperty]
    private bool _canEnableNdi;

    [ObservableProperty]
    private bool _canRetryNdiDetection;

    [ObservableProperty]
    private string _sttProvider;

    [ObservableProperty]
    private string _searchQuery;

    [ObservableProperty]
    private string _statusMessage;

    [ObservableProperty]
    private bool _isSearching;

    /// <summary>
    /// Auto search from the transcript starts switched on.
    /// </summary>
    [ObservableProperty]
    private bool _isTranscriptAutoSearchEnabled = true;

    [ObservableProperty]
    private bool _isTranscriptBreatheActive;

    /// <summary>
    /// This is null when no session is active.
    /// </summary>
    [ObservableProperty]
    private Guid? _activeSessionId;

    [ObservableProperty]
    private string _sessionTitle;

    [ObservableProperty]
    private double _audioLevel;

    /// <summary>
    /// This is null when nothing is staged.
    /// </summary>
    [ObservableProperty]
    private string? _stagedReference;
}
