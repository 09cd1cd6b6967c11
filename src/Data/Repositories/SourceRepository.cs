using Microsoft.Data.Sqlite;

namespace Torveto.Data.Repositories;

/// <summary>
/// The message sources chosen for the collector (table source); with none stored the app polls
/// its default set.
/// </summary>
public class SourceRepository
{
    public sealed record Source(string Id);

    public List<Source> GetAll()
    {
        using var con = Db.Open();
        using var cmd = new SqliteCommand("SELECT id FROM source ORDER BY created_at, id;", con);
        using var r = cmd.ExecuteReader();
        var list = new List<Source>();
        while (r.Read()) list.Add(new Source(r.GetString(0)));
        return list;
    }
}
