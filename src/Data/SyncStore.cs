using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Data.Sqlite;
using Torveto.Models;

namespace Torveto.Data;

/// <summary>
/// Low-level CRUD/KV layer over the Sync-v1 bookkeeping tables in SQLite:
/// `sync_meta`, `sync_cursor`, `synced_ack_file`, `sync_tombstone`.
/// </summary>
public sealed partial class SyncStore
{
    private string? _scopeUser;
    public string? ScopeUserId { set => _scopeUser = value; }
    private string Uid => Storage.UserRemoteScope.Of(_scopeUser, Sync.TorvetoDataPaths.Current);

    /// <summary>
    /// Must match the kinds seeded into sync_cursor by Db.
    /// </summary>
    public static readonly string[] CursorKinds = { "item", "note", "todo", "meeting" };

    /// <summary>
    /// Takes the database file (or its directory); see Db.EnsureInitialized.
    /// </summary>
    public SyncStore(string dbPath) => Db.EnsureInitialized(dbPath);

    internal SyncStore() { }

    /// <summary>The user_id this store works under when no scope user is set.</summary>
    public static string WorkspaceId => Storage.UserRemoteScope.Of(null, Sync.TorvetoDataPaths.Current);

    private SqliteConnection? _db;

    /// <summary>The store's one open connection to the same database, made on first use.</summary>
    public SqliteConnection AcquireDb() => _db ??= Db.Open();

    /// <summary>A store over the same tables, scoped to ownerId.</summary>
    private SyncStore For(string ownerId) => new() { ScopeUserId = ownerId };

    private static string Iso(DateTime utc) =>
        (utc.Kind == DateTimeKind.Local ? utc.ToUniversalTime() : utc).ToString(Db.IsoFormat, CultureInfo.InvariantCulture);

    // ------------------------------------------------------------------
    // items (the rows themselves are ItemRepository's)
    // ------------------------------------------------------------------

    /// <summary>
    /// The row is already written; publishing it under ownerId means no remote delete is owed for
    /// it any longer, so its tombstone goes.
    /// </summary>
    public void UpsertItem(Item item, string ownerId) => For(ownerId).ClearTombstones(new[] { item.Id! });

    /// <summary>Records under ownerId that the server still has to delete this item.</summary>
    public void DeleteItem(string id, string ownerId) => For(ownerId).AddTombstone(id, DateTime.UtcNow);

    // ------------------------------------------------------------------
    // sync_meta
    // ------------------------------------------------------------------

    public void SetMeta(string key, string value)
    {
        using var con = Db.Open();
        // The conflict key decides what OR REPLACE overwrites, so one value per user and key.
        const string sql = "INSERT OR REPLACE INTO sync_meta(user_id, key, value) VALUES(@u, @k, @v)";
        using var cmd = new SqliteCommand(sql, con);
        cmd.Parameters.AddWithValue("@u", Uid);
        cmd.Parameters.AddWithValue("@k", key);
        cmd.Parameters.AddWithValue("@v", value);
        cmd.ExecuteNonQuery();
    }

    /// <summary>The sync_meta value for key, or null.</summary>
    public string? GetSetting(string key)
    {
        using var con = Db.Open();
        const string sql = "SELECT value FROM sync_meta WHERE user_id = @u AND key = @k";
        using var cmd = new SqliteCommand(sql, con);
        cmd.Parameters.AddWithValue("@u", Uid);
        cmd.Parameters.AddWithValue("@k", key);
        return cmd.ExecuteScalar() as string;
    }

    public void DeleteMeta(string key)
    {
        using var con = Db.Open();
        const string sql = "DELETE FROM sync_meta WHERE user_id = @u AND key = @k";
        using var cmd = new SqliteCommand(sql, con);
        cmd.Parameters.AddWithValue("@u", Uid);
        cmd.Parameters.AddWithValue("@k", key);
        cmd.ExecuteNonQuery();
    }

    // ------------------------------------------------------------------
    // sync_cursor (per-kind pull cursor + push watermark)
    // ------------------------------------------------------------------

