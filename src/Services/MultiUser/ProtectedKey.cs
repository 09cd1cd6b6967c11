using System.Security.Cryptography;

namespace Torveto.Services.MultiUser;

/// <summary>
/// The credential key in the non-extractable key store (the iOS keychain), and the app's other
/// named keys beside it.
/// </summary>
public static class ProtectedKey
{
    private const string Account = "credential_key";

    public static byte[]? Read() => Load(Account);

    public static void Write(byte[] key) => Store(Account, key);

    /// <summary>A named 32-byte key, made and stored on first use.</summary>
    internal static byte[] Named(string account) => Load(account) ?? Store(account, RandomNumberGenerator.GetBytes(32));

    private static byte[]? Load(string account) =>
        IosKeychain.Get(account) is { Length: > 0 } v ? Convert.FromBase64String(v) : null;

    private static byte[] Store(string account, byte[] key)
    {
        if (IosKeychain.Set(account, Convert.ToBase64String(key)) is { } error)
            throw new CryptographicException($"keychain set failed: {error.Code}");
        return key;
    }
}
