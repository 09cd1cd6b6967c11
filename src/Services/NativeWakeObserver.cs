/*
 * Runs a collection cycle each time the native wake notification is posted, and exposes the task
 * of the latest cycle.
 */
using Foundation;

namespace Torveto.Services;

/// <summary>原生唤醒通知：后台刷新醒来时，观察者跑一轮采集（与定时器同一个 collector、同一组 source）。</summary>
public static class NativeWakeObserver {
    /// <summary>
    /// The native side must post this exact name for a wake to be seen.
    /// </summary>
    public const string NativeWakeNotification = "TorvetoNativeWake";

    /// <summary>最近一次唤醒跑的那一轮采集；后台任务等它结束才报完成。</summary>
    public static Task Cycle { get; private set; } = Task.CompletedTask;

    /// <summary>启动时调用一次：此后每次唤醒跑一轮 CollectorService.RunCycleAsync。</summary>
    public static void Start() =>
        NSNotificationCenter.DefaultCenter.AddObserver(new NSString(NativeWakeNotification), wake => Cycle = App.Collector.RunCycleAsync());
}
