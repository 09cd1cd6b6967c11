namespace Torveto.Services.MultiUser;

public static class AesGcmFileStore
{
    /// <summary>Associated data for auth_session.json.</summary>
    public static byte[] AadAuthSession => throw new NotImplementedException("issue 7");

    /// <summary>Encrypts text under the key and associated data; returns the cipher text.</summary>
    public static string Encrypt(string plaintext, byte[] key, byte[] aad) => throw new NotImplementedException("issue 7");
}
