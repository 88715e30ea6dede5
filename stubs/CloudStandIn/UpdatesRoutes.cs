using System.Net;
using System.Text;
using System.Text.Json;

namespace TelriRix.CloudStandIn;

/// <summary>
/// Stand-in for the release notes of the program's public web site (PublicWeb:BaseUrl): the
/// releases feed What's New reads (PublicWeb:UpdatesFeedUrl, /updates/feed.json) is the file
/// updates/feed.json beside the stand-in, served as it is, and the release-note pages the desktop
/// links to (/updates and /updates/{version}) are made from that feed.
/// </summary>
public static class UpdatesRoutes
{
    public static void Map(WebApplication app, string feedPath)
    {
        app.MapGet("updates/feed.json", () => Results.File(feedPath, "application/json"));
        app.MapGet("updates", () => Page(feedPath, null));
        app.MapGet("updates/{version}", (string version) => Page(feedPath, version.TrimStart('v', 'V')));
    }

    private static IResult Page(string feedPath, string? version)
    {
        using var feed = JsonDocument.Parse(File.ReadAllText(feedPath));
        var html = new StringBuilder("<html><body><h1>Release notes</h1>");
        foreach (var release in feed.RootElement.GetProperty("releases").EnumerateArray())
        {
            var releaseVersion = release.GetProperty("version").GetString();
            if (version is not null && releaseVersion != version)
                continue;

            html.Append("<h2>").Append(WebUtility.HtmlEncode(releaseVersion)).Append("</h2><ul>");
            foreach (var highlight in release.GetProperty("highlights").EnumerateArray())
                html.Append("<li>").Append(WebUtility.HtmlEncode(highlight.GetString())).Append("</li>");
            html.Append("</ul>");
            if (version is not null)
                return Results.Content(html.Append("</body></html>").ToString(), "text/html");
        }

        return version is null
            ? Results.Content(html.Append("</body></html>").ToString(), "text/html")
            : Results.NotFound();
    }
}
