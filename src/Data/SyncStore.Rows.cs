using System.Globalization;
using Microsoft.Data.Sqlite;
using Torveto.Models;

namespace Torveto.Data;

/// <summary>
/// The rows SyncService gathers and applies: what changed since a push watermark in item, chats,
/// file and item_relation, the outstanding tombstones, and the writes for rows the server sends.
/// </summary>
public sealed partial class SyncStore
{
    /// <summary>The pull cursor and push watermark of kind; 0 and MinValue before the first sync.</summary>
    public (long Seq, DateTime PushTs) GetCursor(string kind) =>
        Read("SELECT seq, push_ts FROM sync_cursor WHERE user_id = @u AND kind = @k",
            r => (r.GetInt64(0), r.IsDBNull(1) ? DateTime.MinValue : Utc(r.GetString(1))), ("@k", kind))
        .DefaultIfEmpty((0, DateTime.MinValue)).First();

    public List<(string Id, DateTime DeletedAt)> Tombstones() =>
        Read("SELECT item_id, deleted_at FROM sync_tombstone WHERE user_id = @u", r => (r.GetString(0), Utc(r.GetString(1))));

    /// <summary>
    /// Items written at or after since. created_at and updated_at are stored in two text forms, so
    /// they are compared through julianday (millisecond precision, hence "at or after").
    /// </summary>
    public List<string> ItemIdsSince(DateTime since) =>
        Read(@"SELECT id FROM item WHERE user_id = @u AND julianday(COALESCE(updated_at, created_at)) >= julianday(@s)
ORDER BY julianday(COALESCE(updated_at, created_at))", r => r.GetString(0), ("@s", Iso(since)));

    /// <summary>What Insert/Update leave out for an item from the server: done, and its own updated_at.</summary>
    public void StampItem(string id, bool done, DateTime updatedAt) =>
        Exec("UPDATE item SET done = @d, updated_at = @t WHERE user_id = @u AND id = @id",
            ("@d", done ? 1 : 0), ("@t", Iso(updatedAt)), ("@id", id));

    /// <summary>Chat messages (chats, created_at in Unix seconds) from since's second on.</summary>
    public List<ChatRow> ChatSince(DateTime since) =>
        Read("SELECT id, role, content, created_at, question FROM chats WHERE created_at >= @s ORDER BY created_at, rowid", r =>
        {
            var at = DateTimeOffset.FromUnixTimeSeconds(r.GetInt64(3)).UtcDateTime;
            return new ChatRow
            {
                Id = r.GetString(0), Role = r.GetString(1), Content = r.GetString(2), CreatedAt = at, UpdatedAt = at,
                ClientMsg = r.IsDBNull(4) ? null : r.GetString(4),
            };
        }, ("@s", new DateTimeOffset(DateTime.SpecifyKind(since, DateTimeKind.Utc)).ToUnixTimeSeconds()));

    public void WriteChat(ChatRow c)
    {
        if (c.Deleted) Exec("DELETE FROM chats WHERE id = @id", ("@id", c.Id));
        else Exec(@"INSERT INTO chats(id, role, content, created_at, question) VALUES(@id, @r, @c, @t, @q)
ON CONFLICT(id) DO UPDATE SET role = excluded.role, content = excluded.content, created_at = excluded.created_at, question = excluded.question",
            ("@id", c.Id), ("@r", c.Role), ("@c", c.Content), ("@q", c.ClientMsg),
            ("@t", new DateTimeOffset(DateTime.SpecifyKind(c.CreatedAt, DateTimeKind.Utc)).ToUnixTimeSeconds()));
    }

    /// <summary>File rows created after since (created_at in Db.IsoFormat), each with its stored file name.</summary>
    public List<(FileRow Row, string Stored)> FilesSince(DateTime since) =>
        Read(@"SELECT id, original_filename, stored_filename, mime, size, created_at FROM file
WHERE user_id = @u AND created_at > @s ORDER BY created_at, id", r =>
        {
            var name = r.GetString(1);
            var at = Utc(r.GetString(5));
            return (new FileRow
            {
                Id = r.GetString(0), Name = name, Mime = r.IsDBNull(3) ? null : r.GetString(3), Size = r.GetInt64(4),
                Ext = Path.GetExtension(name).TrimStart('.'), CreatedAt = at, UpdatedAt = at,
            }, r.GetString(2));
        }, ("@s", Iso(since)));

    /// <summary>Deletes the file row and gives its stored file name (null when there was no row).</summary>
    public string? DeleteFile(string id)
    {
        var stored = Read("SELECT stored_filename FROM file WHERE user_id = @u AND id = @id", r => r.GetString(0), ("@id", id)).FirstOrDefault();
        Exec("DELETE FROM file WHERE user_id = @u AND id = @id", ("@id", id));
        return stored;
    }

    public void InsertFile(FileRow f, string stored) =>
        Exec(@"INSERT INTO file(user_id, id, original_filename, stored_filename, mime, size, created_at)
VALUES(@u, @id, @n, @st, @m, @sz, @c)", ("@id", f.Id), ("@n", f.Name), ("@st", stored), ("@m", f.Mime), ("@sz", f.Size), ("@c", Iso(f.CreatedAt)));

    /// <summary>Relations created after since (created_at in Db.IsoFormat).</summary>
    public List<RecordRelation> RelationsSince(DateTime since) =>
        Read(@"SELECT id, source_id, target_id, relation_type, created_at FROM item_relation
WHERE user_id = @u AND created_at > @s ORDER BY created_at, id", r => new RecordRelation
        {
            Id = r.GetString(0), FromRecordId = r.GetString(1), ToRecordId = r.GetString(2), Kind = r.GetString(3),
            CreatedAt = Utc(r.GetString(4)), UpdatedAt = Utc(r.GetString(4)),
        }, ("@s", Iso(since)));

    public void WriteRelation(RecordRelation rel)
    {
        if (rel.Deleted) Exec("DELETE FROM item_relation WHERE user_id = @u AND id = @id", ("@id", rel.Id));
        else Exec(@"INSERT INTO item_relation(user_id, id, source_id, target_id, relation_type, created_at) VALUES(@u, @id, @f, @t, @k, @c)
ON CONFLICT(user_id, id) DO UPDATE SET source_id = excluded.source_id, target_id = excluded.target_id,
  relation_type = excluded.relation_type, created_at = excluded.created_at",
            ("@id", rel.Id), ("@f", rel.FromRecordId), ("@t", rel.ToRecordId), ("@k", rel.Kind), ("@c", Iso(rel.CreatedAt)));
    }

    private static DateTime Utc(string s) =>
        DateTime.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);

    /// <summary>Every statement here is scoped by @u (this store's user); unused parameters are ignored.</summary>
    private SqliteCommand Command(SqliteConnection con, string sql, (string Name, object? Value)[] args)
    {
        var cmd = new SqliteCommand(sql, con);
        cmd.Parameters.AddWithValue("@u", Uid);
        foreach (var (name, value) in args) cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return cmd;
    }

    private List<T> Read<T>(string sql, Func<SqliteDataReader, T> map, params (string, object?)[] args)
    {
        using var con = Db.Open();
        using var cmd = Command(con, sql, args);
        using var r = cmd.ExecuteReader();
        var list = new List<T>();
        while (r.Read()) list.Add(map(r));
        return list;
    }

    private void Exec(string sql, params (string, object?)[] args)
    {
        using var con = Db.Open();
        using var cmd = Command(con, sql, args);
        cmd.ExecuteNonQuery();
    }
}
