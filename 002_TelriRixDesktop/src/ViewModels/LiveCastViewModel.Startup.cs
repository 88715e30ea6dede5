/*
 * Holds the live-cast view model's startup state and runs the desktop startup sequence. The
 * constructor stores the injected services and clamps the speech-to-text search settings into
 * fixed ranges. It then subscribes to service, settings and collection events and starts several
 * loads without awaiting them, so they run alongside each other after the constructor returns.
 * InitializeDesktopExperienceAsync drives the ordered path: update preferences, then sign-in
 * checks and cloud profile sync, then settings and themes, remote controls, lyrics library,
 * session and resource readiness. Each step reports its progress text through SetStartupStep, and
 * a failure anywhere in the sequence is logged and sets IsBootstrapping to false.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using TelriRix.Application.Configuration;
using TelriRix.Application.DTOs;
using TelriRix.Application.Interfaces;
using TelriRix.Desktop.Models;
using TelriRix.Desktop.Services;
using TelriRix.Domain.Entities;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Material.Icons;
using QRCoder;
using System.Net.Http;
using System.Text.Json;
using NuGet.Versioning;
using Velopack;

namespace TelriRix.Desktop.ViewModels;

public partial class LiveCastViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Single-slot semaphore (initial and maximum count 1), so at most one caller holds it at a
    /// time.
    /// </summary>
    private readonly SemaphoreSlim _verseSearchInitLock = new(1, 1);
    /// <summary>
    /// Keeps reference keys in arrival order with their UTC times, while the set below answers
    /// membership for the same kind of key.
    /// </summary>
    private readonly Queue<(string Key, DateTime AddedUtc)> _recentlyAddedRefs = new();
    /// <summary>
    /// Ordinal case-insensitive comparison, so keys that differ only in letter case, such as "JHN
    /// 3:16" and "jhn 3:16", count as one entry.
    /// </summary>
    private readonly HashSet<string> _recentlyAddedRefSet = new(StringComparer.OrdinalIgnoreCase);
    private readonly SemaphoreSlim _lyricsCueSaveGate = new(1, 1);
    private readonly object _lyricsCuePersistGate = new();
    /// <summary>
    /// Starts true, and LoadAndApplyBehaviorSettingsAsync overwrites it with the saved user
    /// setting.
    /// </summary>
    [ObservableProperty] private bool _autoSendToStage = true;
    private readonly SemaphoreSlim _transcriptAutoSearchGate = new(1, 1);
    private DateTime _lastPartialDetectedRefAtUtc = DateTime.MinValue;
    private readonly Queue<(string Key, DateTime DetectedAtUtc)> _recentPartialDetectedRefs = new();
    /// <summary>
    /// Case-insensitive like the set above, so a key detected again in a different letter case maps
    /// to the same time entry.
    /// </summary>
    private readonly Dictionary<string, DateTime> _recentPartialDetectedRefTimes = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Tuple equality compares all four parts, so the same book, chapter and verse under two
    /// different SegmentId values are two separate keys; the SegmentId and BookId strings compare
    /// with the default ordinal, case-sensitive rules.
    /// </summary>
    private readonly HashSet<(string BookId, int Chapter, int Verse, string SegmentId)> _pendingVerseKeys = new();

    private double _autoSendConfidenceThreshold = 0.80;
    /// <summary>
    /// DateTime.MinValue stands for no decision recorded yet, so any elapsed time measured from it
    /// is very large.
    /// </summary>
    private DateTime _lastAutoStageDecisionAt = DateTime.MinValue;
    /// <summary>
    /// Ordinal comparison here is case-sensitive, unlike the reference sets above.
    /// </summary>
    private readonly HashSet<string> _pinnedPendingItemKeys = new(StringComparer.Ordinal);
    private readonly HashSet<string> _pinnedApprovedItemKeys = new(StringComparer.Ordinal);
    private readonly object _chapterSuggestionGate = new();

    /// <summary>
    /// -1 means no stage item is current.
    /// </summary>
    private int _currentStageIndex = -1;
    private DateTime _lastActivityTime = DateTime.UtcNow;
    private readonly List<TranscriptSegment> _allSessionSegments = new();
    private int _activePartialIndex = -1;

    /// <summary>
    /// -1 means no screen is chosen; LoadAndApplyBehaviorSettingsAsync restores -1 when the saved
    /// index is null.
    /// </summary>
    [ObservableProperty] private int _selectedScreenIndex = -1;
    /// <summary>
    /// This default and the "1080p" and "30" presets below match the fallbacks that
    /// LoadAndApplyBehaviorSettingsAsync uses for blank saved values.
    /// </summary>
    [ObservableProperty] private string _ndiStreamName = TelriRix.Application.Configuration.AppConstants.StageDisplayName;
    [ObservableProperty] private string _ndiResolutionPreset = "1080p";
    [ObservableProperty] private string _ndiFrameRatePreset = "30";
    /// <summary>
    /// Starts as missing runtime; the constructor calls RefreshNdiState, which can replace this
    /// state and the texts below.
    /// </summary>
    [ObservableProperty] private NdiReadinessState _ndiState = NdiReadinessState.MissingRuntime;
    [ObservableProperty] private string _ndiStatusTitle = "NDI runtime required";
    [ObservableProperty] private string _ndiStatusDetail = "NDI runtime is not installed. Install NDI Tools, then click Retry.";
    [ObservableProperty] private bool _canRetryNdiDetection = true;
    [ObservableProperty] private string _sttProvider = "assemblyai";

    public ObservableCollection<string> RecentAuthEmails { get; } = new();
    public ObservableCollection<DesktopDeviceDto> AuthDevices { get; } = new();
    public ObservableCollection<DesktopTrustedRemoteDeviceDto> TrustedRemoteDevices { get; } = new();

    private readonly HashSet<Guid> _dismissedAnnouncementIds = new();
    private bool _showRecentEmailPicker = true;

    [ObservableProperty] private string _searchQuery = string.Empty;
    [ObservableProperty] private string _statusMessage = "Not listening";
    [ObservableProperty] private string _sessionTitle = "Untitled Session";
    [ObservableProperty] private string _bibleVersionLabel = "KJV";
    [ObservableProperty] private string _lyricsQuery = string.Empty;
    [ObservableProperty] private string _lyricsLibraryFilter = string.Empty;
    [ObservableProperty] private string _lyricsMode = "line";
    [ObservableProperty] private string _lyricsModalMode = "search";
    [ObservableProperty] private string _lyricsPasteTitle = string.Empty;
    [ObservableProperty] private string _lyricsPasteText = string.Empty;
    [ObservableProperty] private string _lyricsErrorMessage = string.Empty;
    [ObservableProperty] private string _stagedLyricsRenderMode = "default";
    [ObservableProperty] private bool _stagedSortNewestFirst = true;
    [ObservableProperty] private string _stagedFilterMode = "All";
    [ObservableProperty] private string _quoteDraftTitleInput = string.Empty;
    [ObservableProperty] private string _quoteDraftTextInput = string.Empty;
    /// <summary>
    /// True from construction; the catch in InitializeDesktopExperienceAsync sets it to false when
    /// startup fails.
    /// </summary>
    [ObservableProperty] private bool _isBootstrapping = true;
    [ObservableProperty] private string _authMode = "login";
    [ObservableProperty] private string _authEmail = string.Empty;
    [ObservableProperty] private string _authPassword = string.Empty;
    [ObservableProperty] private string _authFirstName = string.Empty;
    [ObservableProperty] private string _authLastName = string.Empty;
    [ObservableProperty] private string _authOrganisation = string.Empty;
    [ObservableProperty] private string _authResetToken = string.Empty;
    [ObservableProperty] private string _authCurrentPassword = string.Empty;
    [ObservableProperty] private string _authNewPassword = string.Empty;
    [ObservableProperty] private string _authStatusMessage = string.Empty;
    [ObservableProperty] private string _authStatusCode = string.Empty;
    [ObservableProperty] private string _authStatusBannerText = string.Empty;
    [ObservableProperty] private string _authStatusBadgeText = string.Empty;
    /// <summary>The signed-in account's plan, from the last ping or bootstrap.</summary>
    [ObservableProperty] private EntitlementStatusDto? _accountEntitlement;
    [ObservableProperty] private string _announcementTitle = string.Empty;
    [ObservableProperty] private string _announcementMessage = string.Empty;
    [ObservableProperty] private string _updateReadyVersion = string.Empty;
    [ObservableProperty] private bool _downloadUpdatesAutomatically = true;

    [ObservableProperty]
    private string _resourceSetupTitle = "Resource setup";

    [ObservableProperty]
    private string _resourceSetupDetail = string.Empty;

    [ObservableProperty]
    private string _resourceSetupError = string.Empty;

    [ObservableProperty]
    private string _resourceSetupCurrentResource = string.Empty;

    public ObservableCollection<TranscriptSegment> TranscriptSegments { get; } = new();
    public ObservableCollection<BibleVerseItemVm> ChapterVerses { get; } = new();
    public ObservableCollection<BibleVerse> StagedVerses { get; } = new();
    public ObservableCollection<Quote> StagedQuotes { get; } = new();
    public ObservableCollection<PendingItem> PendingItems { get; } = new();
    public ObservableCollection<QuoteDraftItemViewModel> QuoteDrafts { get; } = new();
    public ObservableCollection<VerseMatch> SearchResults { get; } = new();
    public ObservableCollection<SisterBookSuggestionItem> SisterBookSuggestions { get; } = new();
    public ObservableCollection<DisplayTargetOption> AvailableDisplayTargets { get; } = new();
    /// <summary>
    /// LoadAndApplyBehaviorSettingsAsync copies a non-blank saved preset as it is, without checking
    /// it against these options.
    /// </summary>
    public ObservableCollection<string> NdiResolutionOptions { get; } = new() { "720p", "1080p", "1440p" };
    public ObservableCollection<string> NdiFrameRateOptions { get; } = new() { "30", "60" };
    public ObservableCollection<BibleVersionDto> AvailableVersions { get; } = new();
    public ObservableCollection<ApprovedItemViewModel> OrderedApprovedItems { get; } = new();
    public ObservableCollection<SessionHistoryItemViewModel> SessionHistory { get; } = new();
    public ObservableCollection<SongDto> LyricsLibrarySongs { get; } = new();
    private readonly Dictionary<Guid, string> _lyricsLibrarySearchIndex = new();
    public ObservableCollection<PreparedLyricsItemViewModel> PreparedLyricsSongs { get; } = new();
    public ObservableCollection<LyricsSectionDisplayItem> LyricsSections { get; } = new();
    /// <summary>
    /// Starting label; the constructor calls UpdateTranscriptStatsProviderName right after
    /// subscribing to events.
    /// </summary>
    private string _transcriptStatsProviderName = "Assembly AI";

    [ObservableProperty]
    private string _appLoadingDetail = "Preparing workspace...";

    /// <summary>
    /// Typed as object, so the list can hold approved items of different kinds together.
    /// </summary>
    private readonly List<object> _approvedOrder = new();

    /// <summary>
    /// Verse, quote and lyrics styles each start from the mapper's default for their content type,
    /// and the empty style from StageCanvasState.Empty.
    /// </summary>
    private StageCanvasState _verseCanvasStyle = StageCanvasStateMapper.DefaultFor(StageThemeContentType.Verse);
    private StageCanvasState _quoteCanvasStyle = StageCanvasStateMapper.DefaultFor(StageThemeContentType.Quote);
    private StageCanvasState _lyricsCanvasStyle = StageCanvasStateMapper.DefaultFor(StageThemeContentType.Lyrics);
    private StageCanvasState _emptyCanvasStyle = StageCanvasState.Empty;

    /// <summary>
    /// Parameters that default to null are optional; each one is either only stored, or used in
    /// this file behind a null check, a null-conditional call or a fallback value.
    /// </summary>
    public LiveCastViewModel(
        ISttService sttService,
        ISearchService searchService,
        ISessionService sessionService,
        IUsageService usageService,
        IUsageSummaryQueryService usageSummaryQueryService,
        ICurrentUserService currentUserService,
        IVerseEmbeddingService verseSearch,
        IQuoteRefinementService quoteRefinement,
        ILyricsService lyricsService,
        ISongLibraryService songLibraryService,
        IStageSync stageSync,
        IUserSettingsService settingsService,
        IStageThemeService stageThemeService,
        IBibleService bibleService,
        TelriRix.Infrastructure.Services.SqliteBibleService sqliteBibleService,
        IScriptureDetectionService scriptureDetection,
        ILogger<LiveCastViewModel> logger,
        ILogger<TelriRix.Desktop.ViewModels.Usage.UsageModalViewModel> usageModalLogger,
        IOptions<SessionOptions> sessionOptions,
        IOptions<SttOptions> sttOptions,
        SettingsViewModel? settingsVm = null,
        NdiOutputService? ndiService = null,
        ModelDownloadService? modelDownloadService = null,
        IDesktopAuthService? desktopAuthService = null,
        IAuthGuardService? authGuardService = null,
        ICloudApiClient? cloudApiClient = null,
        ICloudSessionSyncService? cloudSessionSyncService = null,
        IOptions<DesktopCloudOptions>? desktopCloudOptions = null,
        IOptions<DesktopFeatureFlagsOptions>? desktopFeatureFlagsOptions = null,
        IOptions<PublicWebOptions>? publicWebOptions = null,
        ISttRuntimeStatusSource? sttRuntimeStatusSource = null,
        IDesktopUpdateService? updateService = null,
        IDesktopUpdatePreferencesService? updatePreferencesService = null,
        IRemoteControlService? remoteControlService = null,
        IImprovementTelemetryService? improvementTelemetry = null,
        DesktopToastService? toastService = null,
        StartupStatusService? startupStatus = null)
    {
        _sttService = sttService;
        _searchService = searchService;
        _sessionService = sessionService;
        _usageService = usageService;
        _usageSummaryQueryService = usageSummaryQueryService;
        _currentUserService = currentUserService;
        _verseSearch = verseSearch;
        _quoteRefinement = quoteRefinement;
        _lyricsService = lyricsService;
        _songLibraryService = songLibraryService;
        _stageSync = stageSync;
        _settingsService = settingsService;
        _stageThemeService = stageThemeService;
        _bibleService = bibleService;
        _sqliteBibleService = sqliteBibleService;
        _scriptureDetection = scriptureDetection;
        _logger = logger;
        _ndiService = ndiService;
        _modelDownloadService = modelDownloadService;
        // Session and STT options are required, and their Value is read once here.
        _sessionOptions = sessionOptions.Value;
        var sttSettings = sttOptions.Value;
        // Out-of-range configuration is pulled to the nearest bound, not rejected: a configured 50
        // ms debounce becomes 150 and 5000 becomes 3000.
        _partialAutoSearchDebounceMs = Math.Clamp(sttSettings.PartialAutoSearchDebounceMs, 150, 3000);
        // Same clamping: a minimum of 4 characters becomes 8, a tail limit of 100 words becomes
        // 48, and a window of 0 sentences becomes 1.
        _partialAutoSearchMinChars = Math.Clamp(sttSettings.PartialAutoSearchMinChars, 8, 120);
        _semanticSearchTailWordLimit = Math.Clamp(sttSettings.SemanticSearchTailWordLimit, 5, 48);
        _finalSentenceSearchWindow = Math.Clamp(sttSettings.FinalSentenceSearchWindow, 1, 6);
        _desktopAuthService = desktopAuthService;
        _authGuardService = authGuardService;
        _cloudApiClient = cloudApiClient;
        _cloudSessionSyncService = cloudSessionSyncService;
        // A missing options object falls back to a new instance carrying that type's default
        // values.
        _desktopCloudOptions = desktopCloudOptions?.Value ?? new DesktopCloudOptions();
        _publicWebOptions = publicWebOptions?.Value ?? new PublicWebOptions();
        // Comparing with true makes a null options object, or a null Value, turn the flag off.
        _useUnifiedTranscriptScriptureResolver =
            desktopFeatureFlagsOptions?.Value?.UseUnifiedTranscriptScriptureResolver == true;
        // Without a separately injected status source, the STT service itself is used when it
        // implements ISttRuntimeStatusSource; otherwise this stays null and no runtime status
        // events are subscribed below.
        _effectiveSttRuntimeStatusSource = sttRuntimeStatusSource ?? sttService as ISttRuntimeStatusSource;
        _updateService = updateService;
        _updatePreferencesService = updatePreferencesService;
        _remoteControlService = remoteControlService;
        _improvementTelemetry = improvementTelemetry;
        _toastService = toastService;
        _startupStatus = startupStatus;
        // The remote control service receives this view model during construction, before the
        // remaining services, settings and events below are set up.
        _remoteControlService?.Attach(this);
        if (_updateService is not null)
        {
            _updateService.UpdateReady += OnUpdateReady;
        }

        UsageModal = new TelriRix.Desktop.ViewModels.Usage.UsageModalViewModel(
            _usageSummaryQueryService,
            _currentUserService,
            usageModalLogger);

        // The as-cast succeeds only when the injected logger object also implements
        // ILogger<SettingsViewModel>; otherwise the new settings view model gets NullLogger and
        // its log calls do nothing.
        Settings = settingsVm ?? new SettingsViewModel(
            settingsService,
            currentUserService,
            logger as ILogger<SettingsViewModel> ?? NullLogger<SettingsViewModel>.Instance,
            cloudApiClient: cloudApiClient,
            authGuardService: authGuardService);
        Settings.ThemeDraftSaved += OnThemeDraftSaved;
        Settings.ThemeSelectionChanged += OnThemeSelectionChanged;
        Settings.ThemeEditorOpenRequested += OnThemeEditorOpenRequested;
        Settings.CreativeDataImported += OnCreativeDataImported;
        // Only a change to DiagnosticsImprovementOptIn is forwarded, by re-raising the two support
        // properties built from it; every other settings property change is ignored here.
        Settings.PropertyChanged += (_, e) =>
        {
            if (string.Equals(e.PropertyName, nameof(SettingsViewModel.DiagnosticsImprovementOptIn), StringComparison.Ordinal))
            {
                OnPropertyChanged(nameof(SupportDiagnosticsStatus));
                OnPropertyChanged(nameof(SupportInfoText));
            }
        };
        if (_authGuardService is not null)
        {
            _authGuardService.StateChanged += OnAuthGuardStateChanged;
        }

        // With no NDI service injected, this call is skipped, and RefreshNdiState still runs next.
        _ndiService?.TryInitialize();
        RefreshNdiState();
        // Transcript and verse search events are wired before the background loads start below, so
        // their handlers are in place when those loads run.
        _sttService.TranscriptReceived += OnTranscriptReceived;
        if (_effectiveSttRuntimeStatusSource is not null)
        {
            _effectiveSttRuntimeStatusSource.RuntimeStatusChanged += OnSttRuntimeStatusChanged;
        }
        _searchService.OnVerseFound += OnVerseFound;
        _searchService.OnInferredVersesFound += OnInferredVersesFound;
        // Each collection change raises the matching derived property, so bound views re-read
        // HasChapterSuggestions, HasAuthDevices and the other values when items are added or
        // removed.
        SearchResults.CollectionChanged += (_, _) => UpdateSearchFlyoutState();
        SisterBookSuggestions.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasChapterSuggestions));
        PreparedLyricsSongs.CollectionChanged += OnPreparedLyricsCollectionChanged;
        AuthDevices.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasAuthDevices));
        TrustedRemoteDevices.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasTrustedRemoteDevices));
        UpdateTranscriptStatsProviderName();
        // The discarded tasks start here without being awaited, so the constructor returns while
        // they run and any exception they throw is not observed in the constructor.
        SetStartupStep("Loading Bible versions...");
        _ = LoadAvailableVersionsAsync();
        _ = EnsureVerseSearchReadyAsync(
            default,
            "startup-warmup",
            true);

        // Started last, after the Bible-version load and the verse search warm-up, and also not
        // awaited.
        _ = InitializeDesktopExperienceAsync();
        _ = LoadRecentAuthEmailsAsync();
    }

    /// <summary>
    /// The settings view model loads first, then the user's saved settings; a null result becomes a
    /// new UserSettingsDto, so its default values apply.
    /// </summary>
    private async Task LoadAndApplyBehaviorSettingsAsync()
    {
        await Settings.LoadAsync();
        // The user id is awaited first, and its result is passed to GetSettingsAsync.
        var settings = await _settingsService.GetSettingsAsync(await GetRequiredUserIdAsync()) ?? new UserSettingsDto();
        AutoSendToStage = settings.AutoSendToStage;
        StagedSortNewestFirst = settings.StagedSortNewestFirst;
        // Only "NDI" in any letter case selects NDI output; null, blank or any other text selects
        // the local screen, so "ndi" gives Ndi and "Screen" gives LocalScreen.
        SelectedDisplayOutputMode = string.Equals(settings.SelectedDisplayMode, "NDI", StringComparison.OrdinalIgnoreCase)
            ? DisplayOutputMode.Ndi
            : DisplayOutputMode.LocalScreen;
        SelectedScreenIndex = settings.SelectedScreenIndex ?? -1;
        // A saved name of "  Main  " becomes "Main", and a blank or whitespace-only name falls
        // back to the stage display name; the presets below are not trimmed.
        NdiStreamName = string.IsNullOrWhiteSpace(settings.NdiStreamName) ? AppConstants.StageDisplayName : settings.NdiStreamName.Trim();
        NdiResolutionPreset = string.IsNullOrWhiteSpace(settings.NdiResolutionPreset) ? "1080p" : settings.NdiResolutionPreset;
        NdiFrameRatePreset = string.IsNullOrWhiteSpace(settings.NdiFrameRatePreset) ? "30" : settings.NdiFrameRatePreset;
        NdiTransparentEnabled = settings.NdiTransparentEnabled;
        _hasCompletedOnboardingTour = settings.HasCompletedOnboardingTour;
        ApplyLyricsCueFromSettings(settings.LyricsCue);
        WrapLongLyricsLines = settings.WrapLongLyricsLines;
        // The flag is raised around these three assignments and lowered in finally, so it cannot
        // stay set even when one of them throws.
        _isLoadingRemoteControlPreferences = true;
        try
        {
            RemoteControlStartOnStartup = settings.RemoteControlStartOnStartup;
            RemoteControlEmailSessionDetails = settings.RemoteControlEmailSessionDetails;
            ApplyRemoteControlVisibleTabs(settings.RemoteControlVisibleTabs);
        }
        finally
        {
            _isLoadingRemoteControlPreferences = false;
        }

        // The onboarding tour starts whenever the saved settings do not mark it complete, before
        // the stage themes reload.
        if (!_hasCompletedOnboardingTour)
        {
            BeginOnboardingTour();
        }

        // Active stage themes reload last, after every setting above has been applied.
        await ReloadActiveStageThemesAsync();
    }

    /// <summary>
    /// The steps run strictly in order, each awaited before the next, and the loading text changes
    /// before each step so the user sees which one is running.
    /// </summary>
    private async Task InitializeDesktopExperienceAsync()
    {
        try
        {
            SetStartupStep("Loading update preferences...");
            await LoadUpdatePreferencesAsync();
            // Called without await, so the update check does not hold up the sign-in and loading
            // steps below.
            CheckForUpdatesOnStartupAsync();

            // With online auth required but no guard service injected, control falls through to
            // the else-if branch and uses the desktop auth service instead.
            if (_desktopCloudOptions.RequireOnlineAuth && _authGuardService is not null)
            {
                SetStartupStep("Checking sign-in...");
                var guardResult = await _authGuardService.InitializeAsync();
                ApplyAuthGuardState(guardResult);
                // When sign-in or reauthentication is required or auth has expired, startup stops here:
                // settings, library, session and resources are not loaded until the user signs in
                // again, or, signed in without a device seat, until the seat comes.
                if (guardResult.State is AuthGuardState.ReauthRequired or AuthGuardState.AuthExpired or AuthGuardState.AuthRequired
                    || WaitsForDeviceSeat(guardResult))
                {
                    return;
                }

                // The guard decides whether the cloud may be used; when it may not, the cloud
                // profile sync is skipped and startup goes straight on to local settings.
                if (_authGuardService.IsCloudAllowed)
                {
                    SetStartupStep("Syncing cloud profile...");
                    await TryApplyCloudBootstrapAsync();
                }
            }
            else if (_desktopAuthService?.IsAuthenticated == true)
            {
                SetStartupStep("Syncing cloud profile...");
                await TryApplyCloudBootstrapAsync();
            }

            SetStartupStep("Loading settings and themes...");
            await LoadAndApplyBehaviorSettingsAsync();
            SetStartupStep("Preparing remote controls...");
            await TryAutoStartRemoteControlAsync();
            SetStartupStep("Loading lyrics library...");
            await LoadLyricsLibraryAsync();
            SetStartupStep("Preparing session...");
            await InitializeSessionAsync();
            SetStartupStep("Checking local resources...");
            await RefreshResourceReadinessAsync();
            // The readiness check runs first, and the setup prompt, covering all features, appears
            // only when resources are still incomplete after it.
            if (!IsResourceSetupComplete)
            {
                await PromptResourceSetupForFeatureAsync(ResourceSetupFeatureDemand.All);
            }
        }
        catch (Exception ex)
        {
            // An exception from any step skips every later step; on success this method does not
            // change IsBootstrapping.
            _logger.LogError(ex, "Desktop initialization failed");
            IsBootstrapping = false;
        }
    }

    /// <summary>
    /// Sets the bound loading text and forwards the same text to the startup status service, when
    /// one is injected.
    /// </summary>
    private void SetStartupStep(string detail)
    {
        AppLoadingDetail = detail;
        _startupStatus?.Report(detail);
    }
}
