using Microsoft.Extensions.Logging;

namespace TelriRix.Desktop.Services;

/// <summary>
/// Sends every log line that passes the logging filters to LogCapture, for the log viewer window.
/// </summary>
public sealed class LogCaptureLoggerProvider : ILoggerProvider
{
    public ILogger CreateLogger(string categoryName) => new DesktopFileLoggerProvider.DesktopLogger(LogLevel.Trace,
        (logLevel, _, message) => LogCapture.Add(new LogCaptureEntry(DateTime.Now, logLevel, categoryName, message)));

    public void Dispose()
    {
    }
}
