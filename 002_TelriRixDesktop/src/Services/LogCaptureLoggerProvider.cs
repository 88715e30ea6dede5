using Microsoft.Extensions.Logging;

namespace TelriRix.Desktop.Services;

/// <summary>
/// Sends every log line that passes the logging filters to LogCapture, for the log viewer window.
/// </summary>
public sealed class LogCaptureLoggerProvider : ILoggerProvider
{
    public ILogger CreateLogger(string categoryName) => new LogCaptureLogger(categoryName);

    public void Dispose()
    {
    }

    private sealed class LogCaptureLogger(string categoryName) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull
            => null;

        public bool IsEnabled(LogLevel logLevel)
            => logLevel != LogLevel.None;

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

            var message = formatter(state, exception);
            if (exception is not null)
            {
                message = $"{message}{Environment.NewLine}{exception}";
            }

            LogCapture.Add(new LogCaptureEntry(DateTime.Now, logLevel, categoryName, message));
        }
    }
}
