using UserNotifications;
using Foundation;
using Torveto.Data;
using Torveto.Services;
using Torveto.Services.Collector;
using Torveto.Services.Reminder;
using Torveto.Services.Sync;
using Torveto.Services.Web;

namespace Torveto.Services;

/// <summary>
/// iOS 本地通知：每条待办一条一次性本地通知，排在它自己的 nextRunAt 上；
/// 每次重建时整表替换 pending 通知集合（不是增量 diff，避免一次重建里漏一条就静默丢提醒）。
/// </summary>
public static partial class IosNotifications {
    public const string CategoryId = "torveto_reminder";
    public const string ActionDone = "done";
    public const string ActionSnooze = "snooze";
    public const string UserInfoItemId = "item_id";
    internal const string ScheduledPrefix = "torveto-rem-";

    static IosNotificationDelegate? _delegate;
    static int _reconciling;
    public static event Action<UNAuthorizationStatus>? StatusChanged;
    static int _authRequested;

    /// <summary>App 一启动就调用一次：设置通知中心代理（之后 app 在前台时一样弹横幅，否则系统默认吞掉前台通知）
    /// 并读一次现有授权状态上报给 UI。真触发授权弹窗只在 RequestAuthorization 里做一次。</summary>
    public static void Bootstrap() {
        try {
            _delegate ??= new IosNotificationDelegate();
            UNUserNotificationCenter.Current.Delegate = _delegate;
            UNUserNotificationCenter.Current.GetNotificationSettings(settings => {
                NSThread.MainThread.BeginInvokeOnMainThread(() => StatusChanged?.Invoke(settings.AuthorizationStatus));
            });
        }
        catch (Exception ex) { App.LogInfo($"Notifications bootstrap failed: {ex.Message}"); }
    }

    /// <summary>用户第一次开“推送提醒”开关时调用：申请授权（.Denied 时系统会直接返回而不再弹窗）。</summary>
    public static void RequestAuthorization() {
        if (Interlocked.Exchange(ref _authRequested, 1) == 1) return;
        try {
            UNUserNotificationCenter.Current.RequestAuthorization(
                UNAuthorizationOptions.Alert | UNAuthorizationOptions.Sound | UNAuthorizationOptions.Badge,
                (granted, error) => {
                    if (error is not null) App.LogInfo($"Notifications auth error: {error.LocalizedDescription}");
                    UNUserNotificationCenter.Current.GetNotificationSettings(settings => {
                        NSThread.MainThread.BeginInvokeOnMainThread(() => StatusChanged?.Invoke(settings.AuthorizationStatus));
                    });
                });
        }
        catch (Exception ex) { App.LogInfo($"Notifications request auth failed: {ex.Message}"); }
    }

    public static void RunSelfTest() {
    }

    /// <summary>注册锁屏/下拉可用的动作按钮（标记已读、推迟 3 分钟）。</summary>
    public static void RegisterCategories() {
        try {
            var done = UNNotificationAction.FromIdentifier(ActionDone, "标记已读", UNNotificationActionOptions.None);
            var snooze = UNNotificationAction.FromIdentifier(ActionSnooze, "推迟 3 分钟", UNNotificationActionOptions.None);
            var cat = UNNotificationCategory.FromIdentifier(
                CategoryId, [done, snooze], [], UNNotificationCategoryOptions.CustomDismissAction);
            UNUserNotificationCenter.Current.SetNotificationCategories(new NSSet<UNNotificationCategory>(cat));
        }
        catch (Exception ex) { App.LogInfo($"Notifications regcat failed: {ex.Message}"); }
    }

    /// <summary>把待办分组转成本地通知计划，交给 ReplaceScheduled 整表重建。</summary>
    public static void ShowReminder(ReminderService svc, IReadOnlyList<ReminderGroup> groups) {
        try {
            if (!HasPermission || !groups.SelectMany(g => g.Items).Any()) return;
            var plans = new List<(string Id, string Pid, string Title, DateTime Trigger)>();
            foreach (var group in groups) {
                foreach (var item in group.Items) {
                    var trigger = ParseUtc(item.NextRunAt);
                    if (trigger is null) continue;
                    var timeText = trigger.Value.ToDeviceLocalTime().ToString("MM-dd HH:mm");
                    string title;
                    if (group.IsRecurring) title = $"⏰ {timeText} 重复提醒：{item.Title}";
                    else if (item.Kind == "due") title = $"📌 {timeText} 事项截止：{item.Title}";
                    else if (group.Items.Count > 1) title = $"⏰ {timeText} {item.Title}（另有 {group.Items.Count - 1} 条）";
                    else title = $"⏰ {timeText} {item.Title}";
                    plans.Add((item.Id, Trimmed(item.Pid), Trimmed(title), trigger.Value));
                }
            }
            ReplaceScheduled(plans);
        }
        catch (Exception ex) { App.LogInfo($"Notifications show failed: {ex.Message}"); }
    }

