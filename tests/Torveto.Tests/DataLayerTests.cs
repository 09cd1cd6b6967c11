/*
 * Tests the SQLite data layer against temporary database files. Db.Initialize builds the current
 * schema (user_version 5, with user_id in every key listed in AssertCurrentLayout), is run twice
 * to show a rerun changes nothing, and migrates a version-0 file while keeping its rows and
 * rowids. ItemRepository and SyncStore are checked on upserts, per-user scoping, cursors,
 * tombstones and settings, and AppConfig.Load on defaults. Db is static, so the Scalar and Column
 * helpers read through Db.Open, and each test sets up its own database before calling them.
 */
using Microsoft.Data.Sqlite;
using Torveto.Data;
using Torveto.Models;
using Torveto.Services;
using Xunit;

namespace Torveto.Tests;

/// <summary>Db is static, so every test here runs alone, on its own temp directory.</summary>
[CollectionDefinition("Db", DisableParallelization = true)]
public sealed class DbCollection { }

/// <summary>
/// Joins the serial "Db" collection, so no other test that touches the static Db or App state runs
/// at the same time.
/// </summary>
[Collection("Db")]
public sealed class DataLayerTests
{
    /// <summary>
    /// A fresh directory per test, named with a 32-hex-digit GUID, so no test opens a database
    /// another test left behind.
    /// </summary>
    private static string NewDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "torveto-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// Returns the first column of the first row, or null when there are no rows; SQLite integers
    /// come back as long, which is why the tests compare against 5L, 7L and so on.
    /// </summary>
    private static object? Scalar(string sql)
    {
        using var con = Db.Open();
        using var cmd = new SqliteCommand(sql, con);
        return cmd.ExecuteScalar();
    }

    /// <summary>A command for sql on con, with args bound as @p0, @p1, …</summary>
    internal static SqliteCommand Command(SqliteConnection con, string sql, object[] args)
    {
        // The names @p0, @p1 follow the order of args; AddWithValue takes each parameter's type
        // from its value.
        var cmd = new SqliteCommand(sql, con);
        for (var i = 0; i < args.Length; i++) cmd.Parameters.AddWithValue("@p" + i, args[i]);
        return cmd;
    }

    /// <summary>The first column of sql's rows, with args bound as @p0, @p1, …</summary>
    private static List<string> Column(string sql, params object[] args)
    {
        using var con = Db.Open();
        using var cmd = Command(con, sql, args);
        using var r = cmd.ExecuteReader();
        var list = new List<string>();
        while (r.Read()) list.Add(Convert.ToString(r.GetValue(0))!);
        return list;
    }

    /// <summary>The keys the repositories' ON CONFLICT clauses and WHERE user_id filters need.</summary>
    private static void AssertCurrentLayout()
    {
        // Each table mapped to its primary key columns in key order; every key starts with
        // user_id, e.g. sync_cursor must read "user_id,kind".
        var keys = new Dictionary<string, string>
        {
            ["item"] = "user_id,id", ["note"] = "user_id,id", ["todo"] = "user_id,id", ["file"] = "user_id,id",
            ["item_relation"] = "user_id,id", ["meeting"] = "user_id,id", ["sync_meta"] = "user_id,key",
            ["sync_cursor"] = "user_id,kind", ["synced_ack_file"] = "user_id,file_id", ["sync_tombstone"] = "user_id,item_id",
        };
        foreach (var (table, key) in keys)
            Assert.Equal(key, string.Join(",", Column("SELECT name FROM pragma_table_info(@p0) WHERE pk > 0 ORDER BY pk;", table)));
        // These three columns exist in no version-0 table, so they show the added columns are
        // present after migration.
        Assert.Contains("updated_at", Column("SELECT name FROM pragma_table_info('item');"));
        Assert.Contains("done", Column("SELECT name FROM pragma_table_info('item');"));
        Assert.Contains("ai_digest_status", Column("SELECT name FROM pragma_table_info('meeting');"));
        // Only the first three columns of mems are fixed; any columns after them are not checked.
        Assert.Equal(new[] { "id", "cat", "note" }, Column("SELECT name FROM pragma_table_info('mems');").Take(3));
        // The chats columns must match exactly, in this order.
        Assert.Equal(new[] { "id", "role", "content", "created_at", "question" }, Column("SELECT name FROM pragma_table_info('chats');"));
        // The schema version a fully initialised file carries; the version-0 script never sets it.
        Assert.Equal(5L, Scalar("PRAGMA user_version;"));
    }

