/*
 * Holds the state of the live cast view model. The readonly service references can only be
 * assigned in a constructor or initializer. Compile-time constants set limits and timing windows.
 * Mutable fields track what is staged, pending or running. Each field marked [ObservableProperty]
 * becomes a generated public property that raises change notifications for bound views. The class
 * derives from ObservableObject, which supplies INotifyPropertyChanged, and it declares
 * IDisposable, so whoever owns an instance is expected to call Dispose when done with it.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TelriRix.Application.Configuration;
using TelriRix.Application.DTOs;
using TelriRix.Application.Interfaces;
using TelriRix.Desktop.Models;
using TelriRix.Domain.Entities;
using TelriRix.Infrastructure.Services;
using Avalonia.Layout;
using TelriRix.Desktop.Services;

namespace TelriRix.Desktop.ViewModels;

/// <summary>
/// ViewModel for the Live Cast page.
/// Wires together audio capture, STT, real-time search, approval workflow, and stage controls.
/// </summary>
public partial class LiveCastViewModel : ObservableObject, IDisposable
{
    private const string LiveCastStateItemType = "LiveCastState";
    private const int LyricsTitleSectionOrder = -1;
    /// <summary>
    /// Readonly, so each reference is fixed for the life of the instance once the constructor has
    /// run.
    /// </summary>
    private readonly ISttService _sttService;
    private readonly ISearchService _searchService;
    private readonly ISessionService _sessionService;
    private readonly IUsageService _usageService;
    private readonly IUsageSummaryQueryService _usageSummaryQueryService;
    private readonly ICurrentUserService _currentUserService;
    private readonly IVerseEmbeddingService _verseSearch;
    private readonly IQuoteRefinementService _quoteRefinement;
    private readonly ILyricsService _lyricsService;
    private readonly TelriRix.Application.Interfaces.ISongLibraryService _songLibraryService;
    private readonly IStageSync _stageSync;
    private readonly IUserSettingsService _settingsService;
    private readonly IStageThemeService _stageThemeService;
    private readonly IBibleService _bibleService;
    /// <summary>
    /// Typed as the concrete class rather than an interface, unlike the IBibleService field above
    /// it, so only that class or a subclass can be supplied here.
    /// </summary>
    private readonly SqliteBibleService _sqliteBibleService;
    private readonly IScriptureDetectionService _scriptureDetection;
    private readonly Microsoft.Extensions.Logging.ILogger<LiveCastViewModel> _logger;
    /// <summary>
    /// Neither readonly nor initialized, so it starts as null and can be stored at any time after
    /// construction.
    /// </summary>
    private Task? _verseSearchInitTask;
    /// <summary>
    /// Another concrete type rather than an interface, as are the toast, startup status and model
    /// download services further down.
    /// </summary>
    private readonly NdiOutputService _ndiService;
    private readonly SessionOptions _sessionOptions;
    private readonly IDesktopAuthService _desktopAuthService;
    private readonly IAuthGuardService _authGuardService;
    private readonly ICloudApiClient _cloudApiClient;
    private readonly IRemoteControlService _remoteControlService;
    private readonly ICloudSessionSyncService _cloudSessionSyncService;
    private readonly DesktopCloudOptions _desktopCloudOptions;
    private readonly PublicWebOptions _publicWebOptions;
    private readonly bool _useUnifiedTranscriptScriptureResolver;
    private readonly ISttRuntimeStatusSource _effectiveSttRuntimeStatusSource;
    private readonly IImprovementTelemetryService _improvementTelemetry;
    private readonly DesktopToastService _toastService;
    private readonly IDesktopUpdateService _updateService;
    private readonly IDesktopUpdatePreferencesService _updatePreferencesService;
    private readonly StartupStatusService _startupStatus;
    private readonly ModelDownloadService _modelDownloadService;
    /// <summary>
    /// Nullable; null means no token source is currently held for this work.
    /// </summary>
    private CancellationTokenSource? _resourceSetupCts;
    private SongDto? _lyricsEditSnapshot;
    private const string UpdateCheckToastKey = "desktop-update-check";
    private StageCanvasState? _activeLyricsCanvasStyle;
    private const int ResourceSetupVersion = 1;
    private bool _hasCompletedOnboardingTour;
    private TelriRix.Desktop.Views.ThemeEditorWindow? _themeEditorWindow;

    // Cap queues to prevent unbounded memory growth during long campus sessions
    private const int MaxPendingItems = 10;
    /// <summary>
    /// Transcript segments are held in a smaller cap than the whole-session cap of 5000 further
    /// down.
    /// </summary>
    private const int MaxTranscriptSegments = 100;
    private const int MaxApprovedVerses = 10;
    private const int MaxApprovedQuotes = 10;

    // Dedup window — ignore repeated references within this many seconds
    private const int RecentRefWindowSeconds = 10;
    /// <summary>
    /// By its suffix this window is in milliseconds, unlike the Seconds-suffixed windows around it.
    /// At 300 ms it is 0.3 of one of their units.
    /// </summary>
    private const int PartialDetectionDebounceMs = 300;
    private const int PartialDuplicateWindowSeconds = 2;
    /// <summary>
    /// At 15 seconds this is one and a half times RecentRefWindowSeconds (10) and seven and a half
    /// times PartialDuplicateWindowSeconds (2).
    /// </summary>
    private const int PartialToFinalDedupWindowSeconds = 15;
    /// <summary>
    /// Same length as RecentRefWindowSeconds, both 10 seconds.
    /// </summary>
    private const int PendingBookTtlSeconds = 10;
    private const int MinimumSemanticFinalChars = 12;
    private const string OfflineLocalBibleBannerMessage = "Offline mode active. Cloud sync paused. Bible picker shows local versions only.";
    private List<PreparedLyricsItemDto>? _pendingLyricsCueSnapshot;
    private Task? _lyricsCuePersistWorker;
    private bool _applyingLyricsDisplayPreferences;
    private TelriRix.Desktop.Views.StageWindow? _stageWindow;
    private Avalonia.Controls.Control? _ndiFallbackCaptureControl;
    private CancellationTokenSource? _partialDetectionCts;
    private CancellationTokenSource? _partialAutoSearchCts;
    /// <summary>
    /// Declared as long, so these counters have a 64-bit range rather than the 32-bit range of the
    /// int counters below.
    /// </summary>
    private long _partialAutoSearchRevision;
    private long _partialAutoSearchCancelCount;
    private string? _lastPartialDetectedRefKey;
    /// <summary>
    /// Nullable as a whole, and Chapter is nullable on its own. This lets a book be held with or
    /// without a chapter, together with the UTC time it was recorded.
    /// </summary>
    private (string BookId, int? Chapter, DateTime ObservedAtUtc)? _pendingTranscriptBook;
    /// <summary>
    /// Readonly instance fields rather than constants, so each instance gets its values when it is
    /// constructed, not at compile time.
    /// </summary>
    private readonly int _partialAutoSearchDebounceMs;
    private readonly int _partialAutoSearchMinChars;
    private readonly int _semanticSearchTailWordLimit;
    private readonly int _finalSentenceSearchWindow;
    private bool _autoSendTranscriptOnly;
    private double? _stageDetectionConfidence;
    /// <summary>
    /// A double constant, unlike the integer limits above. 0.2 is a difference between two
    /// confidence values, not a confidence itself.
    /// </summary>
    private const double FinalOverwriteConfidenceDelta = 0.2;
    /// <summary>
    /// A non-nullable DateTime, so until it is assigned it holds default(DateTime),
    /// DateTime.MinValue, rather than null.
    /// </summary>
    private DateTime _activePendingVerseTimestamp;
    /// <summary>
    /// Unlike _pendingTranscriptBook, all three parts are required whenever a value is present.
    /// </summary>
    private (string BookId, int Chapter, int Verse)? _chapterAlternateTarget;

    // ── Audio diagnostic state ───────────────────────
    private CancellationTokenSource? _audioLevelCts;
    /// <summary>
    /// Plain int fields start at zero and the bools at false, so the diagnostics begin from a clean
    /// state on construction.
    /// </summary>
    private int _noSignalTicks;
    private bool _noSignalHintShown;
    private int _audioDiagnosticsTickCounter;
    private bool _audioRecoveryAttempted;
    private string? _currentStagedVerseIdentity;
    /// <summary>
    /// Quotes are tracked by Guid, while verse and song identities above and below are held as
    /// strings.
    /// </summary>
    private Guid? _currentStagedQuoteId;
    private string? _currentStagedLyricsSongIdentity;

    // ── Send Latest Pending state ────────────────────
    /// <summary>UTC time when the current recording session started.</summary>
    private DateTime? _recordingStartTime;

    // ── Auto-Save & Inactivity state ──────────────────
    private Timer? _autoSaveTimer;
    /// <summary>
    /// Both timers are System.Threading.Timer, the only Timer type brought in by these usings.
    /// Their callbacks run on thread-pool threads, not the Avalonia UI thread, and Timer is
    /// disposable.
    /// </summary>
    private Timer? _inactivityWarningTimer;
    private bool _autoSaveDirty;
    private bool _discardUnsavedChangesOnShutdown;
    private bool _isAutoSaving;
    /// <summary>
    /// At 5000 this cap is fifty times MaxTranscriptSegments (100).
    /// </summary>
    private const int MaxAllSessionSegments = 5000;

    // ── Auth & session history ────────────────────────
    [ObservableProperty]
    private bool _isAuthGateVisible;

    /// <summary>
    /// The toolkit's generator turns this field into a public property called IsAuthBusy. Setting
    /// that property, not the field, raises PropertyChanged. The same holds for every field marked
    /// this way.
    /// </summary>
    [ObservableProperty]
    private bool _isAuthBusy;

    [ObservableProperty]
    private bool _isAuthDevicesLoading;

    [ObservableProperty]
    private bool _isTrustedRemoteDevicesLoading;

    [ObservableProperty]
    private bool _isAuthStatusError;

    [ObservableProperty]
    private bool _isCurrentUserAdmin;

    [ObservableProperty]
    private bool _isAuthStatusBannerVisible;

    [ObservableProperty]
    private bool _isAnnouncementBannerVisible;

    [ObservableProperty]
    private bool _isUpdateDownloaded;

    [ObservableProperty]
    private bool _isDownloadingUpdate;

    [ObservableProperty]
    private bool _isCheckingForUpdates;

    /// <summary>
    /// Plain fields with no attribute, so changing them raises no notification. The bool starts
    /// false until it is set.
    /// </summary>
    private Guid? _activeAnnouncementId;
    private bool _hasCheckedStartupAnnouncement;
    /// <summary>
    /// Set while a desktop signed in without a device seat has loaded nothing of the account's own.
    /// </summary>
    private bool _isWaitingForDeviceSeat;

    // ── Connected features ────────────────────────────
    [ObservableProperty]
    private bool _isCloudActionsEnabled;

    // ── Resource Setup ────────────────────────────────
    [ObservableProperty]
    private bool _isResourceSetupBannerVisible;

    [ObservableProperty]
    private bool _isResourceSetupConsentRequired;

    [ObservableProperty]
    private bool _isResourceSetupPaused;

    [ObservableProperty]
    private bool _isResourceSetupFailed;

    [ObservableProperty]
    private bool _isResourceSetupComplete;

    [ObservableProperty]
    private double _resourceSetupProgress;

    [ObservableProperty]
    private bool _isEmbeddingReady;

    [ObservableProperty]
    private bool _isQuoteModelReady;

    // ── Observable Properties ─────────────────────────

    [ObservableProperty]
    private bool _isRecording;

    [ObservableProperty]
    private bool _isStagePresentationModeActive;

    [ObservableProperty]
    private bool _isDisplayOutputFlyoutOpen;

    [ObservableProperty]
    private bool _isRemoteControlModalOpen;
    /// <summary>
    /// These two flags have no [ObservableProperty], so bound views are not told when they change.
    /// </summary>
    private bool _isLoadingRemoteControlPreferences;
    private bool _isApplyingRemoteControlVisibleTabs;

    [ObservableProperty]
    private bool _remoteControlStartOnStartup;

    [ObservableProperty]
    private bool _remoteControlEmailSessionDetails;

    [ObservableProperty]
    private bool _ndiTransparentEnabled;

    [ObservableProperty]
    private bool _isNdiRuntimeInstalled;

    [ObservableProperty]
    private bool _isNdiOutputWindowOpen;

    [ObservableProperty]
    private bool _isNdiStreamActive;

    [ObservableProperty]
    private bool _canEnableNdi;

    [ObservableProperty]
    private bool _isSearching;

    [ObservableProperty]
    private bool _isTranscriptBreatheActive;

    [ObservableProperty]
    private double _audioLevel;

    // Staged item display
    [ObservableProperty]
    private string? _stagedText;

    [ObservableProperty]
    private string? _stagedType; // "verse", "quote", or "lyrics"

    [ObservableProperty]
    private string? _stagedVersion; // "KJV", "NIV", etc.

    [ObservableProperty]
    private bool _isEditingStaged;

    [ObservableProperty]
    private string? _stagedEditText;

    [ObservableProperty]
    private string? _currentPartialText;

    /// <summary>True while a cloud chapter is loading and local Bible is not available for the selected version.</summary>
    [ObservableProperty]
    private bool _isCloudChapterLoading;

    /// <summary>Whether the Quotes tab or Lyrics tab is active (false = Bible tab).</summary>
    [ObservableProperty]
    private bool _isQuotesTabActive;

    [ObservableProperty]
    private bool _isLyricsTabActive;

    [ObservableProperty]
    private bool _isSearchFlyoutOpen;

    [ObservableProperty]
    private bool _isLyricsSearching;

    [ObservableProperty]
    private bool _isQuoteRefinementInProgress;

    /// <summary>
    /// Same DTO type as _lyricsPreviewResult below, written here with its full namespace.
    /// </summary>
    [ObservableProperty]
    private TelriRix.Application.DTOs.LyricsSearchResultDto? _lyricsResult;

    [ObservableProperty]
    private LyricsSearchResultDto? _lyricsPreviewResult;

    /// <summary>
    /// The only observable field here given an initializer, so its generated property is non-null
    /// from construction onward.
    /// </summary>
    [ObservableProperty]
    private LyricsPreviewDraft _lyricsPreviewDraft = new();

    [ObservableProperty]
    private TelriRix.Application.DTOs.SongDto? _activeLyricsSong;

    [ObservableProperty]
    private bool _wrapLongLyricsLines;

    [ObservableProperty]
    private bool _isLyricsEditing;

    [ObservableProperty]
    private bool _isLyricsSectionMode;

    [ObservableProperty]
    private bool _showLyricsDeleteConfirm;

    [ObservableProperty]
    private bool _isLyricsModalOpen;
    /// <summary>
    /// A plain bool and a nullable Guid, neither observable. A null Guid means no prepared item id
    /// is held.
    /// </summary>
    private bool _syncingLyricsMode;
    private Guid? _activePreparedLyricsItemId;

    [ObservableProperty]
    private string? _stagedTrailPreviousLine;

    [ObservableProperty]
    private string? _stagedTrailCurrentLine;

    [ObservableProperty]
    private string? _stagedTrailNextLine;

    [ObservableProperty]
    private BibleVerseItemVm? _selectedVerse;

    [ObservableProperty]
    private string? _stageBibleSuggestion;
    /// <summary>
    /// The book id starts null and the two ints start at zero until assigned.
    /// </summary>
    private string? _stageSuggestionBookId;
    private int _stageSuggestionChapter;
    private int _stageSuggestionVerse;
    /// <summary>
    /// An int count with no attribute, starting at zero, so changes to it raise no notification.
    /// </summary>
    private int _activeCloudChapterLoadCount;
    private const string CloudBibleLatencyHintMessage = "Cloud Bible version selected. Slight latency is expected; choose a local translation for fastest response.";

    [ObservableProperty]
    private string? _chapterAlternateSuggestion;

    [ObservableProperty]
    private string? _selectedVersionId;

    [ObservableProperty]
    private bool _isAddingQuoteDraft;
    /// <summary>
    /// Neither bool raises notifications. Both start false.
    /// </summary>
    private bool _isAddQuoteDraftPinned;
    private bool _canSaveAddQuoteTitleAsDefault;

    // ── Pending verse comparison (active / unapproved) ──

    [ObservableProperty]
    private BibleVerse? _activePendingVerse;

    [ObservableProperty]
    private string? _activePendingVerseReference;

    [ObservableProperty]
    private bool _showResumePrompt;

    [ObservableProperty]
    private SessionSummaryDto? _sessionToResume;

    // ── Session ended + inactivity ────────────────────

    [ObservableProperty]
    private bool _showNewSessionConfirm;

    [ObservableProperty]
    private bool _showSessionEndedOverlay;

    [ObservableProperty]
    private bool _showInactivityWarning;

    [ObservableProperty]
    private bool _isOnboardingOpen;

    /// <summary>
    /// The generated SettingsTabIndex property starts at 0.
    /// </summary>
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

    [ObservableProperty]
    private bool _showDeleteSessionConfirm;

    [ObservableProperty]
    private SessionHistoryItemViewModel? _sessionPendingDelete;

    // ── Telemetry counters ─────────────────────────────
    private int _transcriptWordCount;
    /// <summary>
    /// The packet count is a long, while the neighbouring transcript counters are int.
    /// </summary>
    private long _transcriptStatsPackets;
    private int _transcriptStatsStt;
    private int _transcriptStatsTranscripts;
}
