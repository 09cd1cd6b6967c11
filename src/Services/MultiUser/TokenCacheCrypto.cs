namespace Torveto.Services.MultiUser;

public static class TokenCacheCrypto
{
    /// <summary>Drops the in-memory HMAC key; the cached cipher text stays on disk.</summary>
    public static void Close() => throw new NotImplementedException("issue 7");
}
