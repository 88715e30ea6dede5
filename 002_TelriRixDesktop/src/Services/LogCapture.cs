using System.Collections.ObjectModel;
using Avalonia.Threading;
using Microsoft.Extensions.Logging;

namespace TelriRix.Desktop.Services;

/// <summary>
/// One captured log line, as the log viewer shows it.
/// </summary>
public sealed record LogCaptureEntry(DateTime Timestamp, LogLevel Level, string Category, string Message);

/// <summary>
/// The most recent log lines of this process, kept in memory for the log viewer window;
/// LogCaptureLoggerProvider feeds it.
/// </summary>
public static class LogCapture
{
    private const int MaxEntries = 2000;
    private static readonly object Gate = new();

    /// <summary>
    /// Bound directly by the log viewer, so it is changed only on the UI thread once the app runs.
    /// </summary>
    public static ObservableCollection<LogCaptureEntry> Entries { get; } = [];

    public static event Action? CountChanged;

    /// <summary>
    /// Safe from any thread. Before the app has started nothing can be bound to the list, so the
    /// entry is added at once; afterwards it is posted to the UI thread.
    /// </summary>
    public static void Add(LogCaptureEntry entry)
    {
        if (Avalonia.Application.Current is null || Dispatcher.UIThread.CheckAccess())
        {
            AddCore(entry);
            return;
        }

        Dispatcher.UIThread.Post(() => AddCore(entry), DispatcherPriority.Background);
    }

    public static void Clear()
    {
        lock (Gate)
        {
            Entries.Clear();
        }

        CountChanged?.Invoke();
    }

    private static void AddCore(LogCaptureEntry entry)
    {
        lock (Gate)
        {
            Entries.Add(entry);
            // The oldest lines are dropped so the list stays at MaxEntries.
            while (Entries.Count > MaxEntries)
            {
                Entries.RemoveAt(0);
            }
        }

        CountChanged?.Invoke();
    }
}
