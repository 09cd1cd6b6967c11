using BackgroundTasks;
using Foundation;
using Torveto;
using Torveto.Data;
using Torveto.Services;

namespace Torveto.Services;

/// <summary>
/// iOS 进程内处理 app 自己需要拉取的后台 IM 轮询。
///
/// 行为说明：BGAppRefreshTask 仍然不能保证在锁屏、弱网或低电量下准时唤醒。
/// </summary>
public static class IosBackgroundRefresh {
    public const string TaskIdentifier = "com.torveto.recollect.refresh";

    public static string LastRegisterResult { get; private set; } = "";

    public static void Register() {
        bool ok = false;
        try {
            var handler = new Action<BGTask>(task => Handle(task as BGAppRefreshTask));
            ok = BGTaskScheduler.Shared.Register(TaskIdentifier, null, handler);
        }
        catch (Exception ex) {
            App.LogInfo($"iOS backgroundInline register exception: {ex.Message}");
        }
        LastRegisterResult = ok ? "ok" : "failed";
        App.LogInfo($"iOS backgroundInline bgRegister {TaskIdentifier} -> {LastRegisterResult}");
    }

    public static void Schedule() {
        try {
            var request = new BGAppRefreshTaskRequest(TaskIdentifier) {
                EarliestBeginDate = NSDate.FromTimeIntervalSinceNow(60)
            };
            BGTaskScheduler.Shared.Submit(request, error => {
                if (error is null) App.LogInfo("iOS BGAppRefreshTask scheduled");
                else App.LogInfo($"iOS BGAppRefreshTask submit failed: {error.LocalizedDescription}");
            });
        }
        catch (Exception ex) { App.LogInfo($"iOS BGAppRefreshTask submit exception: {ex.Message}"); }
    }

    private static void Handle(BGAppRefreshTask task) {
        if (task is null) {
            App.LogInfo("iOS BGAppRefreshTask wake but task unavailable");
            return;
        }
        App.LogInfo("iOS BGAppRefreshTask woke");
        NSNotificationCenter.DefaultCenter.PostNotificationName(
            NativeWakeObserver.NativeWakeNotification, null, NSDictionary.FromObjectAndKey(Foundation.NSString.FromObject("bgRefresh"), Foundation.NSString.FromObject("flow")));
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(28));
        task.ExpirationHandler = () => {
            try { cts.Cancel(); } catch { }
        };
        // 等这次唤醒跑的那一轮采集结束再报完成；超时或 iOS 收回时间时提前结束，报 false。
        try { NativeWakeObserver.Cycle.Wait(cts.Token); } catch { }
        task.SetTaskCompleted(NativeWakeObserver.Cycle.IsCompletedSuccessfully);
    }
}
