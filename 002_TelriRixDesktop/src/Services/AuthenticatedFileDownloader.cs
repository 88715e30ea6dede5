/*
 * Lets Velopack fetch update files, bytes and text over HTTP with extra authentication headers.
 * Each call builds its own HttpClient from the call's Authorization and Accept headers plus the
 * values fixed in the constructor. It then sends one GET, throws on a non-success status and
 * disposes the client afterwards. The configured authorization wins over the call's own one, and
 * the Cloudflare Access client id and secret are added whenever they are set.
 */
using System.Net.Http.Headers;
using Velopack.Sources;

namespace TelriRix.Desktop.Services;

internal sealed class AuthenticatedFileDownloader : IFileDownloader
{
    private readonly string? _authorizationHeader;
    private readonly string? _cfAccessClientId;
    private readonly string? _cfAccessClientSecret;

    public AuthenticatedFileDownloader(
        string authorizationHeader,
        string cfAccessClientId,
        string cfAccessClientSecret)
    {
        // Keep authorization header optional so anonymous update feeds (for CI/public releases)
        // can still authenticate via Cloudflare Access service token headers.
        _authorizationHeader = string.IsNullOrWhiteSpace(authorizationHeader) ? null : authorizationHeader.Trim();
        // Whitespace-only values become null here, so CreateHttpClient skips those headers instead
        // of sending empty ones.
        _cfAccessClientId = string.IsNullOrWhiteSpace(cfAccessClientId) ? null : cfAccessClientId.Trim();
        _cfAccessClientSecret = string.IsNullOrWhiteSpace(cfAccessClientSecret) ? null : cfAccessClientSecret.Trim();
    }

    public async Task DownloadFile(
        string url,
        string targetFile,
        Action<int> progress,
        IDictionary<string, string>? headers = null,
        double timeout = 30,
        CancellationToken cancellationToken = default)
    {
        using var client = CreateHttpClient(Header(headers, "Authorization"), Header(headers, "Accept"), timeout);
        // ResponseHeadersRead returns once the headers arrive, so the body streams to disk instead
        // of being buffered in memory first.
        using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();

        var contentLength = response.Content.Headers.ContentLength;
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        // File.Create truncates any existing file at the target path before writing.
        await using var file = File.Create(targetFile);

        var buffer = new byte[81920];
        var totalRead = 0L;

        while (true)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken);
            if (read <= 0)
            {
                break;
            }

            await file.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            totalRead += read;

            // Without a positive Content-Length no percentage can be computed, so in that case
            // progress is only reported by the final call below.
            if (contentLength.HasValue && contentLength.Value > 0)
            {
                // Integer division rounds down: with a length of 200000 bytes, the first
                // 81920-byte read gives 8192000 / 200000 = 40. The clamp stops a body longer than
                // its declared length from reporting more than 100.
                var percent = (int)Math.Clamp((totalRead * 100L) / contentLength.Value, 0L, 100L);
                progress(percent);
            }
        }

        // Reports completion once the stream ends, including when the length was unknown.
        progress(100);
    }

    public async Task<byte[]> DownloadBytes(
        string url,
        IDictionary<string, string>? headers = null,
        double timeout = 30)
    {
        using var client = CreateHttpClient(Header(headers, "Authorization"), Header(headers, "Accept"), timeout);
        using var response = await client.GetAsync(url);
        response.EnsureSuccessStatusCode();
        // The whole body is buffered in memory before it is returned.
        return await response.Content.ReadAsByteArrayAsync();
    }

    public async Task<string> DownloadString(
        string url,
        IDictionary<string, string>? headers = null,
        double timeout = 30)
    {
        using var client = CreateHttpClient(Header(headers, "Authorization"), Header(headers, "Accept"), timeout);
        using var response = await client.GetAsync(url);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync();
    }

    /// <summary>
    /// The lookup uses the dictionary's own key comparer, so whether "authorization" matches
    /// "Authorization" depends on how the caller built it. A null dictionary or a missing key gives
    /// null.
    /// </summary>
    private static string? Header(IDictionary<string, string>? headers, string name) =>
        headers is not null && headers.TryGetValue(name, out var value) ? value : null;

    private HttpClient CreateHttpClient(string? authorization, string? accept, double timeout)
    {
        // Timeouts under one second, including zero or negative ones, are raised to one second.
        var client = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(Math.Max(timeout, 1))
        };

        // Prefer the configured authorization header.
        // Fall back to the call-site authorization when none is configured.
        var resolvedAuthorization = !string.IsNullOrWhiteSpace(_authorizationHeader)
            ? _authorizationHeader
            : !string.IsNullOrWhiteSpace(authorization)
                ? authorization
                : null;

        if (!string.IsNullOrWhiteSpace(resolvedAuthorization))
        {
            // Allow callers to pass "Bearer <token>" or just "<token>".
            if (AuthenticationHeaderValue.TryParse(resolvedAuthorization, out var parsed))
            {
                client.DefaultRequestHeaders.Authorization = parsed;
            }
            else
            {
                client.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", resolvedAuthorization);
            }
        }

        // ParseAdd throws on a malformed Accept value, so the download fails before any request is
        // sent.
        if (!string.IsNullOrWhiteSpace(accept))
        {
            client.DefaultRequestHeaders.Accept.ParseAdd(accept);
        }

        if (!string.IsNullOrWhiteSpace(_cfAccessClientId))
        {
            client.DefaultRequestHeaders.TryAddWithoutValidation("CF-Access-Client-Id", _cfAccessClientId);
        }

        if (!string.IsNullOrWhiteSpace(_cfAccessClientSecret))
        {
            client.DefaultRequestHeaders.TryAddWithoutValidation("CF-Access-Client-Secret", _cfAccessClientSecret);
        }

        return client;
    }
}
