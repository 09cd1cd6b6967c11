namespace Torveto.Services;

public static class TimelineAnnotationsDiagnostics
{
    /// <summary>
    /// Returns a line for the collector log, or null when there is nothing to report. The context
    /// is null when building it failed.
    /// The line gives how many memories the timeline holds over how many local days, and whether
    /// it is the user's active hour (tNow) and the latest message is of their usual kind (sNow).
    /// </summary>
    public static string? FlushTimelineCarrier(bool tNow, bool sNow, List<Memory> memories, VisualizationContext? context)
    {
        var items = memories.SelectMany(m => m.ActiveItems()).ToList();
        if (context == null || items.Count == 0) return null;
        var days = items.Select(i => i.CreatedAt.ToLocalTime().Date).Distinct().Count();
        return $"[Collector] timeline: {items.Count} 条记忆 / {days} 天" + (tNow ? "，正值活跃时段" : "") + (sNow ? "，最新消息来自常用来源" : "");
    }
}
