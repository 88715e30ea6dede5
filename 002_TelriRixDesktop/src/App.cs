/*
 * Starts the desktop app by showing a splash window bound to startup status, initializing storage
 * in the background, then replacing the splash with the main window on the UI thread and passing
 * it any deep link from the command line. Shutdown mode stays explicit until that swap, so closing
 * the splash cannot end the process; after it, closing the main window does. Menu handlers open an
 * About dialog built in code, toggle settings on the live-cast view model, and open an updates
 * page in the shell. Services are shut down from the lifetime's Exit event.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using Material.Icons.Avalonia;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TelriRix.Application.Configuration;
using TelriRix.Desktop.Services;
using TelriRix.Desktop.ViewModels;
using TelriRix.Desktop.Views;

namespace TelriRix.Desktop;

public class App : Avalonia.Application
{
    public App()
    {
        Name = "VerseRelay";
    }

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
        // Reassigned after the markup loads, so this value wins over any name the markup sets.
        Name = "VerseRelay";
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // In design mode no services are resolved and no windows are created, so the previewer
        // never touches Program.Services.
        if (Design.IsDesignMode)
        {
            base.OnFrameworkInitializationCompleted();
            return;
        }

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Keep the splash as the initial main window until startup finishes.
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;

            var startupStatus = Program.Services.GetRequiredService<StartupStatusService>();
            var splash = new SplashWindow
            {
                DataContext = startupStatus
            };

            desktop.MainWindow = splash;
            desktop.Exit += (_, _) => Program.ShutdownServicesSafely();
            // The task is discarded, so any startup failure must be caught inside the method;
            // nothing here observes it.
            _ = OpenMainWindowWhenReadyAsync(desktop, splash, startupStatus);
        }

        base.OnFrameworkInitializationCompleted();
    }

    private static async Task OpenMainWindowWhenReadyAsync(
        IClassicDesktopStyleApplicationLifetime desktop,
        Window splash,
        StartupStatusService startupStatus)
    {
        try
        {
            await Program.InitializeDesktopStorageAsync();

            // Window work is sent to the UI thread because the continuation after the storage
            // await is not guaranteed to resume there.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                startupStatus.Report("Opening workspace...");

                var mainWindow = new MainWindow();
                desktop.MainWindow = mainWindow;
                mainWindow.Show();
                // The new window is made MainWindow before the mode switches to OnMainWindowClose;
                // closing the splash first under that mode would end the app.
                desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;
                splash.Close();

                // Handle any deep link that arrived as a command-line arg
                HandleStartupDeepLink(desktop);
            });
        }
        catch (Exception ex)
        {
            // On failure the splash stays open with this message, and since shutdown is still
            // explicit the process does not exit by itself.
            startupStatus.Fail("Startup failed. Check logs for details.");

            var logger = Program.Services.GetService<ILogger<App>>();
            logger?.LogError(ex, "Failed to initialize desktop app startup services.");
        }
    }

    internal static async Task ShowAboutDialogAsync(Window? owner)
    {
        var version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "Unknown";

        var dialog = new Window
        {
            Title = "About VerseRelay",
            Width = 380,
            MinWidth = 360,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Brushes.Black,
            Content = new StackPanel
            {
                Margin = new Thickness(20),
                Spacing = 10,
                Children =
                {
                    new TextBlock
                    {
                        Text = "VerseRelay",
                        FontSize = 24,
                        FontWeight = FontWeight.Bold,
                        Foreground = Brushes.White
                    },
                    new TextBlock
                    {
                        Text = "Live Scripture Presentation",
                        FontSize = 13,
                        Foreground = Brushes.LightGray
                    },
                    new TextBlock
                    {
                        Text = $"Version {version}",
                        FontSize = 12,
                        Foreground = Brushes.LightGray
                    },
                    new Border
                    {
                        Margin = new Thickness(0, 8, 0, 0),
                        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                        Child = new Button
                        {
                            Content = "Close",
                            Padding = new Thickness(14, 6)
                        }
                    }
                }
            }
        };

        // The Close button is found by walking the tree built above: the panel's last child is the
        // footer Border, whose child is the button.
        if (dialog.Content is StackPanel panel &&
            panel.Children.Count > 0 &&
            panel.Children[^1] is Border footerBorder &&
            footerBorder.Child is Button closeButton)
        {
            closeButton.Click += (_, _) => dialog.Close();
        }

        // The dialog is modal only with a visible owner; otherwise it opens modeless and this
        // method returns without waiting for it to close.
        if (owner is not null && owner.IsVisible)
        {
            await dialog.ShowDialog(owner);
            return;
        }

        dialog.Show();
    }

    private async void AboutMenuItem_OnClick(object? sender, EventArgs e)
    {
        Window? owner = null;
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // During startup this can still be the splash window.
            owner = desktop.MainWindow;
        }

        await ShowAboutDialogAsync(owner);
    }

    private void PreferencesMenuItem_OnClick(object? sender, EventArgs e)
    {
        if (ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop)
        {
            return;
        }

        // Does nothing until the main window's DataContext is a LiveCastViewModel, as when the
        // splash is still showing.
        if (desktop.MainWindow?.DataContext is not LiveCastViewModel liveCastViewModel)
        {
            return;
        }

        if (liveCastViewModel.ToggleSettingsCommand.CanExecute(null))
        {
            liveCastViewModel.ToggleSettingsCommand.Execute(null);
        }
    }

    private void WhatsNewMenuItem_OnClick(object? sender, EventArgs e)
    {
        try
        {
            var whatsNewService = Program.Services.GetService<WhatsNewService>();
            var version = whatsNewService?.CurrentVersion;
            // Falls back to default options when none are registered; a null version is passed
            // through as is.
            var publicWebSettings = Program.Services.GetService<IOptions<PublicWebOptions>>()?.Value ?? new PublicWebOptions();
            var url = publicWebSettings.BuildUpdatesVersionUrl(version);
            // Shell execute makes the URL open in its default handler instead of being run as a
            // program.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }
        catch
        {
            // Ignore launch errors in UI.
        }
    }

    private static void HandleStartupDeepLink(IClassicDesktopStyleApplicationLifetime desktop)
    {
        // Null Args count as empty, so no deep link is handled.
        if (!TryGetDeepLinkUri(desktop.Args ?? [], out var uri))
        {
            return;
        }

        try
        {
            var logger = Program.Services.GetService<ILogger<App>>();
            // The URI is non-null here because the lookup returned true.
            logger?.LogInformation("desktop_deeplink_received uri={Uri}", uri!.ToString());

            var window = desktop.MainWindow;
            if (window is null)
            {
                return;
            }

            // Restoring from minimized before Show and Activate lets the window come to the front.
            if (window.WindowState == WindowState.Minimized)
            {
                window.WindowState = WindowState.Normal;
            }

            window.Show();
            window.Activate();

            if (window.DataContext is LiveCastViewModel vm)
            {
                // The URI is given to the view model only when it is the live-cast one; any other
                // context ignores the link.
                vm.NotifyExternalAuthCompletion(uri);
            }
        }
        catch
        {
            // best effort
        }
    }

    /// <summary>
    /// Only the first absolute URI with the scheme "telririx" (any case) is used. Later matches are
    /// ignored.
    /// </summary>
    private static bool TryGetDeepLinkUri(string[] args, out Uri? uri)
    {
        foreach (var arg in args)
        {
            if (Uri.TryCreate(arg, UriKind.Absolute, out var parsed) &&
                string.Equals(parsed.Scheme, "telririx", StringComparison.OrdinalIgnoreCase))
            {
                uri = parsed;
                return true;
            }
        }

        uri = null;
        return false;
    }
}
