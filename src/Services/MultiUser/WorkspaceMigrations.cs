using Torveto.Services.MultiUser;

namespace Torveto.Services;

/// <summary>
/// One-time workspace migrations for a signed-in cloud account.
/// </summary>
public static class WorkspaceMigrations
{
    /// <summary>
    /// Moves the local (signed-out) workspace's items onto the signed-in account, then empties it,
    /// so a later run moves nothing.
    /// </summary>
    public static void Run()
    {
        if (!AuthService.IsCloudLogin) return;
        var uid = AuthService.CurrentUserId!;
        var local = WorkspaceStore.ListItems(AuthService.LocalUserId);
        if (local.Count == 0) return;
        var items = WorkspaceStore.ListItems(uid);
        items.AddRange(local);
        WorkspaceStore.WriteItems(uid, items);
        WorkspaceStore.WriteItems(AuthService.LocalUserId, []);
    }
}
