namespace TelriRix.Application.Configuration;

/// <summary>Section "PublicWeb": the program's public site and the pages the app links to.</summary>
public class PublicWebOptions
{
    private string? _updatesFeedUrl;

    public string? BaseUrl { get; set; }

    private string Root => (BaseUrl ?? "https://telririx.example").TrimEnd('/');

    /// <summary>The JSON feed of releases that What's New reads.</summary>
    public string UpdatesFeedUrl
    {
        get => _updatesFeedUrl ?? $"{Root}/updates/feed.json";
        set => _updatesFeedUrl = value;
    }

    public string UpdatesArchiveUrl => $"{Root}/updates";
    public string DocsUrl => $"{Root}/docs";
    public string FeedbackUrl => $"{Root}/feedback";
    public string PrivacyUrl => $"{Root}/privacy";
    public string SupportUrl => $"{Root}/support";

    /// <summary>The release-notes page of one version, or the archive when no version is given.</summary>
    public string BuildUpdatesVersionUrl(string? version) =>
        string.IsNullOrWhiteSpace(version)
            ? UpdatesArchiveUrl
            : $"{UpdatesArchiveUrl}/{Uri.EscapeDataString(version.Trim().TrimStart('v', 'V'))}";
}
