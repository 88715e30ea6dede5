using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform;
using Microsoft.Extensions.DependencyInjection;
using TelriRix.Desktop.ViewModels;

namespace TelriRix.Desktop.Views;

public partial class StageWindow : Window
{
    private readonly IServiceScope _scope;
    private StageViewModel? _viewModel;

    /// <summary>
    /// Set by ShowPresentationMode and consumed once in Opened, so later opens of the window don't
    /// re-apply fullscreen.
    /// </summary>
    private bool _presentationModePending;
    private int? _targetDisplayIndex;

    public StageWindow()
    {
        // The window owns a scope for its view model's scoped services; OnClosed disposes both.
        _scope = Program.Services!.CreateScope();
        _viewModel = ActivatorUtilities.GetServiceOrCreateInstance<StageViewModel>(_scope.ServiceProvider);
        DataContext = _viewModel;
        InitializeComponent();
        Opened += OnStageWindowOpened;
    }

    protected override void OnClosed(EventArgs e)
    {
        _viewModel?.Dispose();
        _scope.Dispose();
        base.OnClosed(e);
    }

    /// <summary>
    /// Displays the stage window in presentation mode. The window is positioned and configured for
    /// fullscreen only after it has been opened; otherwise Avalonia can recreate the underlying
    /// surface after WindowState is applied, which can release the selected screen on Windows.
    /// </summary>
    public void ShowPresentationMode(int? targetDisplayIndex = null)
    {
        _targetDisplayIndex = targetDisplayIndex;
        _presentationModePending = true;
        Show();
    }

    /// <summary>
    /// Re-applies true fullscreen after the window has been visible. Use this from callers which
    /// show first and then request presentation on a second display.
    /// </summary>
    public void EnsurePresentationMode() => ApplyPresentationMode();

    private void OnStageWindowOpened(object? sender, EventArgs e)
    {
        if (!_presentationModePending)
            return;

        _presentationModePending = false;
        ApplyPresentationMode();
    }

    private void ApplyPresentationMode()
    {
        Cursor = new Cursor(StandardCursorType.None);
        WindowDecorations = WindowDecorations.None;
        CanResize = false;

        var screens = Screens.All;
        // With one screen the window just goes fullscreen where it is.
        if (screens is { Count: > 1 })
        {
            var current = Screens.ScreenFromWindow(this);
            // An index outside 0..Count-1, or none, falls back to the first screen that isn't the
            // window's current one, then to screens[1].
            var target = _targetDisplayIndex is { } index && index >= 0 && index < screens.Count
                ? screens[index]
                : screens.FirstOrDefault(s => s != current) ?? screens[1];
            // Moving and sizing to the target bounds before FullScreen makes fullscreen land on
            // that display.
            Position = target.Bounds.Position;
            Width = target.Bounds.Width;
            Height = target.Bounds.Height;
        }

        WindowState = WindowState.FullScreen;
    }
}