    /// <summary>The base DDL of a user_version 0 file for the tables Initialize rebuilds, with a few rows.</summary>
    private const string OldLayout = """
CREATE TABLE item (id TEXT PRIMARY KEY, content TEXT NOT NULL, type TEXT NOT NULL, burn_after_reading INTEGER NOT NULL DEFAULT 0,
  reminded_at TEXT, created_at TEXT NOT NULL, source_hash TEXT NOT NULL DEFAULT '', title TEXT, tags TEXT NOT NULL DEFAULT '[]',
  meta TEXT, index_status TEXT NOT NULL DEFAULT 'pending', index_error TEXT);
CREATE INDEX idx_item_created ON item(created_at);
CREATE TABLE item_relation (id TEXT PRIMARY KEY, source_id TEXT NOT NULL, target_id TEXT NOT NULL, relation_type TEXT NOT NULL,
  weight INTEGER NOT NULL DEFAULT 1, created_at TEXT NOT NULL);
CREATE TABLE note (id TEXT PRIMARY KEY, content TEXT NOT NULL, burn_after_reading INTEGER NOT NULL DEFAULT 0, reminded_at TEXT,
  last_reminded_at TEXT, created_at TEXT NOT NULL, source_hash TEXT NOT NULL DEFAULT '', title TEXT, tags TEXT NOT NULL DEFAULT '[]',
  meta TEXT, index_status TEXT NOT NULL DEFAULT 'pending', index_error TEXT);
CREATE TABLE todo (id TEXT PRIMARY KEY, content TEXT NOT NULL, done INTEGER NOT NULL DEFAULT 0, due_at TEXT, reminded_at TEXT,
  created_at TEXT NOT NULL, source_hash TEXT NOT NULL DEFAULT '', title TEXT, tags TEXT NOT NULL DEFAULT '[]', meta TEXT,
  index_status TEXT NOT NULL DEFAULT 'pending', index_error TEXT);
CREATE TABLE file (id TEXT PRIMARY KEY, original_filename TEXT NOT NULL, stored_filename TEXT NOT NULL, mime TEXT, size INTEGER NOT NULL,
  thumbnail_filename TEXT, created_at TEXT NOT NULL, source_hash TEXT NOT NULL DEFAULT '', title TEXT, tags TEXT NOT NULL DEFAULT '[]',
  meta TEXT, index_status TEXT NOT NULL DEFAULT 'pending', index_error TEXT);
CREATE TABLE meeting (id TEXT PRIMARY KEY, created_at_iso TEXT NOT NULL, title TEXT, duration_ms INTEGER NOT NULL, language_hint TEXT,
  segments_json TEXT NOT NULL, ai_title TEXT, ai_tags TEXT NOT NULL DEFAULT '[]', ai_category TEXT, ai_highlights TEXT NOT NULL DEFAULT '[]',
  ai_summary TEXT, ai_todos TEXT NOT NULL DEFAULT '[]', ai_digested_at TEXT, chars INTEGER NOT NULL DEFAULT 0, source_hash TEXT NOT NULL DEFAULT '');
CREATE TABLE sync_meta (key TEXT PRIMARY KEY, value TEXT NOT NULL);
CREATE TABLE sync_cursor (kind TEXT PRIMARY KEY, seq INTEGER NOT NULL DEFAULT 0, push_ts TEXT);
CREATE TABLE synced_ack_file (file_id TEXT PRIMARY KEY, updated_at TEXT NOT NULL);
CREATE TABLE sync_tombstone (item_id TEXT PRIMARY KEY, deleted_at TEXT NOT NULL);
INSERT INTO item (id, content, type, created_at) VALUES ('z', 'zzz', 'text', '2024-01-01');
INSERT INTO item (id, content, type, created_at, source_hash, tags) VALUES ('a', 'hello world', 'text', '2024-01-02T03:04:05.000000Z', 'h-a', '["x"]');
DELETE FROM item WHERE id = 'z';
INSERT INTO item (id, content, type, created_at) VALUES ('n', 'n', 'note', '2024-01-02'), ('r', '[!NOTE] a\nb', 'reference', '2024-01-02');
INSERT INTO note (id, content, created_at) VALUES ('n1', 'note', '2024-01-02T03:04:05.000000Z');
INSERT INTO file (id, original_filename, stored_filename, size, created_at, index_status) VALUES ('f1', 'a.txt', 's.txt', 3, '2024-01-02', 'indexing');
INSERT INTO meeting (id, created_at_iso, duration_ms, segments_json) VALUES ('m1', '2024-01-02', 10, '[]');
INSERT INTO sync_meta (key, value) VALUES ('sync_token', 'tok');
INSERT INTO sync_cursor (kind, seq, push_ts) VALUES ('item', 7, '2024-01-02T00:00:00.000000Z');
INSERT INTO sync_tombstone (item_id, deleted_at) VALUES ('gone', '2024-01-02T00:00:00.000000Z');
""";

