using System.Collections.Concurrent;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using Torveto.Models;
using Torveto.Services.MultiUser;
using Torveto.Services.Analyzers;
using Torveto.Services.Providers;
using Torveto.Services.Sync;

namespace Torveto.Services.Collector;

/// <summary>
/// Orchestrates polling of all registered IMessageSource implementations, saves raw
/// records, deduplicates, and invokes the analysis pipeline.
/// </summary>
public class CollectorService : IDisposable
{
    private readonly MemoryService _memory;
    private readonly RuleBasedAnalyzer _analyzer;
    private readonly List<IMessageSource> _sources = new();
    /// <summary>
    /// Time of each source's last completed poll, keyed by plugin id.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTimeOffset> _lastRun = new();
    private System.Threading.Timer? _timer;
    /// <summary>
    /// One permit: at most one cycle runs at a time.
    /// </summary>
    private readonly System.Threading.SemaphoreSlim _cycleGate =
        new(1, 1);

    public event Action<string>? Log;

    public EventBus? EventBus { get; set; }

    public bool Running { get; private set; }

    public IReadOnlyList<IMessageSource> Sources => _sources;

    public CollectorService(MemoryService memory)
    {
        _memory = memory;
        _analyzer = new RuleBasedAnalyzer();
    }

    public void SetSources(IEnumerable<IMessageSource> sources)
    {
        _sources.Clear();
        _sources.AddRange(sources);
    }

    public void Start(int intervalMinutes)
    {
        if (Running) return;
        Running = true;
        // The timer cannot await, so the task is discarded; the cycle gate serialises overlapping
        // ticks.
        void tick(object? state) => _ = RunCycleAsync(state);
        // The due time is zero, so the first cycle starts at once. intervalMinutes must be
        // positive.
        _timer = new System.Threading.Timer(tick, null,
            TimeSpan.Zero, TimeSpan.FromMinutes(intervalMinutes));
    }

    public void Stop()
    {
        // Disposing the timer does not wait for a cycle already running.
        _timer?.Dispose(); _timer = null; Running = false;
    }

