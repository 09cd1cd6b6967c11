/*
 * Reads and writes one user's rows of the item table: every statement filters or fills user_id
 * with Uid. Uid is worked out again on each access from the scope user and the current data paths.
 * Each method opens and disposes its own connection through Db.Open, which relies on the
 * constructor's Db.EnsureInitialized call having set up the schema. Reads go through Query, which
 * maps columns onto an Item. The inserts and Update share Bind for their common parameters. The
 * single-row updates stamp updated_at with Timestamp.Now(), while UpsertBySource copies the
 * incoming created_at into it.
 */
using System.Globalization;
using System.Text.Json;
using Torveto.Models;
using Microsoft.Data.Sqlite;

namespace Torveto.Data;

public class ItemRepository
{
    /// <summary>
    /// Null until ScopeUserId is set; only Uid reads it.
    /// </summary>
    private string? _scopeUser;
    public string? ScopeUserId { set => _scopeUser = value; }
    /// <summary>
    /// Recomputed on every read rather than cached, so a new ScopeUserId or data path takes effect
    /// on the next statement.
    /// </summary>
    private string Uid => Storage.UserRemoteScope.Of(_scopeUser, Sync.TorvetoDataPaths.Current);
    public const string TodoFilter = "待办";

    /// <summary>
    /// Takes the database file (or its directory); see Db.EnsureInitialized.
    /// </summary>
    public ItemRepository(string dbPath) => Db.EnsureInitialized(dbPath);

    /// <summary>This user's item with the given id, or null.</summary>
    public Item? Get(string id) => Query(" AND id = @id", cmd => cmd.Parameters.AddWithValue("@id", id)).FirstOrDefault();

    /// <summary>All of this user's items, oldest first.</summary>
    public List<Item> All() => Query(" ORDER BY created_at", _ => { });