    [Fact]
    public void Initialize_FreshDatabase_HasCurrentLayout_AndRerunChangesNothing()
    {
        var dir = NewDir();
        // Initialize runs twice on the same directory; the layout and the row counts after the
        // second run must equal those after the first.
        Db.Initialize(dir);
        AssertCurrentLayout();
        Db.Initialize(dir);
        AssertCurrentLayout();
        // Initialize seeds four cursor rows, and the second run adds no more.
        Assert.Equal(4L, Scalar("SELECT COUNT(*) FROM sync_cursor;"));

        // The repository opens the torveto.db file that Initialize created in dir.
        var repo = new ItemRepository(Path.Combine(dir, "torveto.db"));
        repo.Insert(new Item { Id = "i1", Content = "c", Type = "text" });
        // Resetting stale indexing must leave an item that was just inserted readable with its
        // content.
        repo.ResetStaleIndexing();
        Assert.Equal("c", repo.Get("i1")!.Content);
    }

    [Fact]
    public void Initialize_VersionZeroLayout_IsMigrated_AndKeepsRows()
    {
        var dir = NewDir();
        // Pooling=False makes disposing the connection really close the file, so no pooled handle
        // stays open while the repository rebuilds the tables.
        using (var con = new SqliteConnection($"Data Source={Path.Combine(dir, "torveto.db")};Pooling=False"))
        {
            con.Open();
            // ExecuteNonQuery runs the whole multi-statement script; it leaves user_version at 0,
            // so the next open must migrate.
            new SqliteCommand(OldLayout, con).ExecuteNonQuery();
        }

        // Constructing the repository on the old file is enough to bring it to the current layout,
        // as the next assertion checks.
        var repo = new ItemRepository(Path.Combine(dir, "torveto.db"));
        AssertCurrentLayout();
        var a = repo.Get("a")!;
        Assert.Equal(("hello world", "h-a", "x"), (a.Content, a.SourceHash, a.Tags!.Single()));
        // The stored text "2024-01-02T03:04:05.000000Z" is read back as a UTC DateTime.
        Assert.Equal(new DateTime(2024, 1, 2, 3, 4, 5, DateTimeKind.Utc), a.CreatedAt);
        // The old "reference" row comes back with type "file"; its content loses the "[!NOTE] "
        // prefix and its two-character \n becomes a line break.
        Assert.Equal(("file", "a\nb"), (repo.Get("r")!.Type, repo.Get("r")!.Content));
        // Rows that existed before migration get the empty user_id.
        Assert.Equal("", Scalar("SELECT user_id FROM note WHERE id = 'n1';"));
        // The cursor seq, the setting and the tombstone all survive the rebuild under the empty
        // user_id.
        Assert.Equal(7L, Scalar("SELECT seq FROM sync_cursor WHERE kind = 'item';"));
        Assert.Equal("tok", new SyncStore(dir).GetSetting("sync_token"));
        Assert.Equal(1L, Scalar("SELECT COUNT(*) FROM sync_tombstone WHERE user_id = '' AND item_id = 'gone';"));
        // The index on created_at is recreated on the rebuilt item table.
        Assert.Contains("idx_item_created", Column("SELECT name FROM sqlite_master WHERE type = 'index' AND tbl_name = 'item';"));
        // The rows keep their rowid, so the keyword index still points at them.
        Assert.True(Db.FtsAvailable);
        // Row 'z' took rowid 1 and was deleted, so 'a' has rowid 2; a rebuild that renumbered rows
        // would give 'a' rowid 1 and this join would find nothing.
        Assert.Equal("a", Scalar("SELECT item.id FROM item_fts JOIN item ON item.rowid = item_fts.rowid WHERE item_fts MATCH 'hello';"));

        repo.ResetStaleIndexing();
        // f1 was left at 'indexing' in the old file; ResetStaleIndexing turns it to 'stale'.
        Assert.Equal("stale", Scalar("SELECT index_status FROM file WHERE id = 'f1';"));
        a.Content = "changed";
        repo.Update(a);
        Assert.Equal("changed", repo.Get("a")!.Content);
    }

