/*
 * Stores lyrics, staging and onboarding state as fields for which the MVVM toolkit generates
 * public properties that raise change notifications.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using TelriRix.Application.DTOs;
using TelriRix.Domain.Entities;

namespace TelriRix.Desktop.ViewModels;

/// <summary>
/// Partial class for LiveCastViewModel — lyrics, staging, quote drafts, session and panel state.
/// </summary>
public partial class LiveCastViewModel : ObservableObject, IDisposable
{
    [ObservableProperty]
    private string _lyricsPasteArtist = string.Empty;

    /// <summary>
    /// The position is nullable, so an unset position stays distinct from section or line zero.
    /// </summary>
    [ObservableProperty]
    private int? _activeLyricsSectionOrder;

    [ObservableProperty]
    private int? _activeLyricsLineIndex;

    /// <summary>
    /// The staged position is kept separately from the active one, so both can hold values at the
    /// same time.
    /// </summary>
    [ObservableProperty]
    private int? _stagedLyricsSectionOrder;

    [ObservableProperty]
    private int? _stagedLyricsLineIndex;

    /// <summary>
    /// Not nullable, so it starts at zero.
    /// </summary>
    [ObservableProperty]
    private int _onboardingStepIndex;
}
