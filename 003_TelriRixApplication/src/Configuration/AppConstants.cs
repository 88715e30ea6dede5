namespace TelriRix.Application.Configuration;

public static class AppConstants
{
    /// <summary>The folder in the user's home that holds the database, logs, models and caches.</summary>
    public const string AppDataFolderNameWithDot = ".telririx";

    /// <summary>The name the stage output goes by, also the default NDI source name.</summary>
    public const string StageDisplayName = "TelriRix Stage";
}
