namespace Torveto.Services.MultiUser;

public static partial class CredentialStore
{
    /// <summary>Stores a fresh credential key and returns the key to encrypt with.</summary>
    private static byte[]? Protect(byte[] key)
    {
        if (_keyPath != null) File.WriteAllBytes(_keyPath, key);
        else KeyStore(key);
        return key;
    }
}
