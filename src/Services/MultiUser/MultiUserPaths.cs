using System.Security.Cryptography;

namespace Torveto.Services.MultiUser;

public static partial class MultiUserPaths
{
    /// <summary>
    /// Files written as an authenticated (AES-GCM) envelope; a file written under another AAD
    /// or changed on disk fails to read. The file is a prefix and the cipher text, under a
    /// key kept in the keychain.
    /// </summary>
    public static class AuthenticatedEnvelope
    {
        private const string Prefix = "LKTENV1:";

        /// <summary>A file that does not authenticate flags the key store, then throws.</summary>
        public static string ReadPrefixed(string path, byte[] aad)
        {
            var text = File.ReadAllText(path);
            if (!text.StartsWith(Prefix)) throw new InvalidDataException("not an envelope: " + path);
            try { return AesGcmFileStore.Decrypt(text[Prefix.Length..], ProtectedKey.Named("envelope_key"), aad); }
            catch (CryptographicException) { SharedState.Flag(); throw; }
        }

        public static void WritePrefixed(string path, string content, byte[] aad) =>
            File.WriteAllText(path, Prefix + AesGcmFileStore.Encrypt(content, ProtectedKey.Named("envelope_key"), aad));
    }
}
