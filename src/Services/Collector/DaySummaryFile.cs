using Torveto.Data;
using Torveto.Services.Analyzers;

namespace Torveto.Services;

/// <summary>
/// One Markdown file a day, days/&lt;user&gt;/yyyy-MM-dd.md next to the database, listing that
/// day's observations in time order.
/// </summary>
public static class DaySummaryFile
{
    public static void RebuildAll()
    {
        var dir = Path.Combine(Path.GetDirectoryName(Db.DbPath)!, "days", SyncStore.WorkspaceId);
        Directory.CreateDirectory(dir);
        foreach (var day in ObservationPipeline.Rows("SELECT day, at, feature, value FROM observation WHERE user_id = @u ORDER BY day, at;").GroupBy(r => (string)r[0]))
            File.WriteAllLines(Path.Combine(dir, day.Key + ".md"),
                [$"# {day.Key}", .. day.Select(r => $"- {ObservationPipeline.Local((string)r[1]):HH:mm} {r[2]}：{r[3]}")]);
    }
}
