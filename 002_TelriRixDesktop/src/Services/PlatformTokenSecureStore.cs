/*
 * Keeps one desktop sign-in snapshot in a file under the user's profile, serialized as JSON and
 * encrypted with AES-CBC under a key hashed from the user name, the machine name and a fixed text.
 * Save, Load and Clear all act on that single path. Load turns a missing, too short, undecryptable
 * or unparsable file into null rather than an exception.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TelriRix.Application.Interfaces;

namespace TelriRix.Desktop.Services;

public sealed class PlatformTokenSecureStore : ITokenSecureStore
{
    private readonly ILogger<PlatformTokenSecureStore> _logger;
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        ".telririx",
        "desktop-auth-secure.bin");

    public PlatformTokenSecureStore(ILogger<PlatformTokenSecureStore> logger)
    {
        _logger = logger;
    }

    public async Task SaveAsync(DesktopAuthSnapshot snapshot, CancellationToken ct = default)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        var plainBytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(snapshot));
        var encrypted = Protect(plainBytes);
        // Writing to a .tmp sibling and then moving it over the target replaces the file in one
        // step, so a failed write leaves the previous snapshot in place.
        var tempPath = FilePath + ".tmp";
        await File.WriteAllBytesAsync(tempPath, encrypted, ct);
        File.Move(tempPath, FilePath, overwrite: true);

        _logger.LogInformation("auth_event={AuthEvent} store=secure version={Version} path={Path}",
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
            var encrypted = await File.ReadAllBytesAsync(FilePath, ct);
            var plainBytes = Unprotect(encrypted);
            if (plainBytes == null || plainBytes.Length == 0)
                return null;

            var snapshot = JsonSerializer.Deserialize<DesktopAuthSnapshot>(Encoding.UTF8.GetString(plainBytes));
            if (snapshot == null)
            {
                _logger.LogWarning("auth_event={AuthEvent} store=secure reason=deserialize_null path={Path}",
                    "snapshot_corrupt",
                    FilePath);
                return null;
            }
            // A version other than 2 is only logged; the snapshot is still returned for the caller
            // to handle.
            if (snapshot.Version != 2)
            {
                _logger.LogWarning("auth_event={AuthEvent} store=secure version={Version} expected={Expected} path={Path}",
                    "snapshot_version_mismatch",
                    snapshot.Version,
                    2,
                    FilePath);
            }

            _logger.LogDebug("auth_event={AuthEvent} store=secure version={Version} path={Path}",
                "snapshot_read",
                snapshot.Version,
                FilePath);
            return snapshot;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "auth_event={AuthEvent} store=secure reason=decrypt_or_deserialize_failed path={Path}",
                "snapshot_corrupt",
                FilePath);
            return null;
        }
    }

    public Task ClearAsync(CancellationToken ct = default)
    {
        if (File.Exists(FilePath))
            File.Delete(FilePath);
        return Task.CompletedTask;
    }

    public bool HasStoredSnapshot() => File.Exists(FilePath);

    /// <summary>
    /// Output is the random 16-byte IV followed by the ciphertext, and a fresh IV on each save
    /// makes identical snapshots encrypt differently. PKCS7 pads to 16-byte blocks, so 40 plain
    /// bytes give 48 cipher bytes and a 64-byte file.
    /// </summary>
    private static byte[] Protect(byte[] plain)
    {
        var key = GetFallbackKey();
        var iv = RandomNumberGenerator.GetBytes(16);
        using var aes = Aes.Create();
        aes.Key = key;
        aes.IV = iv;
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;
        using var enc = aes.CreateEncryptor();
        var cipher = enc.TransformFinalBlock(plain, 0, plain.Length);
        var output = new byte[iv.Length + cipher.Length];
        Buffer.BlockCopy(iv, 0, output, 0, iv.Length);
        Buffer.BlockCopy(cipher, 0, output, iv.Length, cipher.Length);
        return output;
    }

    private static byte[]? Unprotect(byte[] payload)
    {
        // At 16 bytes or fewer there is no ciphertext after the IV, so nothing is decrypted. A
        // file written under another user or machine name gets a different key and usually fails
        // here or in JSON parsing, and LoadAsync catches both.
        if (payload.Length <= 16) return null;
        var iv = payload[..16];
        var data = payload[16..];
        using var aes = Aes.Create();
        aes.Key = GetFallbackKey();
        aes.IV = iv;
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;
        using var dec = aes.CreateDecryptor();
        return dec.TransformFinalBlock(data, 0, data.Length);
    }

    /// <summary>
    /// SHA-256 yields 32 bytes, which gives AES a 256-bit key. The key changes whenever the user
    /// name or machine name changes.
    /// </summary>
    private static byte[] GetFallbackKey()
    {
        var raw = $"{Environment.UserName}|{Environment.MachineName}|TelriRixDesktopAuthFallback";
        return SHA256.HashData(Encoding.UTF8.GetBytes(raw));
    }
}
