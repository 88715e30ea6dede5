/*
 * Gives a window with a custom title bar its drag and maximize behaviour and handles its menu
 * commands. A left-button press on the title bar, or anywhere within 48 units of the window's top
 * edge, starts a window drag, and a double-click toggles maximize. Presses on buttons, text boxes,
 * combo boxes or anything inside them are left for those controls. Menu handlers quit, close,
 * minimize, zoom, copy from the view model, focus the Bible search box, open the About dialog or
 * log viewer, or show the shortcuts flyout.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Threading;
using TelriRix.Desktop.Controls;
using TelriRix.Desktop.ViewModels;

namespace TelriRix.Desktop;

public partial class MainWindow : Window
{
    private void OnTitleBarPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only the left button drags or maximizes; other buttons fall through unhandled.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            return;

        // A click count of 2 or more is treated as a double-click, and it is checked before the
        // interactive-control test, so double-clicking a button here also toggles maximize.
        if (e.ClickCount >= 2)
        {
            ToggleMaximize();
            e.Handled = true;
            return;
        }

        if (e.Source is Control source && IsInteractiveControl(source))
            return;

        BeginMoveDrag(e);
        e.Handled = true;
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);

        // Presses already consumed, for example by a child control, are left alone.
        if (e.Handled)
            return;

        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            return;

        if (e.Source is Control source && IsInteractiveControl(source))
            return;

        var position = e.GetPosition(this);
        // Presses in the top 48 units of the window, in window coordinates, act like title-bar
        // presses.
        if (position.Y <= 48)
        {
            if (e.ClickCount >= 2)
            {
                ToggleMaximize();
                e.Handled = true;
                return;
            }

            BeginMoveDrag(e);
            e.Handled = true;
        }
    }

    private static bool IsInteractiveControl(Control control)
    {
        // Walks up the parent chain, so a press on content nested inside a button still counts as
        // the button.
        for (var current = control; current is not null; current = current.Parent as Control)
        {
            if (current is Button or TextBox or ComboBox)
                return true;
        }

        return false;
    }

    private void ToggleMaximize()
    {
        // Windows that cannot resize ignore the toggle.
        if (!CanResize)
            return;

        WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    }

    private void OnMenuQuitClicked(object? sender, EventArgs e)
    {
        // Under the classic desktop lifetime, quitting shuts down the whole application with exit
        // code 0, not just this window.
        if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.Shutdown(0);
            return;
        }

        Close();
    }

    private void OnMenuCloseWindowClicked(object? sender, EventArgs e)
    {
        Close();
    }

    private void OnMenuMinimizeClicked(object? sender, EventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    private void OnMenuZoomClicked(object? sender, EventArgs e)
    {
        if (!CanResize)
            return;

        WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    }

    private async void OnMenuCopyClicked(object? sender, EventArgs e)
    {
        if (DataContext is not LiveCastViewModel viewModel)
            return;

        await CopySelectedTranscriptOrStagedAsync(viewModel);
    }

    private void OnMenuFocusSearchClicked(object? sender, EventArgs e)
    {
        this.FindControl<BibleBrowserPanel>("BiblePanel")?.FocusSearchInput();
    }

    private async void OnMenuAboutClicked(object? sender, EventArgs e) => await App.ShowAboutDialogAsync(this);

    private void OnMenuLogViewerClicked(object? sender, EventArgs e) => new LogViewerWindow().Show(this);

    private void OnMenuShowShortcutsClicked(object? sender, EventArgs e)
    {
        var shortcutsButton = this.FindControl<Button>("KeyboardShortcutsButton");
        if (shortcutsButton?.Flyout is not null)
        {
            // Posting to the UI dispatcher opens the flyout on a later pass instead of inside the
            // menu click handler.
            Dispatcher.UIThread.Post(() => shortcutsButton.Flyout.ShowAt(shortcutsButton));
            return;
        }

        // With no flyout, a status message points the user to the title-bar icon.
        if (DataContext is not LiveCastViewModel viewModel)
            return;

        viewModel.StatusMessage = "Keyboard shortcuts are available from the keyboard icon in the title bar.";
    }
}
