namespace TelriRix.Application.Configuration;

/// <summary>Section "Session": how live sessions are saved and closed.</summary>
public class SessionOptions
{
    /// <summary>Open sessions with no snapshot for this many hours are closed at start.</summary>
    public double StaleSessionCleanupHours { get; set; } = 12;
    public int AutoSaveIntervalSeconds { get; set; } = 30;
    public int InactivityTimeoutSeconds { get; set; } = 3600;
    public int InactivityWarningLeadSeconds { get; set; } = 120;
}
