using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using Torveto.Data;
using Torveto.Services;
using Torveto.Services.Collector;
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
    public static string Origin { get; [MethodImpl(MethodImplOptions.NoInlining)] private set; } = WebServer.OriginFor(WebServer.BackendPort);
    public static bool Ready { get; [MethodImpl(MethodImplOptions.NoInlining)] private set; } = false;
    public static string LastError { get; [MethodImpl(MethodImplOptions.NoInlining)] private set; } = "";
    private static WebServer? _server;
    private static readonly object _gate = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Start() {
        lock (_gate) { if (Ready || _server is not null) return; }
        Task.Run(RunCore);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Run() {
        lock (_gate) { if (Ready || _server is not null) return; }
        RunCore();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void RunCore() {
        try {
            App.DataDir = FileBackup.DataDirFor(AppEnv.IosPlatform.ResolveDataRoot());
            App.SetLogPath(Path.Combine(App.DataDir, "torveto-boot.log"));
            App.LogInfo($"iOS boot start pid={Environment.ProcessId}");

            App.Config = AppConfig.Load(App.DataDir);
            App.LogInfo("iOS config loaded");
            App.Memory = new MemoryService(
                Path.Combine(App.DataDir, Constants.MemorySqlite),
                Path.Combine(App.DataDir, Constants.RagIndexSqlite));
            App.Memory.Initialize();
            App.LogInfo("iOS memory ready");
            App.Search = new SearchService(App.Memory);
            Currents.Sources = new List<IMessageSource>();
            App.Collector = new CollectorService(App.Memory);
            App.Collector.EventBus = Currents.EventBus;
            App.RefreshSources();
            App.Sync = new SyncService(App.Memory) { EventBus = Currents.EventBus, Collector = App.Collector };
            App.Reminder = new ReminderService(App.Memory);
            App.PresentReminder = (_, groups) => IosNotifications.ShowReminder(App.Reminder, groups);
            App.LogInfo("iOS services ready");
            IosNotifications.Bootstrap();

            string deviceId;
            try { deviceId = IosKeychain.GetOrCreateDeviceId(); } catch { deviceId = App.Config.DeviceId; }
            Currents.EventBus.EncryptionKeyResolver = () => {
                if (App.Sync.IsLocked()) App.Sync.Unlock();
                return App.Sync.GetKey() ?? throw new InvalidOperationException("端到端加密密钥不可用。");
            };
            if (Currents.ConnectedPeer is { IsConfigured: true } peer) Currents.EventBus.AttachPeer(peer, deviceId);
            if (Currents.OpenClawPeer is { IsConfigured: true } claw) Currents.EventBus.AttachPeer(claw, deviceId);
            App.LogInfo("iOS event bus ready");

            _server = new WebServer(App.Api, [], BackendFilesDir(), port: WebServer.BackendPort, bindHost: "127.0.0.1");
            _server.RunAsync();
            App.LogInfo($"iOS backend started {Origin}");
            lock (_gate) Ready = true;
            App.LogInfo("iOS boot ready");
        }
        catch (Exception ex) {
            App.LogInfo($"iOS boot failed: {ex}");
            lock (_gate) LastError = ex.Message;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void OnForeground() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void OnBackground() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Shutdown() { }

    static BootiOS() {
    }
}

/// <summary>JS → Native 通道。</summary>
public sealed class HostBridge : NSObject, IWKScriptMessageHandler {
    private readonly Action<string> _onMessage;
    public HostBridge(Action<string> onMessage) => _onMessage = onMessage;

    [Preserve(Conditional = false)]
    public void DidReceiveScriptMessage(WKUserContentController userContentController, WKScriptMessage message) {
    }
}
