using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input.Platform;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using TelriRix.Application.Configuration;
using TelriRix.Desktop.Services;
using TelriRix.Desktop.ViewModels;

namespace TelriRix.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// The onboarding card keeps this distance from the window edges and the highlight; the
    /// highlight grows by the same amount, so it stays centred on its target.
    /// </summary>
    private const double OnboardingCardPadding = 16;

    /// <summary>The window's own service scope: the live view model and its scoped services live in it.</summary>
    private readonly IServiceScope? _scope;
    private readonly WhatsNewService? _whatsNewService;
    private readonly PublicWebOptions _publicWebOptions = new();
    private LiveCastViewModel? _boundViewModel;

    private bool _isTranscriptEditBusy;
    private DispatcherTimer? _verseDigitTimer;
    private int _pendingVerseNumber;
    private DateTime _lastPlainEnterAtUtc = DateTime.MinValue;
    private bool _allowCloseWithoutPrompt;
    private bool _closingWithPrompt;

#if DEBUG
    private const bool IsDevelopmentBuild = true;
#else
    private const bool IsDevelopmentBuild = false;
#endif

    /// <summary>
    /// Creates the window's service scope and takes the live view model from it, with the
    /// settings view model from the same scope. Without the program's services (the designer)
    /// the window has no view model.
    /// </summary>
    private MainWindow(IServiceProvider? services)
    {
        if (services is null)
            return;

        _scope = services.CreateScope();
        var provider = _scope.ServiceProvider;
        _whatsNewService = provider.GetService<WhatsNewService>();
        _publicWebOptions = provider.GetService<IOptions<PublicWebOptions>>()?.Value ?? new PublicWebOptions();
        var settings = ActivatorUtilities.CreateInstance<SettingsViewModel>(provider);
        _boundViewModel = ActivatorUtilities.CreateInstance<LiveCastViewModel>(provider, settings);
        _boundViewModel.WhatsNewRequested += OnWhatsNewRequested;
        _boundViewModel.PropertyChanged += OnViewModelPropertyChanged;
    }

    private void OnWhatsNewRequested(object? sender, EventArgs e) => ShowWhatsNewModalIfAvailable();

    private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(LiveCastViewModel.IsOnboardingTourVisible) or nameof(LiveCastViewModel.CurrentOnboardingTargetKey))
            QueueOnboardingLayoutUpdate();
    }

    private void DetachViewModelHandlers()
    {
        if (_boundViewModel is null)
            return;

        _boundViewModel.WhatsNewRequested -= OnWhatsNewRequested;
        _boundViewModel.PropertyChanged -= OnViewModelPropertyChanged;
        _boundViewModel = null;
    }

    /// <summary>The output preview is what NDI sends when no stage window is open.</summary>
    private void WireNdiPreviewCaptureTarget()
    {
        if (DataContext is LiveCastViewModel vm)
            vm.SetNdiFallbackCaptureControl(OutputPanelControl.GetNdiCaptureControl());
    }

    /// <summary>Lays the tour out again once the layout pass the change caused has run.</summary>
    private void QueueOnboardingLayoutUpdate() =>
        Dispatcher.UIThread.Post(UpdateOnboardingLayout, DispatcherPriority.Background);

    protected override void OnSizeChanged(SizeChangedEventArgs e)
    {
        base.OnSizeChanged(e);
        QueueOnboardingLayoutUpdate();
    }

    /// <summary>
    /// At start, shows the highlights of a version the user has not seen yet, once: the version is
    /// marked seen when the modal closes.
    /// </summary>
    private async Task MaybeShowWhatsNewAsync()
    {
        if (_whatsNewService is null)
            return;

        var decision = await _whatsNewService.EvaluateStartupAsync();
        if (!decision.ShouldShow)
            return;

        WhatsNewModal.Show(decision.Version, decision.Url ?? _publicWebOptions.BuildUpdatesVersionUrl(decision.Version), decision.Highlights);
        await WhatsNewModal.WaitForCloseAsync();
        await _whatsNewService.MarkCurrentVersionSeenAsync();
    }

    private void OnTitleBarMinimizeClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => OnMenuMinimizeClicked(sender, e);

    private void OnTitleBarMaximizeClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => ToggleMaximize();

    private void OnTitleBarCloseClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => OnMenuCloseWindowClicked(sender, e);

    private Task<string> ShowUnsavedSessionDialogAsync() => ShowUnsavedChangesDialogAsync();

    private IClipboard? ResolveClipboard() => TopLevel.GetTopLevel(this)?.Clipboard;

    /// <summary>The clipboard of the app's main window, for when this window has none of its own.</summary>
    private static IClipboard? TryResolveTopLevelClipboard() =>
        Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime { MainWindow: { } main }
            ? TopLevel.GetTopLevel(main)?.Clipboard
            : null;

    private void ShowCopyToast(string message) =>
        _scope?.ServiceProvider.GetService<DesktopToastService>()?.ShowSuccess(message);
}
