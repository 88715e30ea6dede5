/*
 * An ILoggerProvider that writes every category to one daily file in the given directory. The
 * constructor creates the directory, deletes "desktop-*.log" files not written for three days,
 * opens the day's file for appending and writes a session-start marker. Each cached logger formats
 * its entry and passes the text to WriteEntry, which writes through a single lock so lines from
 * different threads never interleave. Dispose writes an end marker and closes the writer.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace TelriRix.Desktop.Services;

/// <summary>
/// Single combined diagnostic log for the Desktop process.
/// </summary>
public sealed class DesktopFileLoggerProvider : ILoggerProvider
{
    /// <summary>
    /// Age limit, measured by last write time, after which old daily logs are deleted on startup.
    /// </summary>
    private const int LogRetentionDays = 3;

    private readonly StreamWriter _writer;
    private readonly ConcurrentDictionary<string, DesktopLogger> _loggers = new(StringComparer.OrdinalIgnoreCase);
    private readonly LogLevel _minimumLevel;
    private readonly object _writeGate = new();

    public string LogFilePath { get; }

    public DesktopFileLoggerProvider(string logDirectory, LogLevel minimumLevel)
    {
        _minimumLevel = minimumLevel;
        Directory.CreateDirectory(logDirectory);
        CleanupExpiredLogs(logDirectory, LogRetentionDays);

        // Date-only name so launching the app repeatedly the same day always appends
        // to the same daily log — a per-launch timestamp in the name would cut the daily
        // log into one file per session.
        var fileName = $"desktop-{DateTime.UtcNow:yyyyMMdd}.log";
        LogFilePath = Path.Combine(logDirectory, fileName);

        // ReadWrite sharing lets other readers or writers open the same file while this one holds
        // it. AutoFlush puts each line on disk as soon as it is written.
        var fileStream = new FileStream(LogFilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
        _writer = new StreamWriter(fileStream)
        {
            AutoFlush = true
        };

        WriteLine($"--- Session start {DateTimeOffset.UtcNow:O} pid={Environment.ProcessId} app=desktop ---");
    }

    /// <summary>
    /// One logger per category, compared case-insensitively. The first spelling requested is the
    /// one written into the lines.
    /// </summary>
    public ILogger CreateLogger(string categoryName)
        => _loggers.GetOrAdd(categoryName, name => new DesktopLogger(_minimumLevel,
            (logLevel, eventId, message) => WriteEntry(name, logLevel, eventId, message)));

    public void Dispose()
    {
        WriteLine($"--- Session end {DateTimeOffset.UtcNow:O} pid={Environment.ProcessId} ---");
        _writer.Dispose();
    }

    private void WriteLine(string line)
    {
        lock (_writeGate)
        {
            _writer.WriteLine(line);
        }
    }

    /// <summary>
    /// For example, with three days of retention, a run at noon UTC deletes matching files last
    /// written before noon UTC three days earlier. Files that cannot be inspected or deleted are
    /// left as they are.
    /// </summary>
    private static void CleanupExpiredLogs(string logDirectory, int retentionDays)
    {
        if (retentionDays <= 0 || !Directory.Exists(logDirectory))
        {
            return;
        }

        var cutoff = DateTime.UtcNow.AddDays(-retentionDays);
        foreach (var file in Directory.EnumerateFiles(logDirectory, "desktop-*.log", SearchOption.TopDirectoryOnly))
        {
            try
            {
                if (File.GetLastWriteTimeUtc(file) < cutoff)
                {
                    File.Delete(file);
                }
            }
            catch
            {
                // Cleanup should never block normal logging startup.
            }
        }
    }

    /// <summary>
    /// Produces lines such as "&lt;ISO time&gt; [WARNING] Some.Category(12): text". The "(id)" part
    /// is omitted for event id 0, and blank messages are dropped.
    /// </summary>
    private void WriteEntry(string categoryName, LogLevel logLevel, EventId eventId, string message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return;
        }

        var level = logLevel.ToString().ToUpperInvariant();
        var line = $"{DateTimeOffset.UtcNow:O} [{level}] {categoryName}";
        if (eventId.Id != 0)
        {
            line += $"({eventId.Id})";
        }
        line += ": " + message;

        WriteLine(line);
    }

    /// <summary>
    /// The logger of the desktop's own providers, this one's and the log viewer's
    /// (LogCaptureLoggerProvider): it hands each entry's message on to the provider.
    /// </summary>
    internal sealed class DesktopLogger : ILogger
    {
        private readonly LogLevel _minimumLevel;
        private readonly Action<LogLevel, EventId, string> _write;

        public DesktopLogger(LogLevel minimumLevel, Action<LogLevel, EventId, string> write)
        {
            _minimumLevel = minimumLevel;
            _write = write;
        }

        /// <summary>
        /// Scopes are not supported, so scope data never appears in the output.
        /// </summary>
        public IDisposable? BeginScope<TState>(TState state)
            => null;

        /// <summary>
        /// LogLevel.None never logs, even when the minimum level is None.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel)
            => logLevel != LogLevel.None && logLevel >= _minimumLevel;

        public void Log<TState>(
            LogLevel logLevel,
            EventId eventId,
            TState state,
            Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel))
            {
                return;
            }

            // The exception's full text, including the stack trace, follows the message on new
            // lines.
            var message = formatter(state, exception);
            if (exception is not null)
            {
                message += $"{Environment.NewLine}{exception}";
            }

            _write(logLevel, eventId, message);
        }
    }
}
