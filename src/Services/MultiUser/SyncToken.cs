namespace Torveto.Services;

/// <summary>The cloud token kept in the keychain beside the sealed device key.</summary>
public static class SyncToken
{
    private const string Account = "sync_token";

    /// <summary>The stored sync token, or null when none can be read.</summary>
    public static string? LoadSafe() => IosKeychain.Get(Account);

    /// <summary>Stores the token; null deletes it.</summary>
    internal static void Store(string? token)
    {
        if (token == null) IosKeychain.Delete(Account);
        else IosKeychain.Set(Account, token);
    }
}
