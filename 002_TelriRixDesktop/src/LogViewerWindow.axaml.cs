/*
 * Shows the shared log capture in a list while the window is open, with a live entry count and
 * copy and clear actions. The list binding and the count subscription start on Opened, and the
 * subscription is dropped on Closed so the static event keeps no handler for a closed window.
 * Count updates are posted to the UI thread at background priority.
 */
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Threading;
using TelriRix.Desktop.Services;

namespace TelriRix.Desktop;

public partial class LogViewerWindow : Window
{
    public LogViewerWindow()
    {
        InitializeComponent();
        Opened += OnOpened;
    }

    private void OnOpened(object? sender, EventArgs e)
    {
        LogList.ItemsSource = LogCapture.Entries;
        UpdateCount();
        LogCapture.CountChanged += OnCountChanged;

        // Posted at background priority so the list has laid out its items before it scrolls to
        // the newest entry.
        Dispatcher.UIThread.Post(() =>
        {
            if (LogCapture.Entries.Count > 0)
                LogList.ScrollIntoView(LogCapture.Entries[^1]);
        }, DispatcherPriority.Background);
    }

    protected override void OnClosed(EventArgs e)
    {
        LogCapture.CountChanged -= OnCountChanged;
        base.OnClosed(e);
    }

    private void OnCountChanged() =>
        Dispatcher.UIThread.Post(UpdateCount, DispatcherPriority.Background);

    private void UpdateCount() =>
        CountText.Text = $"{LogCapture.Entries.Count} entries";

    private void OnCopyAll(object? sender, RoutedEventArgs e)
    {
        // One line per entry: time with milliseconds, level in brackets, category, then message.
        var text = string.Join(Environment.NewLine,
            LogCapture.Entries.Select(en => $"{en.Timestamp:HH:mm:ss.fff} [{en.Level}] {en.Category}: {en.Message}"));
        _ = this.Clipboard!.SetTextAsync(text);
    }

    private void OnClear(object? sender, RoutedEventArgs e) => LogCapture.Clear();
}
