namespace Torveto.Services;

public static class TimelineAnnotationsDiagnostics
{
    /// <summary>
    /// Returns a line for the collector log, or null when there is nothing to report. The context
    /// is null when building it failed.
    /// </summary>
    public static string? FlushTimelineCarrier(bool tNow, bool sNow, List<Memory> memories, VisualizationContext? context) =>
        throw new NotImplementedException("issue 8");
}
