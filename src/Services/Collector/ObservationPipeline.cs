using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Torveto.Data;
using Torveto.Models;
using Torveto.Services.Collector;
using Torveto.Services.Providers;

namespace Torveto.Services.Analyzers;

/// <summary>
/// The collector's records in the database (collected_message, observation), scoped to the
/// signed-in user like the repositories.
/// </summary>
public class ObservationPipeline
{
    /// <summary>
    /// The last record saved raw; the collector compares it with LastClassified to see whether
    /// analysis has caught up.
    /// </summary>
    public static ImportedItem? LastSavedRaw { get; set; }
    /// <summary>
    /// The last record analysed.
    /// </summary>
    public static ImportedItem? LastClassified { get; set; }

    /// <summary>The records saved raw and how many of them are analysed.</summary>
    public static (int raw, int classified) CountsDiagnostics()
    {
        var row = Rows("SELECT COUNT(*), COUNT(CASE WHEN json_extract(json, '$.AnalysisStatus') = 'analyzed' THEN 1 END) FROM collected_message WHERE user_id = @u;")[0];
        return (Convert.ToInt32(row[0]), Convert.ToInt32(row[1]));
    }

    /// <summary>
    /// A record whose id is already saved throws a SqliteException.
    /// </summary>
    public void SaveRaw(CollectedMessage message)
    {
        Exec("INSERT INTO collected_message (user_id, id, json) VALUES (@u, @id, @json);",
            ("@id", message.MessageId), ("@json", JsonSerializer.Serialize(message)));
        AppEvents.RaiseItemIngested(message.Subject ?? SimpleLocalProvider.Abstract(message.Content, 30), message.MessageId);
    }

    /// <summary>
    /// One line for the record's local day: its subject (or author) and an abstract of its content.
    /// </summary>
    public void AppendObservation(CollectedMessage message) =>
        Exec("INSERT INTO observation (user_id, message_id, day, at, feature, value) VALUES (@u, @id, @day, @at, @f, @v);",
            ("@id", message.MessageId), ("@at", message.TimestampUtc), ("@f", message.Subject ?? message.Author),
            ("@day", Local(message.TimestampUtc).ToString("yyyy-MM-dd")),
            ("@v", SimpleLocalProvider.Abstract(message.Content, 30)));

    /// <summary>
    /// Classifies every record still pending analysis and stores the result with it. With none
    /// left pending, the last record saved raw counts as analysed.
    /// </summary>
    public void AppendAnalyses(RuleBasedAnalyzer analyzer)
    {
        var pending = Rows("SELECT json FROM collected_message WHERE user_id = @u AND json_extract(json, '$.AnalysisStatus') = 'pending' ORDER BY rowid;")
            .Select(r => JsonSerializer.Deserialize<CollectedMessage>((string)r[0])!).ToList();
        foreach (var m in pending)
        {
            analyzer.Analyze(m);
            Exec("UPDATE collected_message SET json = @json WHERE user_id = @u AND id = @id;",
                ("@id", m.MessageId), ("@json", JsonSerializer.Serialize(m)));
        }
        if (pending.All(m => m.AnalysisStatus == "analyzed")) LastClassified = LastSavedRaw;
    }

    /// <summary>A record's ISO 8601 time in the device's time zone.</summary>
    internal static DateTimeOffset Local(string iso) => DateTimeOffset.Parse(iso, CultureInfo.InvariantCulture).ToLocalTime();

    /// <summary>Runs sql with @u bound to the user's scope and the given values; returns the rows changed.</summary>
    internal static int Exec(string sql, params (string Name, object? Value)[] values)
    {
        using var con = Db.Open();
        using var cmd = Command(con, sql, values);
        return cmd.ExecuteNonQuery();
    }

    /// <summary>Like Exec, for a query: its rows, each as its column values.</summary>
    internal static List<object[]> Rows(string sql, params (string Name, object? Value)[] values)
    {
        using var con = Db.Open();
        using var cmd = Command(con, sql, values);
        using var r = cmd.ExecuteReader();
        var rows = new List<object[]>();
        while (r.Read()) { var row = new object[r.FieldCount]; r.GetValues(row); rows.Add(row); }
        return rows;
    }

    private static SqliteCommand Command(SqliteConnection con, string sql, (string Name, object? Value)[] values)
    {
        var cmd = new SqliteCommand(sql, con);
        cmd.Parameters.AddWithValue("@u", SyncStore.WorkspaceId);
        foreach (var (name, value) in values) cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return cmd;
    }
}
