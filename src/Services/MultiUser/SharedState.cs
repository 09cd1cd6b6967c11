namespace Torveto.Services.MultiUser;

/// <summary>
/// The tamper flag is a marker file in the device root; clearing local account data removes it.
/// </summary>
public static class SharedState
{
    private static string FlagPath => Path.Combine(SyncAppSettings.UserRoot(AuthService.LocalUserId), "keystore.flagged");

    /// <summary>True once the key store has been flagged as tampered with.</summary>
    public static bool Bruteforced => File.Exists(FlagPath);

    /// <summary>Flags the key store: an envelope under its key failed to authenticate.</summary>
    internal static void Flag() => File.WriteAllText(FlagPath, DateTime.UtcNow.ToString("o"));
}
