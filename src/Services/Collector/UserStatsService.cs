using Torveto.Data;
using Torveto.Services.Analyzers;

namespace Torveto.Services;

/// <summary>
/// What the collected messages say about the user: t, the local hour most of them arrive in, and
/// s, the kind (MessageType) most of them are; each run keeps both in sync_meta.
/// </summary>
public static class UserStatsService
{
    /// <summary>
    /// tNow: it is that hour now; sNow: the latest message is of that kind; tChanged/sChanged: the
    /// value differs from the one the last run kept. All false while nothing is collected.
    /// </summary>
    public static (bool tNow, bool sNow, bool tChanged, bool sChanged) Recompute()
    {
        var rows = ObservationPipeline.Rows("SELECT json_extract(json, '$.TimestampUtc'), json_extract(json, '$.Type') FROM collected_message WHERE user_id = @u ORDER BY rowid;");
        if (rows.Count == 0) return default;
        string Top(Func<object[], string> key) => rows.GroupBy(key).MaxBy(g => g.Count())!.Key;
        var t = Top(r => ObservationPipeline.Local((string)r[0]).Hour.ToString());
        var s = Top(r => (string)r[1]);
        bool Changed(string key, string value)
        {
            var changed = new SyncStore(Db.DbPath).GetSetting(key) != value;
            App.Relations.SetKv(key, value);
            return changed;
        }
        return (t == DateTime.Now.Hour.ToString(), s == (string)rows[^1][1], Changed("collector.activeHour", t), Changed("collector.activeKind", s));
    }
}
