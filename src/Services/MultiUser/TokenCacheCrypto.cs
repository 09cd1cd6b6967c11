using System.Security.Cryptography;
using System.Text;

namespace Torveto.Services.MultiUser;

/// <summary>
/// Derives the key that seals the device key from a token: HMAC-SHA256 of the token under a
/// keychain key, so the sealed file opens only with both.
/// </summary>
public static class TokenCacheCrypto
{
    private static byte[]? _key;

    internal static byte[] SealKey(string token) =>
        HMACSHA256.HashData(_key ??= ProtectedKey.Named("token_cache_key"), Encoding.UTF8.GetBytes(token));

    /// <summary>Drops the in-memory HMAC key; the cached cipher text stays on disk.</summary>
    public static void Close() => _key = null;
}
