namespace Torveto.Services.MultiUser;

/// <summary>
/// The credential key in the non-extractable key store.
/// </summary>
public static class ProtectedKey
{
    public static byte[]? Read() => throw new NotImplementedException("issue 7");

    public static void Write(byte[] key) => throw new NotImplementedException("issue 7");
}
