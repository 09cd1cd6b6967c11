using Torveto.Models;
using Torveto.Services.Collector;

namespace Torveto.Services.Analyzers;

public class ObservationPipeline
{
    /// <summary>
    /// The last record saved raw; the collector compares it with CountClassified to see whether
    /// analysis has caught up.
    /// </summary>
    public static ImportedItem? CountRaw { get; set; }
    /// <summary>
    /// The last record analysed.
    /// </summary>
    public static ImportedItem? CountClassified { get; set; }

    public static (int raw, int classified) CountsDiagnostics() => throw new NotImplementedException("issue 8");

    /// <summary>
    /// A record whose id is already saved throws a SqliteException.
    /// </summary>
    public void SaveRaw(CollectedMessage message) => throw new NotImplementedException("issue 8");
    public void AppendObservation(CollectedMessage message) => throw new NotImplementedException("issue 8");
    /// <summary>
    /// Classifies every record still pending analysis.
    /// </summary>
    public void AppendAnalyses(RuleBasedAnalyzer analyzer) => throw new NotImplementedException("issue 8");
}
