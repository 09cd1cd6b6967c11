using Torveto.Data.Sync;

namespace Torveto.Data.Storage;

/// <summary>
/// The user_id that the repositories scope their rows by.
/// </summary>
public static class UserRemoteScope
{
    /// <summary>
    /// The scope user when one is set, else the user of the current data paths, else "" (the
    /// user_id that migrated rows and the column defaults carry). The local user has no remote
    /// scope, so "local" (AuthService.LocalUserId) maps to "" as well.
    /// </summary>
    public static string Of(string? scopeUser, TorvetoDataPaths? paths)
    {
        var user = string.IsNullOrEmpty(scopeUser) ? paths?.UserId : scopeUser;
        return string.IsNullOrEmpty(user) || user == "local" ? "" : user;
    }
}
