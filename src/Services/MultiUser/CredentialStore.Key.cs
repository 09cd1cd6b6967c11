namespace Torveto.Services.MultiUser;

public static partial class CredentialStore
{
    /// <summary>Stores a fresh credential key and returns the key to encrypt with.</summary>
    private static byte[]? Protect(byte[] key) => throw new NotImplementedException("issue 7");
}
