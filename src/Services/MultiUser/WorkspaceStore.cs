using Torveto.Models;

namespace Torveto.Services.MultiUser;

/// <summary>
/// The imported items of one account's workspace.
/// </summary>
public static class WorkspaceStore
{
    public static List<ImportedItem> ListItems(string userId) => throw new NotImplementedException("issue 7");

    public static void WriteItems(string userId, List<ImportedItem> items) => throw new NotImplementedException("issue 7");
}
