using TelriRix.Application.Configuration;

namespace TelriRix.Desktop.Services;

/// <summary>
/// Appends failures that a UI handler swallows (a clipboard that refused, say) to debug.log in
/// the logs folder, so they can still be found. Never throws.
/// </summary>
internal static class DebugLogFileWriter
{
    private static readonly object Gate = new();

    public static void AppendException(Exception exception, string context)
    {
        try
        {
            var folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                AppConstants.AppDataFolderNameWithDot,
                "logs");
            Directory.CreateDirectory(folder);
            lock (Gate)
            {
                File.AppendAllText(
                    Path.Combine(folder, "debug.log"),
                    $"{DateTime.UtcNow:O} [{context}] {exception}{Environment.NewLine}");
            }
        }
        catch
        {
            // Logging a failure must not fail the handler that reports it.
        }
    }
}
