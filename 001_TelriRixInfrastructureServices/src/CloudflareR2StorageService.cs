/*
 * Stores, reads and deletes background files as objects in one bucket of an S3-compatible store,
 * Cloudflare R2, through the AWS SDK client built in the constructor. UploadAsync first copies the
 * caller's stream to a temporary file on disk and sends that file. It then deletes the file and
 * returns either a public URL under BaseUrl or a relative API path for the key. GetAsync hands
 * back the object's response stream and content type. DeleteAsync ignores empty keys. Dispose
 * releases the shared client.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Logging;
using TelriRix.Application.Configuration;
using TelriRix.Application.Interfaces;

namespace TelriRix.Infrastructure.Services;

public class CloudflareR2StorageService : IBackgroundStorageService, IDisposable
{
    private readonly AmazonS3Client _client;
    private readonly R2Options _options;
    private readonly ILogger<CloudflareR2StorageService> _logger;

    public CloudflareR2StorageService(IOptions<R2Options> options, ILogger<CloudflareR2StorageService> logger)
    {
        _options = options?.Value ?? throw new ArgumentNullException(nameof(options));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));

        var credentials = new BasicAWSCredentials(_options.AccessKeyId ?? "", _options.SecretAccessKey ?? "");
        // ForcePathStyle puts the bucket name in the URL path instead of the host name; missing
        // credentials or service URL become empty strings rather than null.
        var s3Config = new AmazonS3Config
        {
            ServiceURL = _options.ServiceUrl ?? string.Empty,
            ForcePathStyle = true,
            SignatureVersion = "4"
        };

        _client = new AmazonS3Client(credentials, s3Config);
    }

    public async Task<string> UploadAsync(string key, Stream content, string contentType, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrEmpty(key)) throw new ArgumentException("Key is required", nameof(key));

        // Tracks whether this method owns the buffer, so only the MemoryStream created here is
        // disposed; the caller's stream is never disposed.
        bool createdBuffer = false;
        MemoryStream? buffer = null;

        Stream toUpload = content;
        // A non-seekable input is read fully into memory, and the buffer is rewound to position 0
        // before it is copied again.
        if (!content.CanSeek)
        {
            // R2/AWS-SDK has issues with non-seekable stream payloads. Copy to a seekable buffer first.
            buffer = new MemoryStream();
            await content.CopyToAsync(buffer, cancellationToken).ConfigureAwait(false);
            buffer.Position = 0;
            toUpload = buffer;
            createdBuffer = true;
        }

        // The temp file keeps the key's extension, e.g. "bg/photo.png" gives a random 32-hex-digit
        // name ending in ".png"; the GUID keeps concurrent uploads from sharing a file.
        var extension = Path.GetExtension(key) ?? string.Empty;
        var tempFileName = Guid.NewGuid().ToString("N") + extension;
        var tempPath = Path.Combine(Path.GetTempPath(), tempFileName);

        try
        {
            // Write content to a temp file and upload the file to S3. This avoids issues where
            // the AWS SDK may not preload non-seekable streams and send zero bytes to some
            // S3-compatible providers (Cloudflare R2).
            using (var fs = System.IO.File.Create(tempPath))
            {
                // Rewinds a seekable stream so the whole content is written even if the caller
                // left it at the end; if rewinding fails, copying starts from the current
                // position.
                if (toUpload.CanSeek)
                {
                    try { toUpload.Position = 0; }
                    catch { /* ignore */ }
                }
                await toUpload.CopyToAsync(fs, cancellationToken).ConfigureAwait(false);
                await fs.FlushAsync(cancellationToken).ConfigureAwait(false);
            }

            // The request points at the finished temp file, which is closed by the using block
            // before PutObjectAsync reads it.
            var req = new PutObjectRequest
            {
                BucketName = _options.Bucket,
                Key = key,
                FilePath = tempPath,
                ContentType = contentType,
                // R2 is picky about SigV4 chunked payloads. Sending from a file avoids chunk encoding.
                UseChunkEncoding = false,
                DisablePayloadSigning = true
            };

            await _client.PutObjectAsync(req, cancellationToken).ConfigureAwait(false);
        }
        catch (AmazonS3Exception ex)
        {
            // Service errors are logged with the HTTP status and error code and then rethrown
            // unchanged.
            _logger.LogError(ex, "S3 upload failed for key {Key}. StatusCode={StatusCode} ErrorCode={ErrorCode}", key, ex.StatusCode, ex.ErrorCode);
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error uploading key {Key}", key);
            throw;
        }
        finally
        {
            // Runs on success and on failure. Only the buffer made here is disposed, and failures
            // while deleting the temp file are swallowed so they never hide the upload result.
            if (createdBuffer && buffer != null) buffer.Dispose();
            try
            {
                if (System.IO.File.Exists(tempPath))
                {
                    System.IO.File.Delete(tempPath);
                }
            }
            catch
            {
                // ignore
            }
        }

        // With BaseUrl set, a trailing slash is trimmed before joining, so a base ending in '/'
        // and key "a/b.png" produce one '/' between them.
        if (!string.IsNullOrEmpty(_options.BaseUrl))
        {
            return _options.BaseUrl.TrimEnd('/') + "/" + key;
        }

        // Without BaseUrl the key is percent-escaped into a query string, so "a/b.png" becomes
        // "a%2Fb.png".
        return $"/api/backgrounds?key={Uri.EscapeDataString(key)}";
    }

    public async Task<(Stream Content, string? ContentType)> GetAsync(string key, CancellationToken cancellationToken = default)
    {
        // Unlike UploadAsync and DeleteAsync, a whitespace-only key is also rejected here.
        if (string.IsNullOrWhiteSpace(key)) throw new ArgumentException("Key is required", nameof(key));

        var req = new GetObjectRequest { BucketName = _options.Bucket, Key = key };
        var resp = await _client.GetObjectAsync(req, cancellationToken).ConfigureAwait(false);

        // The caller receives the live response stream and must read and dispose it.
        return (resp.ResponseStream, resp.Headers.ContentType);
    }

    public async Task DeleteAsync(string key, CancellationToken cancellationToken = default)
    {
        // An empty or null key returns without calling the store; a whitespace key is still sent.
        if (string.IsNullOrEmpty(key)) return;

        var req = new DeleteObjectRequest { BucketName = _options.Bucket, Key = key };
        await _client.DeleteObjectAsync(req, cancellationToken).ConfigureAwait(false);
    }

    public void Dispose()
    {
        _client?.Dispose();
    }
}
