/*
 * Exchanges the configured Azure Speech key and region for an access token over HTTP and returns
 * it with the provider name. The ISttService streaming members do nothing: IsActive is false, and
 * start and stop complete at once.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TelriRix.Application.DTOs;
using TelriRix.Application.Interfaces;
using TelriRix.Application.Configuration;
using TelriRix.Domain.Entities;

namespace TelriRix.Infrastructure.Services;

public class AzureSttService : ISttService
{
    private readonly AzureSpeechOptions _options;
    private readonly IHttpClientFactory _httpClientFactory;

    public AzureSttService(Microsoft.Extensions.Options.IOptions<AzureSpeechOptions> options, IHttpClientFactory httpClientFactory)
    {
        _options = options.Value;
        _httpClientFactory = httpClientFactory;
    }

    public bool IsActive => false;
    public event EventHandler<TranscriptSegment>? TranscriptReceived;

    public Task StartAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
    public Task StopAsync() => Task.CompletedTask;

    public async Task<SpeechConfigDto> GetSpeechConfigAsync(CancellationToken cancellationToken = default)
    {
        // Only null or empty values are rejected; whitespace-only values pass and fail later at
        // the request.
        if (string.IsNullOrEmpty(_options.Key) || string.IsNullOrEmpty(_options.Region))
        {
            throw new InvalidOperationException("Azure Speech Key and Region must be configured.");
        }

        var httpClient = _httpClientFactory.CreateClient();
        // The region is placed into the host name as-is.
        var tokenUrl = $"https://{_options.Region}.api.cognitive.microsoft.com/sts/v1.0/issueToken";
        
        var request = new HttpRequestMessage(HttpMethod.Post, tokenUrl);
        request.Headers.Add("Ocp-Apim-Subscription-Key", _options.Key);
        
        var response = await httpClient.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();
        
        // The response body is the token as plain text. WebSocketUrl and SampleRate are not set in
        // the returned DTO.
        var token = await response.Content.ReadAsStringAsync(cancellationToken);

        return new SpeechConfigDto
        {
            Provider = "Azure",
            Token = token.Trim()
        };
    }
}
