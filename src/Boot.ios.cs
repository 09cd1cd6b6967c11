using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text.Json;
using Torveto.Data;
using Torveto.Services;
using Torveto.Services.Collector;
using Torveto.Services.Reminder;
using Torveto.Services.Sync;
using Torveto.Services.Web;
using Foundation;
using BackgroundTasks;
using ObjCRuntime;
using UIKit;
using UserNotifications;
using WebKit;

namespace Torveto;

/// <summary>iOS 原生启动：后端在进程内运行，WKWebView 访问 localhost。</summary>
public static partial class BootiOS {
    public static string Origin { get; private set; } = WebServer.OriginFor(WebServer.BackendPort);
    public static bool Ready { get; private set; } = false;
    public static string LastError { get; private set; } = "";
    private static WebServer? _server;
    private static readonly object _gate = new();

    public static void Start() {
        lock (_gate) { if (Ready || _server is not null) return; }
        Task.Run(RunCore);
    }

    public static void Run() {
        lock (_gate) { if (Ready || _server is not null) return; }
        RunCore();
    }

    private static void RunCore() {
        try {
            App.DataDir = DataDirectory.DataDirFor(AppEnv.IosPlatform.ResolveDataRoot());
            App.SetLogPath(Path.Combine(App.DataDir, "torveto-boot.log"));
            App.LogInfo($"iOS boot start pid={Environment.ProcessId}");

            App.Config = AppConfig.Load(App.DataDir);
            App.LogInfo("iOS config loaded");
            Torveto.Services.MultiUser.AuthService.Initialize(App.DataDir);
            App.Memory = new MemoryService(App.DataDir, App.Config);
            App.Memory.Initialize();
            App.LogInfo("iOS memory ready");
            App.Search = new SearchService(App.Memory.Repo, App.Memory.Vectors, App.Memory.Ai);
            App.Sources = new List<IMessageSource>();
            App.Collector = new CollectorService(App.Memory);
            App.Collector.EventBus = App.EventBus;
            App.RefreshSources();
            App.Collector.Log += App.LogInfo;
            if (App.Config.AutoCollect) App.Collector.Start(Math.Max(1, App.Config.CollectIntervalMinutes));
            NativeWakeObserver.Start();
            App.Sync = new SyncService(App.Memory) { EventBus = App.EventBus, Collector = App.Collector };
            App.Reminder = new ReminderService(App.Memory);
            App.PresentReminder = (_, groups) => IosNotifications.ShowReminder(App.Reminder, groups);
            App.Reminder.Configure(App.Config.ReminderEnabled, App.Config.ReminderIntervalMinutes);
            App.Reminder.Start();
            App.LogInfo("iOS services ready");
            IosNotifications.Bootstrap();

            string deviceId;
            IosKeychain.SelfTest();
            try { deviceId = IosKeychain.GetOrCreateDeviceId(); } catch { deviceId = App.Config.DeviceId; }
            App.EventBus.EncryptionKeyResolver = () => {
                if (App.Sync.IsLocked()) App.Sync.Unlock();
                return App.Sync.GetKey() ?? throw new InvalidOperationException("端到端加密密钥不可用。");
            };
            if (App.ConnectedPeer is { IsConfigured: true } peer) App.EventBus.AttachPeer(peer, deviceId);
            if (App.OpenClawPeer is { IsConfigured: true } claw) App.EventBus.AttachPeer(claw, deviceId);
            App.LogInfo("iOS event bus ready");
            App.Sync.IntervalMinutes = App.Config.SyncIntervalMinutes;
            if (App.Config.SyncEnabled) App.Sync.Start();

            App.Api = new LocalApi(App.Memory, App.Search, App.Memory.Repo);
            _server = new WebServer(App.Api, [], BackendFilesDir(), port: WebServer.BackendPort, bindHost: "127.0.0.1");
            _server.RunAsync();
            App.LogInfo($"iOS backend started {Origin}");
            lock (_gate) Ready = true;
            App.LogInfo("iOS boot ready");
            _ready.TrySetResult();
        }
        catch (Exception ex) {
            App.LogInfo($"iOS boot failed: {ex}");
            lock (_gate) LastError = ex.Message;
            _bootError = ex;
            _ready.TrySetResult();
        }
    }

    public static void OnForeground() { }

    public static void OnBackground() { }

    public static void Shutdown() { }
}

/// <summary>JS → Native 通道。</summary>
public sealed partial class HostBridge : NSObject, IWKScriptMessageHandler {
    private readonly Action<string> _onMessage;
    public HostBridge(Action<string> onHostMessage) => _onMessage = onHostMessage;

    [Preserve(Conditional = false)]
    public void DidReceiveScriptMessage(WKUserContentController userContentController, WKScriptMessage message) {
        _onMessage(message.Body?.ToString() ?? "");
    }
}
