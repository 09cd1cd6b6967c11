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
    public void SetKv(string key, string value)
    {
        using var con = Db.Open();
        const string sql = @"INSERT INTO sync_meta(user_id, key, value) VALUES(@u, @k, @v)
ON CONFLICT(user_id, key) DO UPDATE SET value = excluded.value";
        using var cmd = new SqliteCommand(sql, con);
        cmd.Parameters.AddWithValue("@u", Uid);
        cmd.Parameters.AddWithValue("@k", key);
        cmd.Parameters.AddWithValue("@v", value);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Holds an id and a count.
    /// </summary>
    public sealed record MetaItem(string Id, int Count);
}