    private List<Item> Query(string tail, Action<SqliteCommand> bind)
    {
        using var con = Db.Open();
        using var cmd = new SqliteCommand(@"
SELECT id, content, type, burn_after_reading, reminded_at, created_at, source_hash, title, tags, meta,
       index_status, index_error, path, updated_at, done
FROM item WHERE user_id = @uid" + tail + ";", con);
        cmd.Parameters.AddWithValue("@uid", Uid);
        bind(cmd);
        using var r = cmd.ExecuteReader();
        var items = new List<Item>();
        while (r.Read())
        {
            // The Item starts from the meta JSON (null when the column is NULL); the column values
            // assigned after it take precedence for the same properties.
            var item = Item.FromMetaJson(r.IsDBNull(9) ? null : r.GetString(9));
            item.UserId = Uid;
            item.Id = r.GetString(0);
            item.Content = r.GetString(1);
            item.Type = r.GetString(2);
            item.BurnAfterReading = r.GetInt64(3) != 0;
            item.RemindedAt = r.IsDBNull(4) ? null : ParseTime(r.GetString(4));
            item.CreatedAt = ParseTime(r.GetString(5));
            item.SourceHash = r.GetString(6);
            item.Title = r.IsDBNull(7) ? null : r.GetString(7);
            // tags is NOT NULL with default '[]', which gives an empty list; text that is not a
            // JSON string array makes JsonSerializer throw and aborts the whole read.
            item.Tags = JsonSerializer.Deserialize<List<string>>(r.GetString(8));
            item.IndexStatus = r.GetString(10);
            item.IndexError = r.IsDBNull(11) ? null : r.GetString(11);
            item.Path = r.IsDBNull(12) ? null : r.GetString(12);
            // Insert and the plain branch of UpsertBySource leave updated_at NULL, so those rows
            // report CreatedAt here.
            item.UpdatedAt = r.IsDBNull(13) ? item.CreatedAt : ParseTime(r.GetString(13));
            item.Done = r.GetInt64(14) != 0;
            items.Add(item);
        }
        return items;
    }

    /// <summary>Rewrites this user's row for item.Id (created_at stays) and bumps updated_at.</summary>
    public void Update(Item item)
    {
        using var con = Db.Open();
        using var cmd = new SqliteCommand(@"
UPDATE item SET content = @content, type = @type, burn_after_reading = @burn, reminded_at = @remindedAt,
                source_hash = @sh, title = @title, tags = @tags, meta = @meta, index_status = @is,
                index_error = @ie, path = @path, done = @done, updated_at = @updated
WHERE user_id = @uid AND id = @id;
", con);
        // Bind also adds @createdAt, which this statement never uses, so created_at keeps its
        // stored value; an id with no row for this user updates nothing and raises no error.
        Bind(cmd, item);
        cmd.Parameters.AddWithValue("@uid", Uid);
        // Bind leaves out @ie, @done and @updated because the insert statements lack those
        // columns; a null IndexError clears the stored error.
        cmd.Parameters.AddWithValue("@ie", item.IndexError is null ? DBNull.Value : item.IndexError);
        cmd.Parameters.AddWithValue("@done", item.Done ? 1 : 0);
        cmd.Parameters.AddWithValue("@updated", Timestamp.Now());
        cmd.ExecuteNonQuery();
    }

    public void Delete(string id)
    {
        using var con = Db.Open();
        // Only this user's row goes; a missing id deletes nothing. No tombstone is written here;
        // SyncStore.DeleteItem records one separately.
        using var cmd = new SqliteCommand("DELETE FROM item WHERE user_id = @uid AND id = @id;", con);
        cmd.Parameters.AddWithValue("@uid", Uid);
        cmd.Parameters.AddWithValue("@id", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Reads both the Db.IsoFormat text and the text SQLite parameters give a DateTime, as UTC.</summary>
    private static DateTime ParseTime(string s) =>
        DateTime.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);

    /// <summary>
    /// Upsert by Apple-side sourceHash (v1.4.18, v3 "update-in-place" fix). Unique on
    /// (user_id, source_hash): re-linking updates the SAME torveto id (external handles
    /// survive) and bumps updated_at (T34: pull "newest wins"). A different nonempty
    /// hash with the SAME path creates a new full entry and permanently supersedes
    /// the old id via item_relation supersedes.
    /// </summary>
    public void UpsertBySource(Item item)
    {
        // On conflict the title becomes the meta JSON's aiTitle, else its title; failing both, the
        // incoming title, unless it is NULL, empty or just the first 40 characters of content, in
        // which case the stored title stays.
        using var con = Db.Open();
        // With a nonempty SourceHash, the inserted id is the one already stored for this user and
        // hash, falling back to item.Id. A repeat import therefore collides on (user_id, id) and
        // updates the older row. Example: stored row A has hash h and incoming item B has hash h,
        // so VALUES gets id A, the conflict hits A, and B is never stored. type,
        // burn_after_reading, reminded_at and created_at keep their stored values, and a NULL
        // incoming path keeps the old one.
        var sql = !string.IsNullOrEmpty(item.SourceHash)
            ? """
            INSERT INTO item (user_id,id,content,type,burn_after_reading,reminded_at,created_at,source_hash,title,tags,meta,index_status,path)
            VALUES (@uid,COALESCE((SELECT id FROM item WHERE user_id = @uid AND source_hash = @sh LIMIT 1),@id),@content,@type,@burn,@remindedAt,@createdAt,@sh,@title,@tags,@meta,@is,@path)
            ON CONFLICT(user_id,id) DO UPDATE SET
              content = excluded.content, source_hash = excluded.source_hash,
              title = COALESCE(COALESCE(json_extract(excluded.meta,'$.aiTitle'),json_extract(excluded.meta,'$.title')),
                               CASE WHEN excluded.title IS NULL OR excluded.title = '' OR excluded.title = substr(excluded.content,1,40) THEN item.title ELSE excluded.title END),
              tags = excluded.tags, meta = excluded.meta, index_status = excluded.index_status, path = COALESCE(excluded.path, item.path), updated_at = excluded.created_at;
            """
            : """
            INSERT INTO item (user_id,id,content,type,burn_after_reading,reminded_at,created_at,source_hash,title,tags,meta,index_status,path)
            VALUES (@uid,@id,@content,@type,@burn,@remindedAt,@createdAt,@sh,@title,@tags,@meta,@is,@path)
            """;
        // An empty or null SourceHash takes the plain INSERT, which throws a SqliteException when
        // (user_id, id) already exists.
        using var cmd = new SqliteCommand(sql, con);
        Bind(cmd, item);
        cmd.Parameters.AddWithValue("@uid", Uid);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Local-creation INSERT — no ON CONFLICT; the PK (user_id, id) stays
    /// a hard guard against UUID replays. Callers mint ids via IdGen.Uuid().</summary>
    public void Insert(Item item)
    {
        // updated_at and done are left at their defaults, NULL and 0, so Query reads them back as
        // CreatedAt and false.
        using var con = Db.Open();
        using var cmd = new SqliteCommand("""
            INSERT INTO item (user_id,id,content,type,burn_after_reading,reminded_at,created_at,source_hash,title,tags,meta,index_status,path)
            VALUES (@uid,@id,@content,@type,@burn,@remindedAt,@createdAt,@sh,@title,@tags,@meta,@is,@path)
            """, con);
        Bind(cmd, item);
        cmd.Parameters.AddWithValue("@uid", Uid);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// A null SourceHash becomes '' to fit the NOT NULL column; other nulls become DBNull, so their
    /// columns are stored as NULL.
    /// </summary>
    private static void Bind(SqliteCommand cmd, Item item)
    {
        cmd.Parameters.AddWithValue("@id", item.Id);
        cmd.Parameters.AddWithValue("@content", item.Content);
        cmd.Parameters.AddWithValue("@type", item.Type);
        cmd.Parameters.AddWithValue("@burn", item.BurnAfterReading ? 1 : 0);
        cmd.Parameters.AddWithValue("@remindedAt", item.RemindedAt is null ? DBNull.Value : item.RemindedAt);
        cmd.Parameters.AddWithValue("@createdAt", item.CreatedAt);
        cmd.Parameters.AddWithValue("@sh", item.SourceHash ?? "");
        cmd.Parameters.AddWithValue("@title", item.Title is null ? DBNull.Value : item.Title);
        cmd.Parameters.AddWithValue("@tags", item.TagsToJson());
        cmd.Parameters.AddWithValue("@meta", item.MetaToJson() is null ? DBNull.Value : item.MetaToJson()!);
        cmd.Parameters.AddWithValue("@is", item.IndexStatus);
        cmd.Parameters.AddWithValue("@path", item.Path is null ? DBNull.Value : item.Path);
    }

    /// <summary>
    /// Writes only processing results (title, tags, meta, index status and error) plus updated_at;
    /// content, type, path and done stay as stored.
    /// </summary>
    public void UpdateProcessed(Item item)
    {
        using var con = Db.Open();
        using var cmd = new SqliteCommand(@"
UPDATE item SET title = @title, tags = @tags, meta = @meta,
                index_status = @is, index_error = @ie, updated_at = @updated
WHERE user_id = @uid AND id = @id;
", con);
        cmd.Parameters.AddWithValue("@uid", Uid);
        cmd.Parameters.AddWithValue("@id", item.Id);
        cmd.Parameters.AddWithValue("@title", item.Title is null ? DBNull.Value : item.Title);
        cmd.Parameters.AddWithValue("@tags", item.TagsToJson());
        cmd.Parameters.AddWithValue("@meta", item.MetaToJson() is null ? DBNull.Value : item.MetaToJson()!);
        cmd.Parameters.AddWithValue("@is", item.IndexStatus);
        cmd.Parameters.AddWithValue("@ie", item.IndexError is null ? DBNull.Value : item.IndexError);
        cmd.Parameters.AddWithValue("@updated", Timestamp.Now());
        cmd.ExecuteNonQuery();
    }

    /// <summary>Update a single column and bump updated_at — used by the Todo
    /// toggle (done) and similar small mutations, mirroring Item.swift.</summary>
    public void UpdateField(string id, string field, object? value)
    {
        using var con = Db.Open();
        // The column comes from a fixed list, so caller text never enters the SQL; an unknown
        // field throws ArgumentException before anything is written. A null value stores NULL.
        var sql = field switch
        {
            "done" => "UPDATE item SET done = @v, updated_at = @updated WHERE user_id = @uid AND id = @id;",
            "reminded_at" => "UPDATE item SET reminded_at = @v, updated_at = @updated WHERE user_id = @uid AND id = @id;",
            "title" => "UPDATE item SET title = @v, updated_at = @updated WHERE user_id = @uid AND id = @id;",
            _ => throw new ArgumentException($"unknown field: {field}")
        };
        using var cmd = new SqliteCommand(sql, con);
        cmd.Parameters.AddWithValue("@uid", Uid);
        cmd.Parameters.AddWithValue("@id", id);
        cmd.Parameters.AddWithValue("@v", value ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@updated", Timestamp.Now());
        cmd.ExecuteNonQuery();
    }

    public void UpdateIndexStatus(string id, string status, string? error = null)
    {
        using var con = Db.Open();
        // A null error clears index_error, so passing only a status wipes earlier error text.
        using var cmd = new SqliteCommand("UPDATE item SET index_status = @s, index_error = @e, updated_at = @updated WHERE user_id = @uid AND id = @id;", con);
        cmd.Parameters.AddWithValue("@uid", Uid);
        cmd.Parameters.AddWithValue("@id", id);
        cmd.Parameters.AddWithValue("@s", status);
        cmd.Parameters.AddWithValue("@e", error is null ? DBNull.Value : error);
        cmd.Parameters.AddWithValue("@updated", Timestamp.Now());
        cmd.ExecuteNonQuery();
    }

    /// <summary>Boot-time reset of in-flight statuses, scoped to this data dir.</summary>
    public void ResetStaleIndexing()
    {
        // Three separate statements with no transaction, run as item, file, meeting. This user's
        // items and files still 'indexing' and meetings still 'digesting' become 'stale', and
        // updated_at is left untouched.
        using var con = Db.Open();
        using var item = new SqliteCommand("UPDATE item SET index_status='stale' WHERE user_id = @uid AND index_status='indexing';", con);
        using var file = new SqliteCommand("UPDATE file SET index_status='stale' WHERE user_id = @uid AND index_status='indexing';", con);
        using var meeting = new SqliteCommand("UPDATE meeting SET ai_digest_status='stale' WHERE user_id = @uid AND ai_digest_status='digesting';", con);
        item.Parameters.AddWithValue("@uid", Uid);
        file.Parameters.AddWithValue("@uid", Uid);
        meeting.Parameters.AddWithValue("@uid", Uid);
        item.ExecuteNonQuery();
        file.ExecuteNonQuery();
        meeting.ExecuteNonQuery();
    }
}