    [Fact]
    public void ItemRepository_UpsertBySource_UpdatesInPlace_PlainInsertOfSameIdThrows()
    {
        var repo = new ItemRepository(Path.Combine(NewDir(), "torveto.db"));
        // Same id and a new hash: the second call overwrites the row, leaving one row with v2 and
        // h2.
        repo.UpsertBySource(new Item { Id = "x", Content = "v1", Type = "text", SourceHash = "h1" });
        repo.UpsertBySource(new Item { Id = "x", Content = "v2", Type = "text", SourceHash = "h2" });
        Assert.Equal(("v2", "h2"), (repo.Get("x")!.Content, repo.Get("x")!.SourceHash));
        Assert.Equal(1L, Scalar("SELECT COUNT(*) FROM item WHERE id = 'x';"));

        // A plain Insert of an existing id fails on the key, and so does UpsertBySource when the
        // item has no SourceHash; the row keeps v2.
        Assert.Throws<SqliteException>(() => repo.Insert(new Item { Id = "x", Content = "v3", Type = "text" }));
        Assert.Throws<SqliteException>(() => repo.UpsertBySource(new Item { Id = "x", Content = "v3", Type = "text" }));
        Assert.Equal("v2", repo.Get("x")!.Content);

        // A fresh id with a stored hash updates the row that holds the hash.
        repo.UpsertBySource(new Item { Id = "y", Content = "v4", Type = "text", SourceHash = "h2" });
        // Row x now holds v4 and there is still one row in total: a matching hash takes precedence
        // over the new id y.
        Assert.Equal(("v4", 1L), (repo.Get("x")!.Content, Scalar("SELECT COUNT(*) FROM item;")));
    }

    [Fact]
    public void ItemRepository_Update_KeepsFieldsStoredInMeta_AndDeleteRemovesOnlyThisUsersRow()
    {
        var dbPath = Path.Combine(NewDir(), "torveto.db");
        var repo = new ItemRepository(dbPath);
        // A second repository on the same file, scoped to u2; both can hold id "k" because the key
        // is (user_id, id).
        var other = new ItemRepository(dbPath) { ScopeUserId = "u2" };
        var due = new DateTime(2025, 5, 6, 7, 8, 0, DateTimeKind.Utc);
        repo.Insert(new Item { Id = "k", Content = "c", Type = "text" });
        other.Insert(new Item { Id = "k", Content = "theirs", Type = "text" });

        var item = repo.Get("k")!;
        (item.FilePath, item.Kind, item.Due, item.Done) = ("/f.png", ItemKind.Event, due, true);
        // FilePath, Kind, Due and Done must round-trip through Update and Get unchanged.
        repo.Update(item);
        var back = repo.Get("k")!;
        Assert.Equal(("/f.png", ItemKind.Event, due, true), (back.FilePath, back.Kind, back.Due, back.Done));

        // Delete removes only the row in repo's scope; u2's "k" keeps its content.
        repo.Delete("k");
        Assert.Null(repo.Get("k"));
        Assert.Equal("theirs", other.Get("k")!.Content);
    }

