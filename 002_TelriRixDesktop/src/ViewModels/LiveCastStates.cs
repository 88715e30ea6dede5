namespace TelriRix.Desktop.ViewModels;

/// <summary>Where the stage output goes: a window on a local screen, or an NDI stream.</summary>
public enum DisplayOutputMode
{
    Screen,
    LocalScreen = Screen,
    Ndi
}

/// <summary>How far NDI output has got, from no runtime to streaming.</summary>
public enum NdiReadinessState
{
    Unknown,
    Unavailable,
    MissingRuntime,
    Available,
    ReadyToStream,
    Streaming
}

/// <summary>What the start-up update check does with its result.</summary>
public enum StartupUpdateAction
{
    None,
    Download,
    ShowAvailable,
    ReportFailure
}
