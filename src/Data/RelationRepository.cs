using Microsoft.Data.Sqlite;

namespace Torveto.Data;

public class RelationRepository
{
    private string? _scopeUser;
    public string? ScopeUserId { set => _scopeUser = value; }
    private string Uid => Storage.UserRemoteScope.Of(_scopeUser, Sync.TorvetoDataPaths.Current);

    /// <summary>
    /// Holds an id and a count.
    /// </summary>
    public sealed record MetaItem(string Id, int Count);
}
