/*
 * Persists a DesktopAuthSnapshot as AES-CBC-encrypted JSON in one file under the user's profile
 * folder and reads it back. SaveAsync writes a random 16-byte IV followed by the ciphertext to a
 * temporary file and then moves that file over the target. LoadAsync splits the same layout,
 * decrypts with the same derived key and deserializes the JSON. The key comes from the current
 * user and machine names, so a file written under a different pair will not load. Any read failure
 * is logged and reported as no snapshot.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace TelriRix.Desktop.Services;

/// <summary>
/// Encrypted auth snapshot on disk.
/// </summary>
public sealed class DesktopTokenStore
{
    /// <summary>
    /// Resolves to ~/.telririx/desktop-auth.bin; SaveAsync creates the folder if needed.
    /// </summary>
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        ".telririx",
        "desktop-auth.bin");

    private readonly ILogger<DesktopTokenStore> _logger;

    public DesktopTokenStore(ILogger<DesktopTokenStore> logger)
    {
        _logger = logger;
    }

    public async Task SaveAsync(DesktopAuthSnapshot snapshot, CancellationToken ct = default)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        var json = JsonSerializer.Serialize(snapshot);
        var plain = System.Text.Encoding.UTF8.GetBytes(json);
        var key = GetKey();
        // A fresh IV on each save makes identical snapshots encrypt differently; LoadAsync expects
        // the IV in the first 16 bytes.
        var iv = RandomNumberGenerator.GetBytes(16);
        using var aes = Aes.Create();
        aes.Key = key;
        aes.IV = iv;
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;
        using var encryptor = aes.CreateEncryptor();
        // PKCS7 pads the ciphertext up to the next multiple of 16 bytes, so 50 bytes of JSON
        // become 64 bytes and an 80-byte file.
        var encrypted = encryptor.TransformFinalBlock(plain, 0, plain.Length);
        var payload = new byte[iv.Length + encrypted.Length];
        Buffer.BlockCopy(iv, 0, payload, 0, iv.Length);
        Buffer.BlockCopy(encrypted, 0, payload, iv.Length, encrypted.Length);
        // Writing a .tmp sibling and then moving it with overwrite means an interrupted write
        // leaves the previous snapshot in place rather than a truncated file.
        var tempPath = FilePath + ".tmp";
        await File.WriteAllBytesAsync(tempPath, payload, ct);
        File.Move(tempPath, FilePath, overwrite: true);
        _logger.LogInformation(
            "auth_event={AuthEvent} store=legacy version={Version} path={Path}",
            "snapshot_write",
            snapshot.Version,
            FilePath);
    }

    public async Task<DesktopAuthSnapshot?> LoadAsync(CancellationToken ct = default)
    {
        if (!File.Exists(FilePath))
            return null;

        try
        {
            var payload = await File.ReadAllBytesAsync(FilePath, ct);
            // With 16 bytes or fewer there is no ciphertext after the IV, so the file is treated
            // as absent.
            if (payload.Length <= 16)
                return null;

            var iv = payload[..16];
            var encrypted = payload[16..];
            using var aes = Aes.Create();
            aes.Key = GetKey();
            aes.IV = iv;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            using var decryptor = aes.CreateDecryptor();
            var plain = decryptor.TransformFinalBlock(encrypted, 0, encrypted.Length);
            var result = JsonSerializer.Deserialize<DesktopAuthSnapshot>(System.Text.Encoding.UTF8.GetString(plain));
            if (result is null)
            {
                _logger.LogWarning(
                    "auth_event={AuthEvent} store=legacy reason=deserialize_null path={Path}",
                    "snapshot_corrupt",
                    FilePath);
                return null;
            }

            // A different version is only logged; the snapshot is still returned for callers to
            // judge.
            if (result.Version != 2)
            {
                _logger.LogWarning(
                    "auth_event={AuthEvent} store=legacy version={Version} expected={Expected} path={Path}",
                    "snapshot_version_mismatch",
                    result.Version,
                    2,
                    FilePath);
            }

            _logger.LogDebug(
                "auth_event={AuthEvent} store=legacy version={Version} path={Path}",
                "snapshot_read",
                result.Version,
                FilePath);
            return result;
        }
        catch (Exception ex)
        {
            // A wrong key, truncated data, invalid JSON and cancellation all arrive here as
            // exceptions and become null instead of propagating.
            _logger.LogWarning(
                ex,
                "auth_event={AuthEvent} store=legacy reason=decrypt_or_deserialize_failed path={Path}",
                "snapshot_corrupt",
                FilePath);
            return null;
        }
    }

    public Task ClearAsync()
    {
        if (File.Exists(FilePath))
            File.Delete(FilePath);

        return Task.CompletedTask;
    }

    public bool HasStoredSnapshot() => File.Exists(FilePath);

    private static byte[] GetKey()
    {
        // SHA-256 of the seed gives exactly 32 bytes, which selects AES-256; the same user and
        // machine always reproduce the same key.
        var seed = Environment.UserName + "|" + Environment.MachineName + "|TelriRixDesktopAuth";
        return SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(seed));
    }
}
