using Microsoft.AspNetCore.Http.Features;
using TelriRix.Application.DTOs;
using TelriRix.Application.Interfaces;

namespace TelriRix.CloudStandIn;

/// <summary>backgrounds/upload (multipart field "file") and GET /api/backgrounds?key=… (IBackgroundStorageService).</summary>
public static class BackgroundRoutes
{
    private const long MaxUploadBytes = 256L * 1024 * 1024;

    public static void Map(WebApplication app, RouteGroupBuilder authorized)
    {
        authorized.MapPost("backgrounds/upload", async (HttpContext http, IBackgroundStorageService storage) =>
        {
            if (http.Features.Get<IHttpMaxRequestBodySizeFeature>() is { IsReadOnly: false } sizeLimit)
                sizeLimit.MaxRequestBodySize = MaxUploadBytes;
            if (!http.Request.HasFormContentType)
                return Results.BadRequest(DesktopOperationResponseDto.Fail("invalid_request", "Send the file as multipart form field 'file'."));

            var form = await http.Request.ReadFormAsync(new FormOptions { MultipartBodyLengthLimit = MaxUploadBytes });
            var file = form.Files.GetFile("file");
            if (file is null || file.Length == 0)
                return Results.BadRequest(DesktopOperationResponseDto.Fail("invalid_request", "Send the file as multipart form field 'file'."));

            var key = $"backgrounds/{http.Caller().UserId}/{Guid.NewGuid():N}{FolderBackgroundStorageService.ExtensionFor(file.FileName, file.ContentType)}";
            await using var content = file.OpenReadStream();
            var url = await storage.UploadAsync(key, content, file.ContentType);
            return Results.Ok(new { url });
        });

        // Only the account that uploaded a background may read it.
        app.MapGet("/api/backgrounds", async (string? key, HttpContext http, IBackgroundStorageService storage) =>
        {
            if (key is null || !key.StartsWith($"backgrounds/{http.Caller().UserId}/", StringComparison.Ordinal))
                return Results.NotFound();

            try
            {
                var (content, contentType) = await storage.GetAsync(key);
                return Results.Stream(content, contentType ?? "application/octet-stream");
            }
            catch (Exception ex) when (ex is FileNotFoundException or ArgumentException)
            {
                return Results.NotFound();
            }
        }).RequireAuthorization();
    }
}