    public void SetSeqCursor(string kind, long seq)
    {
        using var con = Db.Open();
        // Only seq changes on conflict; an existing push_ts is kept.
        const string sql = @"INSERT INTO sync_cursor(user_id, kind, seq, push_ts) VALUES(@u, @k, @s, NULL)
ON CONFLICT(user_id, kind) DO UPDATE SET seq = excluded.seq";
        using var cmd = new SqliteCommand(sql, con);
        cmd.Parameters.AddWithValue("@u", Uid);
        cmd.Parameters.AddWithValue("@k", kind);
        cmd.Parameters.AddWithValue("@s", seq);
        cmd.ExecuteNonQuery();
    }

    public void SetPushTs(string kind, DateTime utc)
    {
        using var con = Db.Open();
        // A new row starts at seq 0; an existing row keeps its seq.
        const string sql = @"INSERT INTO sync_cursor(user_id, kind, seq, push_ts) VALUES(@u, @k, 0, @ts)
ON CONFLICT(user_id, kind) DO UPDATE SET push_ts = excluded.push_ts";
        using var cmd = new SqliteCommand(sql, con);
        cmd.Parameters.AddWithValue("@u", Uid);
        cmd.Parameters.AddWithValue("@k", kind);
        cmd.Parameters.AddWithValue("@ts", Iso(utc));
        cmd.ExecuteNonQuery();
    }

    public void ResetCursors()
    {
        using var con = Db.Open();
        // Only resets rows that exist for this user; missing kinds are not created.
        const string sql = "UPDATE sync_cursor SET seq = 0, push_ts = NULL WHERE user_id = @u";
        using var cmd = new SqliteCommand(sql, con);
        cmd.Parameters.AddWithValue("@u", Uid);
        cmd.ExecuteNonQuery();
    }

    // ------------------------------------------------------------------
    // sync_meta.since (ISO key used to anchor a new server's seq space)
    // ------------------------------------------------------------------

    public void SetSince(DateTime utc)  => SetMeta("since", Iso(utc));
    public void ResetSince()            => DeleteMeta("since");

    // ------------------------------------------------------------------
    // synced_ack_file (ReminderAck uploader already-sent watermark)
    // ------------------------------------------------------------------

    public void MarkFileSent(string fileId, DateTime updatedAtUtc)
    {
        using var con = Db.Open();
        const string sql = @"INSERT INTO synced_ack_file(user_id, file_id, updated_at) VALUES(@u, @f, @t)
ON CONFLICT(user_id, file_id) DO UPDATE SET updated_at = excluded.updated_at";
        using var cmd = new SqliteCommand(sql, con);
        cmd.Parameters.AddWithValue("@u", Uid);
        cmd.Parameters.AddWithValue("@f", fileId);
        cmd.Parameters.AddWithValue("@t", Iso(updatedAtUtc));
        cmd.ExecuteNonQuery();
    }

    // ------------------------------------------------------------------
    // sync_tombstone (item ids owed a remote delete)
    // ------------------------------------------------------------------

    public void AddTombstone(string itemId, DateTime deletedAtUtc)
    {
        using var con = Db.Open();
        const string sql = @"INSERT INTO sync_tombstone(user_id, item_id, deleted_at) VALUES(@u, @i, @t)
ON CONFLICT(user_id, item_id) DO UPDATE SET deleted_at = excluded.deleted_at";
        using var cmd = new SqliteCommand(sql, con);
        cmd.Parameters.AddWithValue("@u", Uid);
        cmd.Parameters.AddWithValue("@i", itemId);
        cmd.Parameters.AddWithValue("@t", Iso(deletedAtUtc));
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// One prepared command is reused, with a separate statement per id; there is no transaction,
    /// so a failure partway leaves the earlier deletes done. An empty list does nothing.
    /// </summary>
    public void ClearTombstones(IEnumerable<string> ids)
    {
        using var con = Db.Open();
        const string sql = "DELETE FROM sync_tombstone WHERE user_id = @u AND item_id = @id";
        using var cmd = new SqliteCommand(sql, con);
        cmd.Parameters.AddWithValue("@u", Uid);
        var p = cmd.Parameters.Add("@id", SqliteType.Text);
        foreach (var id in ids)
        {
            p.Value = id;
            cmd.ExecuteNonQuery();
        }
    }
}