    /// <summary>整表重建一次 pending 通知集合：先取消所有旧的 prefix（默认 torveto-rem-）通知，
    /// 再按现在的 plans 全量重排。plans 为空表示没有待办，旧通知会被全部清掉。</summary>
    public static void ReplaceScheduled(IReadOnlyList<(string Id, string Pid, string Title, DateTime Trigger)> plans, string prefix = ScheduledPrefix) {
        try {
            if (plans.Count == 0 && Interlocked.Exchange(ref _reconciling, 1) == 1) return;
            var center = UNUserNotificationCenter.Current;
            center.GetPendingNotificationRequests(pending => {
                var oldKeys = pending
                    .Where(r => r.Identifier.StartsWith(prefix, StringComparison.Ordinal))
                    .Select(r => r.Identifier).ToArray();
                if (oldKeys.Length > 0) center.RemovePendingNotificationRequests(oldKeys);
                foreach (var plan in plans) {
                    var content = new UNMutableNotificationContent {
                        Title = plan.Title, Body = "", CategoryIdentifier = CategoryId, ThreadIdentifier = plan.Pid, Sound = UNNotificationSound.Default,
                        UserInfo = NSDictionary.FromObjectAndKey(Foundation.NSString.FromObject(plan.Id), Foundation.NSString.FromObject(UserInfoItemId))
                    };
                    content.Badge = 1;
                    var comps = NSCalendar.CurrentCalendar.Components(
                        NSCalendarUnit.Year | NSCalendarUnit.Month | NSCalendarUnit.Day | NSCalendarUnit.Hour | NSCalendarUnit.Minute,
                        NSDate.FromTimeIntervalSince1970(new DateTimeOffset(plan.Trigger).ToUnixTimeSeconds()));
                    var trigger = UNCalendarNotificationTrigger.CreateTrigger(comps, false);
                    var req = UNNotificationRequest.FromIdentifier($"{prefix}{plan.Id}", content, trigger);
                    center.AddNotificationRequest(req, err => { if (err is not null) App.LogInfo($"Notifications add failed: {err.LocalizedDescription}"); });
                }
                if (plans.Count > 0) App.LogInfo($"Notifications reconciled {plans.Count} items");
                NSThread.MainThread.BeginInvokeOnMainThread(() => _reconciling = 0);
            });
        }
        catch (Exception ex) { App.LogInfo($"Notifications replace failed: {ex.Message}"); NSThread.MainThread.BeginInvokeOnMainThread(() => _reconciling = 0); }
    }

    /// <summary>把所有已送达但尚未清掉的 torveto-rem-* 通知数量记一条日志。</summary>
    public static void LogDelivered() {
        try {
            UNUserNotificationCenter.Current.GetDeliveredNotifications(list => {
                int mine = list.Count(n => n.Request?.Identifier.StartsWith(ScheduledPrefix, StringComparison.Ordinal) == true);
                App.LogInfo($"Notifications delivered: total={list.Length} mine={mine}");
            });
        }
        catch { }
    }

    public static void CancelAllScheduled() {
        try {
            var center = UNUserNotificationCenter.Current;
            center.GetPendingNotificationRequests(pending => {
                var keys = pending.Where(r => r.Identifier.StartsWith(ScheduledPrefix, StringComparison.Ordinal))
                    .Select(r => r.Identifier).ToArray();
                if (keys.Length > 0) center.RemovePendingNotificationRequests(keys);
            });
            center.GetDeliveredNotifications(list => {
                var keys = list.Where(n => n.Request?.Identifier.StartsWith(ScheduledPrefix, StringComparison.Ordinal) == true)
                    .Select(n => n.Request!.Identifier).ToArray();
                if (keys.Length > 0) center.RemoveDeliveredNotifications(keys);
            });
        }
        catch (Exception ex) { App.LogInfo($"Notifications cancel failed: {ex.Message}"); }
    }
}

/// <summary>通知中心代理：保证 app 在前台时通知也能弹出横幅，并把通知按钮接回已有的待办操作。</summary>
public sealed class IosNotificationDelegate : UNUserNotificationCenterDelegate {
    [Preserve(Conditional = false)]
    public override void DidReceiveNotificationResponse(UNUserNotificationCenter center, UNNotificationResponse response, Action completionHandler) {
        try {
            var req = response.Notification.Request;
            if (req.Identifier.StartsWith(IosNotifications.ScheduledPrefix, StringComparison.Ordinal)) {
                var itemId = response.Notification.Request.Content.UserInfo.TryGetValue(
                    Foundation.NSString.FromObject(IosNotifications.UserInfoItemId), out var raw) ? raw?.Description : null;
                if (response.ActionIdentifier == IosNotifications.ActionDone) {
                    if (!string.IsNullOrWhiteSpace(itemId)) App.MarkReminderDone(itemId);
                } else if (response.ActionIdentifier == IosNotifications.ActionSnooze) {
                    App.SnoozeAllReminders(3);
                } else {
                    // 点按通知本身也视为“知道了”：标记已读，避免同一条待办再次弹出。
                    if (!string.IsNullOrWhiteSpace(itemId)) App.MarkReminderDone(itemId);
                }
            }
        }
        finally { completionHandler(); }
    }

    [Preserve(Conditional = false)]
    public override void WillPresentNotification(UNUserNotificationCenter center, UNNotification notification, Action<UNNotificationPresentationOptions> completionHandler) {
        completionHandler(UNNotificationPresentationOptions.Banner | UNNotificationPresentationOptions.Sound | UNNotificationPresentationOptions.List);
    }
}
