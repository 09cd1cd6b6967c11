using System.Text.Json;
using Torveto.Models;

namespace Torveto.Services.MultiUser;

/// <summary>
/// The imported items of one account's workspace, kept as workspace.json in the account's root.
/// </summary>
public static class WorkspaceStore
{
    private static string PathOf(string userId) => Path.Combine(SyncAppSettings.UserRoot(userId), "workspace.json");

    public static List<ImportedItem> ListItems(string userId) => File.Exists(PathOf(userId))
        ? JsonSerializer.Deserialize<List<ImportedItem>>(File.ReadAllText(PathOf(userId)))!
        : new();

    public static void WriteItems(string userId, List<ImportedItem> items) =>
        File.WriteAllText(PathOf(userId), JsonSerializer.Serialize(items));
}
