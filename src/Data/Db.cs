using System.IO;
using Microsoft.Data.Sqlite;

namespace Torveto.Data;

/// <summary>
/// SQLite schema: one table per domain + an FTS5 virtual table for keyword
/// search. Open() is the only entry — every consumer goes through it so the
/// schema gets applied idempotently.
/// </summary>
public static partial class Db
{
    /// <summary>
    /// Bumping this makes BackupIfMigrationNeeded copy the database once to
    /// "torveto.db.pre-v&lt;N&gt;.bak" before Initialize runs any migration, for any file whose
    /// user_version is below it.
    /// </summary>
    public const int SchemaVersion = 5;

    /// <summary>
    /// Six fractional digits plus a literal 'Z', e.g. 2024-01-02T03:04:05.123456Z; the text carries
    /// no offset, so callers must pass UTC values.
    /// </summary>
    public const string IsoFormat = "yyyy-MM-ddTHH:mm:ss.ffffff'Z'";

    public static string DbPath { get; private set; } = null!;

    private static readonly object InitGate = new();

    // Set at Initialize — FTS5 presence governs keyword-search strategy.
    public static bool FtsAvailable { get; private set; }

    /// <summary>
    /// Creates the directory, takes the backup while the old file is still untouched, then applies
    /// the base DDL, the column adds and the gated migrations in this order; every step is written
    /// so a rerun changes nothing.
    /// </summary>
    public static void Initialize(string dataDir)
    {
        Directory.CreateDirectory(dataDir);
        DbPath = Path.Combine(dataDir, "torveto.db");
        // Must run before Open so the backup holds the pre-migration bytes.
        BackupIfMigrationNeeded();

        using var con = Open();
        var base_ = @"PRAGMA busy_timeout = 5000;
CREATE TABLE IF NOT EXISTS item (
  id TEXT PRIMARY KEY,
  content TEXT NOT NULL,
  type TEXT NOT NULL,
  burn_after_reading INTEGER NOT NULL DEFAULT 0,
  reminded_at TEXT,
  created_at TEXT NOT NULL,
  source_hash TEXT NOT NULL DEFAULT '',
  title TEXT,
  tags TEXT NOT NULL DEFAULT '[]',
  meta TEXT,
  index_status TEXT NOT NULL DEFAULT 'pending',
  index_error TEXT
);
CREATE INDEX IF NOT EXISTS idx_item_created ON item(created_at);
CREATE INDEX IF NOT EXISTS idx_item_type ON item(type);
CREATE INDEX IF NOT EXISTS idx_item_hash ON item(source_hash);

CREATE TABLE IF NOT EXISTS item_relation (
  id TEXT PRIMARY KEY,
  source_id TEXT NOT NULL,
  target_id TEXT NOT NULL,
  relation_type TEXT NOT NULL,
  weight INTEGER NOT NULL DEFAULT 1,
  created_at TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS idx_rel_source ON item_relation(source_id);
CREATE INDEX IF NOT EXISTS idx_rel_target ON item_relation(target_id);

CREATE TABLE IF NOT EXISTS note (
  id TEXT PRIMARY KEY,
  content TEXT NOT NULL,
  burn_after_reading INTEGER NOT NULL DEFAULT 0,
  reminded_at TEXT,
  last_reminded_at TEXT,
  created_at TEXT NOT NULL,
  source_hash TEXT NOT NULL DEFAULT '',
  title TEXT,
  tags TEXT NOT NULL DEFAULT '[]',
  meta TEXT,
  index_status TEXT NOT NULL DEFAULT 'pending',
  index_error TEXT
);
CREATE INDEX IF NOT EXISTS idx_note_created ON note(created_at);
CREATE INDEX IF NOT EXISTS idx_note_burn ON note(burn_after_reading);
CREATE INDEX IF NOT EXISTS idx_note_hash ON note(source_hash);

CREATE TABLE IF NOT EXISTS todo (
  id TEXT PRIMARY KEY,
  content TEXT NOT NULL,
  done INTEGER NOT NULL DEFAULT 0,
  due_at TEXT,
  reminded_at TEXT,
  created_at TEXT NOT NULL,
  source_hash TEXT NOT NULL DEFAULT '',
  title TEXT,
  tags TEXT NOT NULL DEFAULT '[]',
  meta TEXT,
  index_status TEXT NOT NULL DEFAULT 'pending',
  index_error TEXT
);
CREATE INDEX IF NOT EXISTS idx_todo_created ON todo(created_at);
CREATE INDEX IF NOT EXISTS idx_todo_due ON todo(due_at);
CREATE INDEX IF NOT EXISTS idx_todo_done ON todo(done);
CREATE INDEX IF NOT EXISTS idx_todo_hash ON todo(source_hash);

CREATE TABLE IF NOT EXISTS file (
  id TEXT PRIMARY KEY,
  original_filename TEXT NOT NULL,
  stored_filename TEXT NOT NULL,
  mime TEXT,
  size INTEGER NOT NULL,
  thumbnail_filename TEXT,
  created_at TEXT NOT NULL,
  source_hash TEXT NOT NULL DEFAULT '',
  title TEXT,
  tags TEXT NOT NULL DEFAULT '[]',
  meta TEXT,
  index_status TEXT NOT NULL DEFAULT 'pending',
  index_error TEXT
);
CREATE INDEX IF NOT EXISTS idx_file_created ON file(created_at);
CREATE INDEX IF NOT EXISTS idx_file_hash ON file(source_hash);

CREATE TABLE IF NOT EXISTS meeting (
  id TEXT PRIMARY KEY,
  created_at_iso TEXT NOT NULL,
  title TEXT,
  duration_ms INTEGER NOT NULL,
  language_hint TEXT,
  segments_json TEXT NOT NULL,
  ai_title TEXT,
  ai_tags TEXT NOT NULL DEFAULT '[]',
  ai_category TEXT,
  ai_highlights TEXT NOT NULL DEFAULT '[]',
  ai_summary TEXT,
  ai_todos TEXT NOT NULL DEFAULT '[]',
  ai_digested_at TEXT,
  chars INTEGER NOT NULL DEFAULT 0,
  source_hash TEXT NOT NULL DEFAULT ''
);
CREATE INDEX IF NOT EXISTS idx_meeting_created ON meeting(created_at_iso);

CREATE TABLE IF NOT EXISTS reminder (
  id TEXT PRIMARY KEY,
  text TEXT NOT NULL,
  fire_at TEXT NOT NULL,
  repeat TEXT NOT NULL DEFAULT 'none',
  speak INTEGER NOT NULL DEFAULT 1,
  enabled INTEGER NOT NULL DEFAULT 1,
  created_at TEXT NOT NULL,
  nagging INTEGER NOT NULL DEFAULT 0,
  acked_at TEXT
);
CREATE INDEX IF NOT EXISTS idx_rem_fire ON reminder(fire_at);

-- Local remote-source watermarks (identical across platforms). Handles older
-- DBs missing the columns added here (Swift: lastSeq / lastPushAt / lastSinceAt).
CREATE TABLE IF NOT EXISTS sync_state (
  id INTEGER PRIMARY KEY CHECK (id = 1),
  last_seq INTEGER NOT NULL DEFAULT 0,
  last_push_at TEXT,
  last_since_at TEXT
);
INSERT OR IGNORE INTO sync_state(id, last_seq) VALUES (1, 0);

-- Pending remote work-queue items (Phase D).
CREATE TABLE IF NOT EXISTS sync_queue (
  id INTEGER PRIMARY KEY AUTOINCREMENT,
  type TEXT NOT NULL,
  payload_json TEXT NOT NULL,
  created_at TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS idx_miqueue_created ON sync_queue(created_at);

CREATE TABLE IF NOT EXISTS chat_message (
  id TEXT PRIMARY KEY,
  role TEXT NOT NULL,
  content TEXT NOT NULL,
  created_at TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS idx_chat_created ON chat_message(created_at);

-- Sync-v1 bookkeeping — identical on every platform.
-- meta KV: key PK, value.
CREATE TABLE IF NOT EXISTS sync_meta (
  key TEXT PRIMARY KEY,
  value TEXT NOT NULL
);
-- Per-kind pull cursor / push watermark. kind in (item,note,todo,meeting).
CREATE TABLE IF NOT EXISTS sync_cursor (
  kind TEXT PRIMARY KEY,
  seq INTEGER NOT NULL DEFAULT 0,
  push_ts TEXT
);
-- ReminderAck uploader ""already sent"" set.
CREATE TABLE IF NOT EXISTS synced_ack_file (
  file_id TEXT PRIMARY KEY,
  updated_at TEXT NOT NULL
);
-- item ids whose remote delete is still owed to the server.
CREATE TABLE IF NOT EXISTS sync_tombstone (
  item_id TEXT PRIMARY KEY,
  deleted_at TEXT NOT NULL
);";

        // Every CREATE uses IF NOT EXISTS, so on an existing database this only adds tables that
        // are absent and leaves old column layouts alone; the ALTERs and migrations below bring
        // those up to date.
        new SqliteCommand(base_, con).ExecuteNonQuery();

        // Seed + add Sync-v1 columns to an older DB (idempotent).
        using var seed = new SqliteCommand(
            "INSERT OR IGNORE INTO sync_cursor(kind, seq, push_ts) VALUES ('item',0,NULL),('note',0,NULL),('todo',0,NULL),('meeting',0,NULL);",
            con);
        // INSERT OR IGNORE keeps any cursor seq or push_ts already stored; it only fills in kinds
        // that have no row.
        seed.ExecuteNonQuery();

        // The first argument must be the column being added, because TryAddColumn only swallows
        // the "duplicate column name: <column>" error; any other failure still throws.
        TryAddColumn(con, "path", "ALTER TABLE sync_cursor ADD COLUMN path TEXT;");
        TryAddColumn(con, "path", "ALTER TABLE item_relation ADD COLUMN path TEXT;");
        TryAddColumn(con, "path", "ALTER TABLE sync_queue ADD COLUMN path TEXT;");
        // v2: remote-source tag scoping.
        TryAddColumn(con, "path", "ALTER TABLE item ADD COLUMN path TEXT;");
        TryAddColumn(con, "path", "ALTER TABLE note ADD COLUMN path TEXT;");
        TryAddColumn(con, "path", "ALTER TABLE todo ADD COLUMN path TEXT;");
        TryAddColumn(con, "path", "ALTER TABLE file ADD COLUMN path TEXT;");
        TryAddColumn(con, "path", "ALTER TABLE meeting ADD COLUMN path TEXT;");

        // Run each migration at its own user_version gate, in target order, so
        // every step is applied exactly once; append new migrations + a gate here.
        MigrateReference(con);
        MigrateSearchIndex(con);
        MigrateRelations(con);
        MigrateMeetingPlain(con);
        // Skipped once user_version is at least 1, so this body only runs on files that start with
        // user_version 0; it has to run before the gate below raises the version to 2.
        MigrateEscapedLists(con);
        // The version gates run in ascending order; MigrateEscapedLists checks user_version >= 1,
        // so anything gated after it must set a higher number.
        if (GetUserVersion(con) < 2) SetUserVersion(con, 2);
        MigrateReminderState(con);
        MigrateTimestamps(con);
        CreateSyncTables(con);
        // v4: Todo gains createdAt (pull ordering + baseline).
        TryAddColumn(con, "created_at", "ALTER TABLE todo ADD COLUMN created_at TEXT;");
        // Sets the version only when it is lower, so a file that is already at a higher version is
        // never moved back.
        if (GetUserVersion(con) < 3) SetUserVersion(con, 3);
        // v5: V 模型统一 retention — meeting.created_at_iso 本就是 TEXT，
        // 新客户端只用 SQLite datetime() 函数做比较，无需再做列类型改造。
        if (GetUserVersion(con) < 4) SetUserVersion(con, 4);
        // v6: what the repositories and LocalApi read and write — item.updated_at / done,
        // meeting.ai_digest_status, the mems / chats / source tables — and user_id in front of
        // the keys of the per-user tables (their upserts name ON CONFLICT(user_id, …)).
        TryAddColumn(con, "updated_at", "ALTER TABLE item ADD COLUMN updated_at TEXT;");
        TryAddColumn(con, "done", "ALTER TABLE item ADD COLUMN done INTEGER NOT NULL DEFAULT 0;");
        TryAddColumn(con, "ai_digest_status", "ALTER TABLE meeting ADD COLUMN ai_digest_status TEXT;");
        CreateLocalTables(con);
        CreateCollectorTables(con);
        MigrateUserScope(con);
        if (GetUserVersion(con) < 5) SetUserVersion(con, 5);
    }

    /// <summary>
    /// Opens a new connection to the database Initialize set up; the caller disposes it.
    /// </summary>
    public static SqliteConnection Open()
    {
        if (DbPath is null) throw new InvalidOperationException("Db.Initialize has not run.");
        var con = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = DbPath }.ToString());
        con.Open();
        return con;
    }

    /// <summary>
    /// For the repositories' constructors, which take the database file (or its directory): runs
    /// Initialize on that directory unless DbPath already points at its torveto.db.
    /// </summary>
    public static void EnsureInitialized(string path)
    {
        var dir = Directory.Exists(path) ? path : Path.GetDirectoryName(Path.GetFullPath(path))!;
        lock (InitGate)
        {
            if (DbPath is not null && Path.GetFullPath(DbPath) == Path.GetFullPath(Path.Combine(dir, "torveto.db"))) return;
            Initialize(dir);
        }
    }

    public static int GetUserVersion(SqliteConnection con)
    {
        using var cmd = new SqliteCommand("PRAGMA user_version;", con);
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
    }

    private static void CreateLocalTables(SqliteConnection con)
    {
        // mems: self-review notes (LocalApi.StartHousekeeping); chats: chat log (LocalApi.SaveChatMessage,
        // created_at in Unix seconds); source: the message sources the collector polls.
        const string ddl = """
CREATE TABLE IF NOT EXISTS mems (
  id INTEGER PRIMARY KEY AUTOINCREMENT,
  cat TEXT NOT NULL,
  note TEXT,
  created_at TEXT
);
CREATE INDEX IF NOT EXISTS idx_mems_cat ON mems(cat);
CREATE TABLE IF NOT EXISTS chats (
  id TEXT PRIMARY KEY,
  role TEXT NOT NULL,
  content TEXT NOT NULL,
  created_at INTEGER NOT NULL,
  question TEXT
);
CREATE INDEX IF NOT EXISTS idx_chats_created ON chats(created_at);
CREATE TABLE IF NOT EXISTS source (
  id TEXT PRIMARY KEY,
  created_at TEXT NOT NULL
);
""";
        new SqliteCommand(ddl, con).ExecuteNonQuery();
    }

    /// <summary>
    /// Gated at user_version 5. SQLite cannot change a primary key in place, so, as in
    /// MigrateMeetingPlain, each table without user_id is renamed, recreated with user_id in front
    /// of its old key, copied (rowid included, so item_fts still matches item) and dropped; copied
    /// rows get user_id ''. One transaction, so a failure leaves every table as it was.
    /// </summary>
    private static void MigrateUserScope(SqliteConnection con)
    {
        if (GetUserVersion(con) >= 5) return;
        using var tx = con.BeginTransaction();
        foreach (var (table, key) in new[]
                 {
                     ("item", "id"), ("note", "id"), ("todo", "id"), ("file", "id"), ("item_relation", "id"),
                     ("sync_meta", "key"), ("sync_cursor", "kind"), ("synced_ack_file", "file_id"), ("sync_tombstone", "item_id"),
                 })
            AddUserIdToKey(con, tx, table, key);
        tx.Commit();
    }

    private static void AddUserIdToKey(SqliteConnection con, SqliteTransaction tx, string table, string key)
    {
        var columns = new System.Collections.Generic.List<string>();
        var defs = new System.Collections.Generic.List<string>();
        using (var info = new SqliteCommand($"PRAGMA table_info({table});", con, tx))
        using (var rdr = info.ExecuteReader())
        {
            while (rdr.Read())
            {
                var name = rdr.GetString(1);
                if (name == "user_id") return;
                columns.Add($"\"{name}\"");
                defs.Add($"\"{name}\" {rdr.GetString(2)}"
                    + (rdr.GetInt32(3) == 1 || name == key ? " NOT NULL" : "")
                    + (rdr.IsDBNull(4) ? "" : " DEFAULT " + rdr.GetString(4)));
            }
        }
        // The indexes go with the dropped table, so their DDL is read before the rename (which
        // would point it at the old name) and run again on the new table.
        var indexes = new System.Collections.Generic.List<string>();
        using (var idx = new SqliteCommand("SELECT sql FROM sqlite_master WHERE type = 'index' AND tbl_name = @t AND sql IS NOT NULL;", con, tx))
        {
            idx.Parameters.AddWithValue("@t", table);
            using var rdr = idx.ExecuteReader();
            while (rdr.Read()) indexes.Add(rdr.GetString(0));
        }
        var list = string.Join(",", columns);
        using (var rebuild = new SqliteCommand($@"ALTER TABLE {table} RENAME TO {table}_old;
CREATE TABLE {table} (
  user_id TEXT NOT NULL DEFAULT '',
  {string.Join(",\n  ", defs)},
  PRIMARY KEY (user_id, {key})
);
INSERT INTO {table} (rowid,{list}) SELECT rowid,{list} FROM {table}_old;
DROP TABLE {table}_old;", con, tx))
            rebuild.ExecuteNonQuery();
        foreach (var ddl in indexes)
        {
            using var cmd = new SqliteCommand(ddl, con, tx);
            cmd.ExecuteNonQuery();
        }
    }

    private static void MigrateReference(SqliteConnection con)
    {
        var t = new SqliteCommand("SELECT type FROM item WHERE type = 'reference' LIMIT 1;", con).ExecuteScalar();
        if (t is string typeName && typeName == "reference")
        {
            new SqliteCommand("UPDATE item SET type='file' WHERE type='reference';", con).ExecuteNonQuery();
        }
    }

    /// <summary>FTS5 keyword search: build/extend the virtual tables only once
    /// each does not exist. Unknown customs leave it off and degrade to LIKE.</summary>
    private static void MigrateSearchIndex(SqliteConnection con)
    {
        // One-time cleanup of the messy titles older versions used to write.
        new SqliteCommand("""
        UPDATE item SET title = COALESCE(json_extract(meta,'$.aiTitle'),json_extract(meta,'$.title'))
          WHERE (title IS NULL OR title = '' OR title = substr(content,1,40));
        UPDATE note SET title = COALESCE(json_extract(meta,'$.aiTitle'),json_extract(meta,'$.title'))
          WHERE (title IS NULL OR title = '' OR title = substr(content,1,40));
        UPDATE todo SET title = COALESCE(json_extract(meta,'$.aiTitle'),json_extract(meta,'$.title'))
          WHERE (title IS NULL OR title = '' OR title = substr(content,1,40));
        UPDATE file SET title = original_filename
          WHERE title IS NULL OR title = '' OR title = '(无标题)';
        UPDATE meeting SET title = ai_title
          WHERE title IS NULL OR title = '' OR title = '(无标题)';
        """, con).ExecuteNonQuery();

        // If item_fts can already be queried, FTS5 works and the table exists, so the create and
        // rebuild are skipped.
        try
        {
            using var check = new SqliteCommand("SELECT COUNT(*) FROM item_fts LIMIT 1;", con);
            check.ExecuteScalar();
            FtsAvailable = true;
            return;
        }
        catch (SqliteException) { }

        try
        {
            // The trigram tokenizer matches any substring of three or more characters, which also
            // covers text without word breaks; content='item' stores no text of its own and reads
            // columns from item by rowid.
            new SqliteCommand(
                "CREATE VIRTUAL TABLE item_fts USING fts5(content, tags, title, content='item', content_rowid='rowid', tokenize='trigram');",
                con).ExecuteNonQuery();
            // An external-content table starts empty; 'rebuild' fills it from every current item
            // row.
            new SqliteCommand("INSERT INTO item_fts(item_fts) VALUES('rebuild');", con).ExecuteNonQuery();
            FtsAvailable = true;
        }
        catch (SqliteException) { return; }
    }

    /// <summary>
    /// One-shot P6 schema migration. Idempotent: runs via ALTER only when the
    /// columns are missing.
    /// </summary>
    private static void MigrateRelations(SqliteConnection con)
    {
        TryAddRelationColumn(con, "domain_zone", "ALTER TABLE item_relation ADD COLUMN domain_zone TEXT;");
        TryAddRelationColumn(con, "ai_score", "ALTER TABLE item_relation ADD COLUMN ai_score REAL NOT NULL DEFAULT 0;");
        TryAddRelationColumn(con, "ai_reasoning", "ALTER TABLE item_relation ADD COLUMN ai_reasoning TEXT;");
    }

    private static void MigrateMeetingPlain(SqliteConnection con)
    {
        const string required = "user_id,id,created_at_iso,title,duration_ms,language_hint,segments_json,plain_transcript,ai_title,ai_tags,ai_category,ai_highlights,ai_summary,ai_todos,ai_digested_at,chars,source_hash";
        using var info = new SqliteCommand("PRAGMA table_info(meeting);", con);
        using var rdr = info.ExecuteReader();
        var have = new System.Collections.Generic.HashSet<string>();
        while (rdr.Read()) have.Add(rdr.GetString(1));
        // The reader must be closed before the ALTER on the same connection, or SQLite reports the
        // table as locked.
        rdr.Close();
        if (required.Split(',').All(have.Contains)) return;
        // SQLite cannot change a primary key in place, so the table is renamed, recreated with PK
        // (user_id, id), copied and dropped; copied rows get user_id '' and plain_transcript ''.
        new SqliteCommand(@"ALTER TABLE meeting RENAME TO meeting_old;
CREATE TABLE meeting (
  user_id TEXT NOT NULL DEFAULT '',
  id TEXT NOT NULL,
  created_at_iso TEXT NOT NULL,
  title TEXT,
  duration_ms INTEGER NOT NULL,
  language_hint TEXT,
  segments_json TEXT NOT NULL,
  plain_transcript TEXT NOT NULL DEFAULT '',
  ai_title TEXT,
  ai_tags TEXT NOT NULL DEFAULT '[]',
  ai_category TEXT,
  ai_highlights TEXT NOT NULL DEFAULT '[]',
  ai_summary TEXT,
  ai_todos TEXT NOT NULL DEFAULT '[]',
  ai_digested_at TEXT,
  chars INTEGER NOT NULL DEFAULT 0,
  source_hash TEXT NOT NULL DEFAULT '',
  path TEXT,
  PRIMARY KEY (user_id, id)
);
INSERT INTO meeting (user_id,id,created_at_iso,title,duration_ms,language_hint,segments_json,ai_title,ai_tags,ai_category,ai_highlights,ai_summary,ai_todos,ai_digested_at,chars,source_hash,path)
  SELECT '',id,created_at_iso,title,duration_ms,language_hint,segments_json,ai_title,COALESCE(ai_tags,'[]'),ai_category,COALESCE(ai_highlights,'[]'),ai_summary,COALESCE(ai_todos,'[]'),ai_digested_at,chars,source_hash,path FROM meeting_old;
DROP TABLE meeting_old;
CREATE INDEX IF NOT EXISTS idx_meeting_created ON meeting(created_at_iso);
CREATE INDEX IF NOT EXISTS idx_meeting_user_created ON meeting(user_id,created_at_iso);", con).ExecuteNonQuery();
    }

    /// <summary>
    /// Checks table_info first rather than catching the error, so a duplicate column is never
    /// attempted.
    /// </summary>
    private static void TryAddRelationColumn(SqliteConnection con, string column, string ddl)
    {
        using var info = new SqliteCommand("PRAGMA table_info(item_relation);", con);
        using var rdr = info.ExecuteReader();
        while (rdr.Read())
            if (rdr.GetString(1) == column) return;
        new SqliteCommand(ddl, con).ExecuteNonQuery();
    }

    private static void SetUserVersion(SqliteConnection con, int version)
    {
        new SqliteCommand($"PRAGMA user_version = {version};", con).ExecuteNonQuery();
    }

    /// <summary>
    /// Best effort: a file that cannot be opened or read skips the backup, and a failed copy is
    /// ignored so startup goes on.
    /// </summary>
    private static void BackupIfMigrationNeeded()
    {
        if (!File.Exists(DbPath)) return;

        var currentVersion = 0;
        try
        {
            var probeBuilder = new SqliteConnectionStringBuilder
            {
                DataSource = DbPath,
                Mode = SqliteOpenMode.ReadOnly
            };
            using var probe = new SqliteConnection(probeBuilder.ToString());
            probe.Open();
            using var read = new SqliteCommand("PRAGMA user_version;", probe);
            // A fresh database reports user_version 0.
            currentVersion = Convert.ToInt32(read.ExecuteScalar() ?? 0);
        }
        catch { return; }

        if (currentVersion >= SchemaVersion) return;

        try
        {
            var backup = DbPath + ".pre-v" + SchemaVersion + ".bak";
            // The first backup for a given SchemaVersion is kept; later launches do not overwrite
            // it with an already partly migrated file.
            if (!File.Exists(backup))
            {
                File.Copy(DbPath, backup);
            }
        }
        catch { }
    }

    private static void MigrateReminderState(SqliteConnection con)
    {
        // reminder gets `nagging` (1 = past fire time, still awake every
        // sync tick until acked) and `acked_at` (when the giant alert was
        // dismissed). Pre-existing rows default to NULL/0 which the
        // alert window treats as "not nagging" — they always rendered
        // exactly once on fire, so this matches prior UX.
        TryAddColumn(con, "nagging", "ALTER TABLE reminder ADD COLUMN nagging INTEGER NOT NULL DEFAULT 0;");
        TryAddColumn(con, "acked_at", "ALTER TABLE reminder ADD COLUMN acked_at TEXT;");
    }

    /// <summary>
    /// Older DBs lack last_reminded_at on note / reminded_at on todo / source_hash
    /// and meta on everyone; ALTER in any that are missing so the current INSERT
    /// and upsert statements work regardless of upgrade path.
    /// </summary>
    private static void MigrateTimestamps(SqliteConnection con)
    {
        TryAddColumn(con, "last_reminded_at", "ALTER TABLE note ADD COLUMN last_reminded_at TEXT;");
        TryAddColumn(con, "reminded_at", "ALTER TABLE todo ADD COLUMN reminded_at TEXT;");
        foreach (var t in new[] { "item", "note", "todo", "file" })
        {
            TryAddColumn(con, "source_hash", $"ALTER TABLE {t} ADD COLUMN source_hash TEXT NOT NULL DEFAULT '';");
            TryAddColumn(con, "meta", $"ALTER TABLE {t} ADD COLUMN meta TEXT;");
        }
    }

    /// <summary>Sync-v1 native tables — isomorphic with Torveto/Data/Db.cs CreateSyncTables.</summary>
    private static void CreateSyncTables(SqliteConnection con)
    {
        const string ddl = """
CREATE TABLE IF NOT EXISTS sync_meta (
  key TEXT PRIMARY KEY,
  value TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS sync_cursor (
  kind TEXT PRIMARY KEY,
  seq INTEGER NOT NULL DEFAULT 0,
  push_ts TEXT
);
CREATE TABLE IF NOT EXISTS synced_ack_file (
  file_id TEXT PRIMARY KEY,
  updated_at TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS sync_tombstone (
  item_id TEXT PRIMARY KEY,
  deleted_at TEXT NOT NULL
);
INSERT OR IGNORE INTO sync_cursor(kind, seq, push_ts)
VALUES ('item', 0, NULL), ('note', 0, NULL), ('todo', 0, NULL), ('meeting', 0, NULL);
""";
        new SqliteCommand(ddl, con).ExecuteNonQuery();
    }

    /// <summary>
    /// One-shot v1.3 upgrade: strip legacy callout prefixes and unescape
    /// \n / \" / \\ in item, note and todo content.
    /// </summary>
    private static void MigrateEscapedLists(SqliteConnection con)
    {
        // Gate for a one-time rewrite: running it again would unescape content a second time.
        using var ver = new SqliteCommand("PRAGMA user_version;", con);
        var current = Convert.ToInt32(ver.ExecuteScalar() ?? 0);
        if (current >= 1) return;

        using var cueCmd = con.CreateCommand();
        // Each row loses at most one leading callout marker plus the spaces after it; e.g.
        // "[!NOTE]  hi" becomes "hi".
        cueCmd.CommandText = """
            UPDATE item SET content = CASE
            WHEN content LIKE '[!TIP]%' THEN ltrim(substr(content,1+length('[!TIP]')),' ')
            WHEN content LIKE '[!NOTE]%' THEN ltrim(substr(content,1+length('[!NOTE]')),' ')
            WHEN content LIKE '[!WARNING]%' THEN ltrim(substr(content,1+length('[!WARNING]')),' ')
            WHEN content LIKE '[!IMPORTANT]%' THEN ltrim(substr(content,1+length('[!IMPORTANT]')),' ')
            ELSE content END
            WHERE content LIKE '[!TIP]%' OR content LIKE '[!NOTE]%'
               OR content LIKE '[!WARNING]%' OR content LIKE '[!IMPORTANT]%';
            UPDATE note SET content = CASE
            WHEN content LIKE '[!TIP]%' THEN ltrim(substr(content,1+length('[!TIP]')),' ')
            WHEN content LIKE '[!NOTE]%' THEN ltrim(substr(content,1+length('[!NOTE]')),' ')
            WHEN content LIKE '[!WARNING]%' THEN ltrim(substr(content,1+length('[!WARNING]')),' ')
            WHEN content LIKE '[!IMPORTANT]%' THEN ltrim(substr(content,1+length('[!IMPORTANT]')),' ')
            ELSE content END
            WHERE content LIKE '[!TIP]%' OR content LIKE '[!NOTE]%'
               OR content LIKE '[!WARNING]%' OR content LIKE '[!IMPORTANT]%';
            UPDATE todo SET content = CASE
            WHEN content LIKE '[!TIP]%' THEN ltrim(substr(content,1+length('[!TIP]')),' ')
            WHEN content LIKE '[!NOTE]%' THEN ltrim(substr(content,1+length('[!NOTE]')),' ')
            WHEN content LIKE '[!WARNING]%' THEN ltrim(substr(content,1+length('[!WARNING]')),' ')
            WHEN content LIKE '[!IMPORTANT]%' THEN ltrim(substr(content,1+length('[!IMPORTANT]')),' ')
            ELSE content END
            WHERE content LIKE '[!TIP]%' OR content LIKE '[!NOTE]%'
               OR content LIKE '[!WARNING]%' OR content LIKE '[!IMPORTANT]%';
        """;
        cueCmd.ExecuteNonQuery();

        using var unescCmd = con.CreateCommand();
        // Order matters: \n and \" are replaced before \\, so "\\n" becomes "\" followed by a
        // newline, not a literal "\n".
        unescCmd.CommandText = """
            UPDATE item SET content = replace(replace(replace(content, '\n', char(10)), '\"', '"'), '\\', '\')
            WHERE content LIKE '%\n%' OR content LIKE '%\"%' OR content LIKE '%\\%';
            UPDATE note SET content = replace(replace(replace(content, '\n', char(10)), '\"', '"'), '\\', '\')
            WHERE content LIKE '%\n%' OR content LIKE '%\"%' OR content LIKE '%\\%';
            UPDATE todo SET content = replace(replace(replace(content, '\n', char(10)), '\"', '"'), '\\', '\')
            WHERE content LIKE '%\n%' OR content LIKE '%\"%' OR content LIKE '%\\%';
        """;
        unescCmd.ExecuteNonQuery();

        // Recorded only after both updates succeed, so a failure partway lets the whole step run
        // again next launch.
        SetUserVersion(con, 1);
    }

    private static void TryAddColumn(SqliteConnection con, string column, string ddl)
    {
        try
        {
            new SqliteCommand(ddl, con).ExecuteNonQuery();
        }
        catch (SqliteException ex) when (ex.Message.Contains("duplicate column name: " + column, StringComparison.OrdinalIgnoreCase)) { }
    }

    /// <summary>
    /// Every SqliteException is swallowed, not only duplicates.
    /// </summary>
    private static void TryAddIndex(SqliteConnection con, string name, string ddl)
    {
        try
        {
            new SqliteCommand(ddl, con).ExecuteNonQuery();
        }
        catch (SqliteException) { }
    }
}
