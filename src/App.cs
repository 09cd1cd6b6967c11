using System.Collections.Concurrent;
using System.Diagnostics;
using Torveto.Services;
using Torveto.Services.Collector;
using Torveto.Services.Reminder;
using Torveto.Services.Sync;
using Torveto.Services.Web;
using Foundation;

namespace Torveto;

/// <summary>全局单例容器：启动时装配的服务都从这里取。</summary>
public static class App {
    public static string DataDir { get; set; } = null!;
    public static AppConfig Config { get; set; } = null!;
    public static MemoryService Memory { get; set; } = null!;
    public static SearchService Search { get; set; } = null!;
    public static CollectorService Collector { get; set; } = null!;
    public static LocalApi Api { get; set; } = null!;
    public static SyncService Sync { get; set; } = null!;
    public static ReminderService Reminder { get; set; } = null!;
    public static Action<ReminderService, IReadOnlyList<ReminderGroup>>? PresentReminder { get; set; }
    public static List<IMessageSource> Sources { get; set; } = new();
    public static EventBus EventBus { get; } = new();
    public static SyncPeer? ConnectedPeer { get; set; }
    public static SyncPeer? OpenClawPeer { get; set; }
    public static Torveto.Data.RelationRepository Relations { get; } = new();
    /// <summary>数据库文件路径：SyncStore 与 MemoryService 打开的是同一个库。</summary>
    public static string DatabasePath => Path.Combine(DataDir, "torveto.db");
    public static MainViewController? MainController { get; set; }
    public static AiService Ai => Memory.Ai;
    public static Torveto.Services.Meeting.IAudioRecorder Recorder => new Torveto.Services.Meeting.IosAudioRecorder(Memory.Meeting);
    public static Torveto.Services.Meeting.IStreamingSpeechToText MakeStreamingStt() =>
        new Torveto.Services.Meeting.RotatingStreamingSpeechToText(Config, "", TimeSpan.FromMinutes(25));

    /// <summary>WebView 是否已 Navigate 到后端 Origin（启动页据此结束轮询）。</summary>
    public static bool UiReady { get; set; }

    private static string? _logPath;
    private static readonly object _logGate = new();

    public static void SetLogPath(string path) => _logPath = path;

    /// <summary>写诊断日志。</summary>
    public static void LogInfo(string msg) {
        try {
            var line = $"{DateTime.UtcNow:O} {msg}";
            Debug.WriteLine($"[torveto] {msg}");
            var path = _logPath;
            if (path == null) return;
            lock (_logGate) File.AppendAllText(path, line + Environment.NewLine);
        } catch {
            // 日志失败不影响主流程
        }
    }

    /// <summary>桥调用：从系统通知按钮标记已读（在主线程上同步执行）。</summary>
    public static void MarkReminderDone(string itemId) {
        void Run() {
            try { Reminder.Complete(itemId); LogInfo($"notify action read item={itemId}"); }
            catch (Exception ex) { LogInfo($"notify action read failed: {ex.Message}"); }
        }
        if (NSThread.IsMain) Run();
        else NSThread.MainThread.InvokeOnMainThread(Run);
    }

    /// <summary>桥调用：推迟所有待办提醒，避免稍后再次弹同一条提醒。</summary>
    public static void SnoozeAllReminders(int minutes) {
        void Run() {
            try { LogInfo($"notify action snooze minutes={Reminder.SnoozeAll("peek", minutes)}"); }
            catch (Exception ex) { LogInfo($"notify action snooze failed: {ex.Message}"); }
        }
        if (NSThread.IsMain) Run();
        else NSThread.MainThread.InvokeOnMainThread(Run);
    }

    public static void RefreshSources() {
        var all = new Torveto.Data.Repositories.SourceRepository().GetAll();
        string[] wanted;
        if (all.Count == 0) wanted = ["wechat", "qq", "telegram"];
        else wanted = all.Select(s => s.Id.ToLowerInvariant()).Distinct().ToArray();

        var sources = new List<IMessageSource>();
        void Add(string id, Func<IMessageSource> factory) {
            if (wanted.Contains(id)) sources.Add(factory());
        }
        Add("wechat", () => new WeChatMacSource());
        Add("qq", () => new QqMacSource());
        Add("telegram", () => new TelegramMacSource());
        if (!string.IsNullOrEmpty(Config.MeetingFolder)) sources.Add(new LocalFileMeetingSource(Config.MeetingFolder, Config.MeetingPattern ?? "*.txt", Config.MeetingRecursive));
        if (!string.IsNullOrEmpty(Config.SmsFolder)) sources.Add(new LocalFileQueueSmsSource(Config.SmsFolder, Config.SmsDeleteAfterProcess));
        App.Sources = sources;
        Collector.SetSources(App.Sources);
    }
}
