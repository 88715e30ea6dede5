namespace TelriRix.Application.Configuration;

/// <summary>Section "DesktopCloud": the program's own cloud and the sign-in rules.</summary>
public class DesktopCloudOptions
{
    public string? BaseUrl { get; set; }
    public string? AuthShellBaseUrl { get; set; }
    public bool EnableSecureTokenStore { get; set; } = true;
    public bool RequireOnlineAuth { get; set; } = true;
    public int OfflineGraceDays { get; set; } = 7;
    public int AuthValidationIntervalSeconds { get; set; } = 300;
}

/// <summary>Section "DesktopFeatures".</summary>
public class DesktopFeatureFlagsOptions
{
    public bool UseUnifiedTranscriptScriptureResolver { get; set; }
}

/// <summary>Section "Updates": the Velopack feed and the headers its host needs.</summary>
public class DesktopUpdateOptions
{
    public string Url { get; set; } = string.Empty;
    public string? Channel { get; set; }
    public bool PreferPlatformChannel { get; set; }
    public string? AuthorizationHeader { get; set; }
    public string? CfAccessClientId { get; set; }
    public string? CfAccessClientSecret { get; set; }
}

/// <summary>Section "LocalQuoteRefinement": the llama.cpp program and model that refine quotes offline.</summary>
public class LocalQuoteRefinementOptions
{
    public bool Enabled { get; set; } = true;
    public string? CliPath { get; set; }
    public string? ModelPath { get; set; }
    public int TimeoutSeconds { get; set; } = 45;
    public int ContextTokens { get; set; } = 2048;
    public int MaxTokens { get; set; } = 256;
    public int Threads { get; set; }
    public int GpuLayers { get; set; } = -1;
    public double Temperature { get; set; } = 0.2;
}
