using Torveto.Services.Analyzers;

namespace Torveto.Services;

public partial class MemoryService
{
    public ObservationPipeline ObservationPipeline { get; } = new();
    public SynthesisPipeline SynthesisPipeline { get; } = new();

    /// <summary>
    /// Memories made from collected messages take the label of their message's category as a tag
    /// (CategoryLabel), once; returns how many memories changed.
    /// </summary>
    public int Adapt() => CategoryLabel.Sum(c => ObservationPipeline.Exec("""
        UPDATE item SET tags = json_insert(tags, '$[#]', @label)
        WHERE user_id = @u AND NOT EXISTS (SELECT 1 FROM json_each(item.tags) WHERE value = @label)
          AND id IN (SELECT json_extract(json, '$.Metadata.memory') FROM collected_message WHERE user_id = @u AND json_extract(json, '$.Category') = @cat);
        """, ("@label", c.Value), ("@cat", c.Key.ToString())));

    /// <summary>How many collected records have been made into memories.</summary>
    public int DebugCountState() => Count("SELECT COUNT(*) FROM collected_message WHERE user_id = @u AND json_extract(json, '$.Metadata.memory') IS NOT NULL;");

    /// <summary>How many days have a day summary (observations).</summary>
    public int DebugCountSummaries() => Count("SELECT COUNT(DISTINCT day) FROM observation WHERE user_id = @u;");

    private static int Count(string sql) => Convert.ToInt32(ObservationPipeline.Rows(sql)[0][0]);
}
