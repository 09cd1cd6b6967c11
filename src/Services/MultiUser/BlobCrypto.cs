using System.Security.Cryptography;

namespace Torveto.Services.MultiUser;

/// <summary>
/// The device key that encrypts the account's blobs, held in memory while a session is open.
/// Across launches it is kept sealed from the cloud token (device_key.sealed in the local root,
/// under TokenCacheCrypto's key for that token), with the token itself in the keychain.
/// </summary>
public static class BlobCrypto
{
    private static byte[]? _key;
    private static readonly byte[] Aad = "lkt.device_key"u8.ToArray();
    private static string SealedPath => Path.Combine(SyncAppSettings.UserRoot(AuthService.LocalUserId), "device_key.sealed");

    public static bool DeviceKeyAvailable => _key != null;

    public static void Close()
    {
        if (_key != null) CryptographicOperations.ZeroMemory(_key);
        _key = null;
    }

    public static void ResetCloseableState() => Close();

    /// <summary>Opens the sealed device key with the token; false when there is none or it does not open.</summary>
    public static bool TryRestoreDevice(string? token)
    {
        if (token == null || !File.Exists(SealedPath)) return false;
        try { _key = Convert.FromBase64String(AesGcmFileStore.Decrypt(File.ReadAllText(SealedPath), TokenCacheCrypto.SealKey(token), Aad)); }
        catch (CryptographicException) { return false; }
        return true;
    }

    /// <summary>Hydrates the key from the token cache; a null token (logout) drops the cache.</summary>
    public static void RecoverFromCachedToken(string? token)
    {
        if (token != null) { TryRestoreDevice(token); return; }
        SyncToken.Store(null);
        File.Delete(SealedPath);
    }

    /// <summary>No server blob is kept for the key: a missing key is made fresh on this device.</summary>
    public static void RestoreDeviceKeyIfNeeded(string passwordHash) => _key ??= RandomNumberGenerator.GetBytes(32);

    public static void SealCurrentDeviceKeyFromToken(string? token)
    {
        if (token == null || _key == null) return;
        File.WriteAllText(SealedPath, AesGcmFileStore.Encrypt(Convert.ToBase64String(_key), TokenCacheCrypto.SealKey(token), Aad));
        SyncToken.Store(token);
    }
}
