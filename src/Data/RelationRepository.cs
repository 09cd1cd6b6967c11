using Microsoft.Data.Sqlite;

namespace Torveto.Data;

public class RelationRepository
{
    private string? _scopeUser;
    public string? ScopeUserId { set => _scopeUser = value; }
    private string Uid => Storage.UserRemoteScope.Of(_scopeUser, Sync.TorvetoDataPaths.Current);

    /// <summary>
    /// Stores value under key for this user, in sync_meta (the same key-value table SyncStore
    /// reads with GetSetting).
    /// </summary>
    public void SetKv(string key, string value) => new SyncStore { ScopeUserId = _scopeUser }.SetMeta(key, value);

    /// <summary>
    /// Holds an id and a count.
    /// </summary>
    public sealed record MetaItem(string Id, int Count);
}
