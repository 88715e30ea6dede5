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
    /// <summary>
    /// The toolkit generates a public property from each field that raises PropertyChanged. Assign
    /// through that property, because writing the field directly updates no bindings.
    /// </summary>
    [ObservableProperty]
    private string _lyricsPasteArtist = string.Empty;

    [ObservableProperty]
    private string _lyricsPasteText = string.Empty;

    [ObservableProperty]
    private string _lyricsErrorMessage = string.Empty;

    /// <summary>
    /// Null means no section is active. Using int? keeps that distinct from a real section order of
    /// 0.
    /// </summary>
    [ObservableProperty]
    private int? _activeLyricsSectionOrder;

    [ObservableProperty]
    private int? _activeLyricsLineIndex;

    /// <summary>
    /// The staged pair is held apart from the active pair, so either can change without touching
    /// the other.
    /// </summary>
    [ObservableProperty]
    private int? _stagedLyricsSectionOrder;

    [ObservableProperty]
    private int? _stagedLyricsLineIndex;

    [ObservableProperty]
    private string _stagedLyricsRenderMode = string.Empty;

    [ObservableProperty]
    private string? _stagedTrailPreviousLine;

    [ObservableProperty]
    private string? _stagedTrailCurrentLine;

    [ObservableProperty]
    private string? _stagedTrailNextLine;

    [ObservableProperty]
    private BibleVerseItemVm? _selectedVerse;

    [ObservableProperty]
    private string? _chapterAlternateSuggestion;

    [ObservableProperty]
    private bool _stagedSortNewestFirst;

    [ObservableProperty]
    private string? _selectedVersionId;

    /// <summary>
    /// Starts empty rather than null, so bindings and string comparisons never see null before a
    /// mode is chosen.
    /// </summary>
    [ObservableProperty]
    private string _stagedFilterMode = string.Empty;

    [ObservableProperty]
    private string _quoteDraftTitleInput = string.Empty;

    [ObservableProperty]
    private string _quoteDraftTextInput = string.Empty;

    [ObservableProperty]
    private bool _isAddingQuoteDraft;

    [ObservableProperty]
    private BibleVerse? _activePendingVerse;

    [ObservableProperty]
    private string? _activePendingVerseReference;

    [ObservableProperty]
    private bool _isBootstrapping;

    [ObservableProperty]
    private bool _showResumePrompt;

    [ObservableProperty]
    private SessionSummaryDto? _sessionToResume;

    [ObservableProperty]
    private bool _showNewSessionConfirm;

    [ObservableProperty]
    private bool _showSessionEndedOverlay;

    [ObservableProperty]
    private bool _showInactivityWarning;

    [ObservableProperty]
    private bool _isOnboardingOpen;

    /// <summary>
    /// Zero-based step index. Nothing here bounds it, so whatever sets it must keep it within the
    /// onboarding steps.
    /// </summary>
    [ObservableProperty]
    private int _onboardingStepIndex;

    [ObservableProperty]
    private int _settingsTabIndex;

    [ObservableProperty]
    private bool _isSettingsOpen;

    [ObservableProperty]
    private bool _isHistoryOpen;

    [ObservableProperty]
    private bool _isLoadingHistory;

    [ObservableProperty]
    private bool _isSyncingLocalSessions;
}