    [Fact]
    public void SyncStore_CursorsTombstonesAndSettings_FollowTheirRules()
    {
        var dir = NewDir();
        var store = new SyncStore(dir) { ScopeUserId = "u1" };
        var other = new SyncStore(dir) { ScopeUserId = "u2" };
        var t = new DateTime(2024, 3, 4, 5, 6, 7, DateTimeKind.Utc);
        // Renders a cursor row as "seq|push_ts", with an empty push_ts for null, or null when the
        // row is missing.
        string? Cursor(string user, string kind) => Column(
            "SELECT seq || '|' || COALESCE(push_ts, '') FROM sync_cursor WHERE user_id = @p0 AND kind = @p1;", user, kind).SingleOrDefault();

        // Setting the push time keeps the seq, and setting the seq keeps the push time.
        store.SetSeqCursor("item", 5);
        store.SetPushTs("item", t);
        Assert.Equal("5|2024-03-04T05:06:07.000000Z", Cursor("u1", "item"));
        store.SetSeqCursor("item", 9);
        Assert.Equal("9|2024-03-04T05:06:07.000000Z", Cursor("u1", "item"));
        store.SetPushTs("note", t);
        // Setting the push time on a kind with no row creates one with seq 0.
        Assert.Equal("0|2024-03-04T05:06:07.000000Z", Cursor("u1", "note"));

        // Resetting touches only this user's rows.
        other.SetSeqCursor("item", 3);
        // ResetCursors sets u1's seq to 0 and clears its push time; u2's seq 3 stays, and the
        // empty-user row seeded by Initialize reads "0|".
        store.ResetCursors();
        Assert.Equal("0|", Cursor("u1", "item"));
        Assert.Equal("3|", Cursor("u2", "item"));
        Assert.Equal("0|", Cursor("", "item"));

        // Tombstones: written per owner, cleared one id at a time.
        store.DeleteItem("t1", "u1");
        store.DeleteItem("t2", "u1");
        store.DeleteItem("t3", "u1");
        other.AddTombstone("t1", t);
        // Clearing t1 and t3 removes only u1's tombstones; u2's t1 survives.
        store.ClearTombstones(new[] { "t1", "t3" });
        Assert.Equal(new[] { "u1:t2", "u2:t1" }, Column("SELECT user_id || ':' || item_id FROM sync_tombstone ORDER BY 1;"));
        // Upserting an item removes that owner's tombstone for the same id.
        store.UpsertItem(new Item { Id = "t2" }, "u1");
        Assert.Equal(new[] { "u2:t1" }, Column("SELECT user_id || ':' || item_id FROM sync_tombstone ORDER BY 1;"));

        // A value set through RelationRepository under u1 is read by SyncStore under u1 and not
        // under u2, so both classes share one per-user settings table.
        new RelationRepository { ScopeUserId = "u1" }.SetKv("k", "v");
        Assert.Equal("v", store.GetSetting("k"));
        Assert.Null(other.GetSetting("k"));
    }

    [Fact]
    public void AppConfig_Load_MissingFileGivesDefaults_PartialFileKeepsItsFields()
    {
        var dir = NewDir();
        // With no settings.json, every model and endpoint field takes its BuildDefaults value.
        var d = AppConfig.Load(dir);
        Assert.Equal((BuildDefaults.ApiKey, BuildDefaults.BaseUrl, BuildDefaults.Model, BuildDefaults.EmbeddingModel, BuildDefaults.SttModel),
            (d.ApiKey, d.BaseUrl, d.Model, d.EmbeddingModel, d.MeetingSttModel));
        Assert.True(d.AiRetryPolicy.RequestTimeoutSeconds > 0);

        // The file sets only three fields; any field it leaves out must keep its default, as the
        // next line checks.
        File.WriteAllText(Path.Combine(dir, "settings.json"), """{ "Model": "m1", "SyncEnabled": true, "DeviceId": "dev" }""");
        var p = AppConfig.Load(dir);
        Assert.Equal(("m1", true, "dev"), (p.Model, p.SyncEnabled, p.DeviceId));
        Assert.Equal((BuildDefaults.BaseUrl, BuildDefaults.EmbeddingModel), (p.BaseUrl, p.EmbeddingModel));
    }
}