    /// <summary>
    /// Performs one poll cycle across all enabled sources.
    /// Returns the total number of new records saved.
    /// </summary>
    public async Task<int> RunCycleAsync(
        object? state = null, CancellationToken ct = default)
    {
        // Timer ticks and a manual collection can both enter here.
        // Without this guard, two concurrent cycles each read LoadPending, see the
        // same rows, and classify every one twice.
        // The gate is acquired BEFORE the databases are resolved: a cycle that started
        // while the user was logged in must not then read and classify under whoever
        // logs in later.
        await _cycleGate.WaitAsync();
        // Every return below, the skip included, passes through the finally that releases the
        // gate.
        try
        {
        // Nothing logged in is a skip, said out loud, not a silent collection
        // into some other database.
        if (MultiUserPaths.CurrentCollectorUserId == null)
        {
            Log?.Invoke("[Collector] 未登录，采集周期已跳过");
            return 0;
        }
        int totalSaved = 0;

        foreach (var source in _sources)
        {
            if (!source.IsEnabled) continue;

            try
            {
                var records = (await source.FetchNewAsync(ct)).ToList();
                // An empty fetch still records the run time but skips MarkPolled.
                if (records.Count == 0) { _lastRun[source.PluginId] = DateTimeOffset.Now; continue; }

                int saved = 0;
                int deduped = 0;

                foreach (var record in records)
                {
                    // Per-record guard: one bad record must not abort the whole cycle.
                    int step = 0;
                    try
                    {
                        // Normalise timestamp: ensure UTC, fall back to now
                        if (DateTimeOffset.TryParse(record.TimestampUtc, out var parsed))
                            record.TimestampUtc = parsed.ToUniversalTime().ToString("o");
                        else
                            record.TimestampUtc = DateTimeOffset.UtcNow.ToString("o");

                        // Save raw record (ObservationPipeline.SaveRaw deduplicates via UNIQUE constraint)
                        step = 1;
                        // A duplicate id throws here at step 1, before anything is counted or
                        // analysed.
                        _memory.ObservationPipeline.SaveRaw(record);
                        ObservationPipeline.LastSavedRaw = ToItem(record);
                        saved++;

                        // Write the observation into its daily table
                        step = 2;
                        _memory.ObservationPipeline.AppendObservation(record);

                        // Run analysis (never crashes — all exceptions caught in analyzer)
                        step = 3;
                        _analyzer.Analyze(record);

                        // Analysis is folded into the same file: no second write.
                        step = 4;
                        ObservationPipeline.LastClassified = ToItem(record);
                    }
                    catch (SqliteException ex) when (ex.SqliteErrorCode == 19) // SQLITE_CONSTRAINT: the id is already stored
                    {
                        deduped++;
                    }
                    catch (Exception ex)
                    {
                        // A malformed record must not stop the batch. A record whose
                        // timestamp could not be normalised is salvaged with the
                        // current time.
                        if (step == 0)
                        {
                            try { record.TimestampUtc = DateTimeOffset.UtcNow.ToString("o"); }
                            catch { }
                            RuntimeLog.Error($"[Collector] timestamp 缺失，已以当前时间保存 ({record.MessageId})", ex);
                            _memory.ObservationPipeline.SaveRaw(record);
                            ObservationPipeline.LastSavedRaw = ToItem(record);
                            saved++;
                        }
                        else
                        {
                            // Log and continue rather than rethrow: a later analysis
                            // pass picks up records whose raw save succeeded.
                            RuntimeLog.Error($"[Collector] write-through 失败 step={step}（记录已保存，分析将在下次传递补上）({record.MessageId})", ex);
                            RuntimeLog.Error($"[Collector] 记录处理失败 step={step} ({record.MessageId})", ex);
                        }
                    }
                }

                // MarkPolled runs after the loop even when some records failed.
                source.MarkPolled(); _lastRun[source.PluginId] = DateTimeOffset.Now;
                var totals = ObservationPipeline.CountsDiagnostics();
                Log?.Invoke($"[Collector] {source.Name} 保存了 {saved} 条消息，"
                    + $"去重跳过 {deduped} 条 "
                    + $"[{totals.raw} 已采集 / {totals.classified} 已分析]");
                totalSaved += saved;
            }
            catch (Exception ex)
            {
                RuntimeLog.Error($"[Collector] 轮询 {source.Name} 失败", ex);
            }
        }

        // Downstream aggregation must run even when no new records arrived: the synthesis
        // engine is what turns already-analyzed items into memories.
        if (totalSaved > 0) Log?.Invoke($"[Collector] 共保存 {totalSaved} 条新消息");

        // Pick up anything that is still unclassified (directly-saved messages
        // from the AI/API routes land here as "pending"), so downstream layers
        // only ever read analyzed rows.
        _memory.ObservationPipeline.AppendAnalyses(_analyzer);
        RuntimeLog.Info($"[Collector] 已写入，chars/split={ModelDb.CharsPerToken}/{ModelDb.ClassifierFactor}");

        // Layers only run once classification has caught up. Otherwise a synthesis
        // cycle could see rows matched but not yet committed and mark them processed
        // without ever generating a memory.
        if (ObservationPipeline.LastSavedRaw?.Id != ObservationPipeline.LastClassified?.Id)
            Log?.Invoke($"[Collector] 采集与分析未齐（{ObservationPipeline.LastSavedRaw?.Id}/{ObservationPipeline.LastClassified?.Id}），本轮汇总延后");
        else try
        {
            _memory.SynthesisPipeline.Run();
            int drifted = _memory.Adapt();
            Log?.Invoke($"[Collector] memory: storyStates={_memory.DebugCountState()} " + $"summaries={_memory.DebugCountSummaries()} adaptations={drifted} model={ModelDb.CurrentModel}/{ModelDb.CurrentLang}({ModelDb.CharsPerToken}/{ModelDb.ClassifierFactor})");
            var (tNow, sNow, tChanged, sChanged) = UserStatsService.Recompute();
            // Viz artifacts are written in the same tick as the rows they summarise.
            // Pass just-adapted memories so both use the same per-entry characteristic set.
            VisualizationContext vctx; List<Memory> annotateMem;
            try { vctx = VisualizationContext.Build(); annotateMem = vctx.Memories; }
            catch { vctx = null!; annotateMem = []; }
            var carrierLog = TimelineAnnotationsDiagnostics.FlushTimelineCarrier(tNow, sNow, annotateMem, vctx);
            if (carrierLog != null) Log?.Invoke(carrierLog);
            DaySummaryFile.RebuildAll();
            if (tNow || sNow || tChanged || sChanged) Log?.Invoke($"[Collector] user prefs: tUA={tNow} sUA={sNow} tChanged={tChanged} sChanged={sChanged}");
        }
        catch (Exception ex) { Log?.Invoke($"[Collector] memory pipeline failed: {ex.Message}"); }
        return totalSaved;
        }
        finally { _cycleGate.Release(); }
    }

    /// <summary>
    /// Example: 300 characters of content keep the first 240 in MessageSummary.
    /// </summary>
    private static ImportedItem ToItem(CollectedMessage m) => new()
    {
        Id = m.MessageId,
        AgentId = "collector",
        TimestampUtc = m.TimestampUtc,
        MessageSummary = m.Content is { Length: > 240 } ? m.Content[..240] : m.Content,
        Intent = m.Type.ToString(),
        Domain = m.Author,
        Confidence = 0.5,
        AnalysisStatus = m.AnalysisStatus,
        Source = m.Source,
        Observations = new[]
        {
            new Observation { Feature = m.Subject ?? "", Value = SimpleLocalProvider.Abstract(m.Content, 30) }
        }
    };

    public void Dispose() => Stop();
}
