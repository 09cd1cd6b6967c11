namespace Torveto.Services.Analyzers;

/// <summary>
/// Turns already-analysed items into memories.
/// </summary>
public class SynthesisPipeline
{
    /// <summary>
    /// Each analysed record not yet made into a memory becomes an item with the record's id,
    /// content, time, subject as title and tags; the record keeps the item's id (Metadata.memory),
    /// so a memory deleted later is not made again.
    /// </summary>
    public void Run() => ObservationPipeline.Exec("""
        INSERT OR IGNORE INTO item (user_id, id, content, type, created_at, source_hash, title, tags)
        SELECT user_id, id, json_extract(json, '$.Body'), 'text', json_extract(json, '$.TimestampUtc'), id,
               json_extract(json, '$.Subject'), json_extract(json, '$.Tags')
        FROM collected_message
        WHERE user_id = @u AND json_extract(json, '$.AnalysisStatus') = 'analyzed' AND json_extract(json, '$.Metadata.memory') IS NULL;
        UPDATE collected_message SET json = json_set(json, '$.Metadata.memory', id)
        WHERE user_id = @u AND json_extract(json, '$.AnalysisStatus') = 'analyzed' AND json_extract(json, '$.Metadata.memory') IS NULL;
        """);
}
