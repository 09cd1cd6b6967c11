using System.Security.Cryptography;
using System.Text;

namespace Torveto.Services.MultiUser;

/// <summary>
/// AES-GCM over text: the cipher text is base64 of nonce (12) | tag (16) | encrypted bytes.
/// </summary>
public static class AesGcmFileStore
{
    /// <summary>Associated data for auth_session.json.</summary>
    public static byte[] AadAuthSession => "lkt.auth_session"u8.ToArray();

    /// <summary>Encrypts text under the key and associated data; returns the cipher text.</summary>
    public static string Encrypt(string plaintext, byte[] key, byte[] aad)
    {
        var plain = Encoding.UTF8.GetBytes(plaintext);
        var blob = new byte[28 + plain.Length];
        RandomNumberGenerator.Fill(blob.AsSpan(0, 12));
        using var gcm = new AesGcm(key, 16);
        gcm.Encrypt(blob.AsSpan(0, 12), plain, blob.AsSpan(28), blob.AsSpan(12, 16), aad);
        return Convert.ToBase64String(blob);
    }

    /// <summary>Reverses Encrypt; a changed cipher text, key or associated data throws.</summary>
    public static string Decrypt(string cipher, byte[] key, byte[] aad)
    {
        var blob = Convert.FromBase64String(cipher);
        var plain = new byte[blob.Length - 28];
        using var gcm = new AesGcm(key, 16);
        gcm.Decrypt(blob.AsSpan(0, 12), blob.AsSpan(28), blob.AsSpan(12, 16), plain, aad);
        return Encoding.UTF8.GetString(plain);
    }
}
