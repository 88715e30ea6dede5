/*
 * Holds part of the live-cast view model's bindable state, where the MVVM toolkit's source
 * generator turns each field into a public property that raises change notifications.
 */
using System;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using TelriRix.Desktop.Services;
using TelriRix.Domain.Entities;

namespace TelriRix.Desktop.ViewModels;

public partial class LiveCastViewModel
    : ObservableObject, IDisposable
{
    [ObservableProperty]
    private bool _ndiEnabled;

    /// <summary>
    /// The four remote-control tab flags start true, so each tab shows until something sets its
    /// flag false.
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
    private bool _isTranscriptAutoSearchEnabled = true;

    /// <summary>
    /// Nullable, so the property can hold no session id at all.
    /// </summary>
    [ObservableProperty]
    private Guid? _activeSessionId;

    [ObservableProperty]
    private string? _stagedReference;
}
