namespace Torveto.Services.MultiUser;

/// <summary>
/// Each account's files live under DataDir/users/&lt;id&gt;; the local root also holds the
/// device's identity data (session file, users.enc, the sealed device key).
/// </summary>
public static class SyncAppSettings
{
    /// <summary>The data root of one account.</summary>
    public static string UserRoot(string userId) =>
        Directory.CreateDirectory(Path.Combine(AuthService.DataDir, "users", userId)).FullName;

    /// <summary>Deletes the local account's identity data.</summary>
    public static void NukeLocalIdentityData() => Directory.Delete(UserRoot(AuthService.LocalUserId), true);
}
