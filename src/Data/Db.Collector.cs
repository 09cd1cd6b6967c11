using Microsoft.Data.Sqlite;

namespace Torveto.Data;

public static partial class Db
{
    /// <summary>
    /// The collector's tables. collected_message holds each raw record once per user as
    /// CollectedMessage JSON, so saving an id again fails on the key; observation holds one line
    /// per record for the day it belongs to.
    /// </summary>
    private static void CreateCollectorTables(SqliteConnection con)
    {
        const string ddl = """
CREATE TABLE IF NOT EXISTS collected_message (
  user_id TEXT NOT NULL DEFAULT '',
  id TEXT NOT NULL,
  json TEXT NOT NULL,
  PRIMARY KEY (user_id, id)
);
CREATE TABLE IF NOT EXISTS observation (
  user_id TEXT NOT NULL DEFAULT '',
  message_id TEXT NOT NULL,
  day TEXT NOT NULL,
  at TEXT NOT NULL,
  feature TEXT NOT NULL,
  value TEXT NOT NULL,
  PRIMARY KEY (user_id, message_id)
);
""";
        new SqliteCommand(ddl, con).ExecuteNonQuery();
    }
}
