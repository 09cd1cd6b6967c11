/*
 * Hosts the app's single web view on iOS and connects it to the backend running in the same
 * process. ViewDidLoad builds the web view and a hidden retry panel, waits briefly for the
 * backend, then loads the relay's low-power page. The nested delegates report each finished
 * navigation to OnPageLoaded, which runs the HostBridge handshake, and each failed one to
 * OnNavigationFailed, which shows either the retry panel or a boot-error alert. Messages the page
 * posts reach HostBridge, are moved to the main queue and are routed by their type field in
 * OnHostMessage; types it does not handle go to RecordingHost.
 */
using System.Text.Encodings.Web;
using CoreFoundation;
using Foundation;
using Torveto.Services.Meeting;
using UIKit;
using UserNotifications;
using WebKit;

namespace Torveto;

/// <summary>
/// iOS WebView shell.
///
/// The webview loads the embedded local frontend through the local HTTP server and
/// talks to it over HTTP/WebSocket exactly like the desktop shell, so every page
/// (cloud relay, setup, home, settings) behaves the same on iOS.
///
/// Difference from the desktop shell: the C# backend runs fully in-process on iOS,
/// so there is no local "backend" service and therefore no cloud-first boot.
/// Instead the webview is pointed straight at the relay; on an offline start the
/// cloud page native-navigates to ./index.html (the frontend is bundled locally
/// as Content/index.html, the same code the desktop build embeds).
/// </summary>
[System.Diagnostics.CodeAnalysis.SuppressMessage(
    "Trimming",
    "IL2026:RequiresUnreferencedCode",
    Justification = "AOT iOS build: MainViewController members are reachable via NSObject registrar.")]
[Register("MainViewController")]
public sealed class MainViewController : UIViewController
{
    /// <summary>
    /// These fields are assigned only in ViewDidLoad, through BuildWebView and BuildHint, so
    /// nothing may use them before that has run.
    /// </summary>
    private WKWebView _web = null!;
    private HostBridge _bridge = null!;
    private UIView _hintPanel = null!;
    private UILabel _hintLabel = null!;
    private UIActivityIndicatorView _spinner = null!;
    /// <summary>
    /// Built in ViewDidLoad around the bridge's PushJson, so recorder output goes straight into the
    /// page; while it is null, OnHostMessage drops any type it does not handle itself.
    /// </summary>
    private RecordingHost? _recorder;
    private bool _setupShown;
    private bool _pageLoaded;
    /// <summary>
    /// Set when a recording start has to wait for microphone permission; RequestRecordingStart
    /// clears it before it posts the start again, so one grant posts the start at most once.
    /// </summary>
    private bool _recordingPermissionPending;
    /// <summary>
    /// Makes sure the notification-denied alert appears at most once for each controller instance.
    /// </summary>
    private bool _notificationAlertShown;

    /// <summary>
    /// Console output and uncaught page errors are forwarded through the same torveto message
    /// handler as host messages, as js-log or js-error, and still reach the original console.
    /// </summary>
    private const string JsConsoleProxy = "(function () {\n  function send(type, args) {\n    try {\n      var text = Array.prototype.map.call(args, function (x) {\n        if (typeof x === 'string') return x;\n        try { return JSON.stringify(x); } catch (e) { return String(x); }\n      }).join(' ');\n      if (window.webkit && window.webkit.messageHandlers && window.webkit.messageHandlers.torveto) {\n        window.webkit.messageHandlers.torveto.postMessage(JSON.stringify({ type: type, message: text }));\n      }\n    } catch (e) { }\n  }\n  var log = console.log, warn = console.warn, err = console.error;\n  console.log = function () { send('js-log', arguments); log.apply(console, arguments); };\n  console.warn = function () { send('js-log', arguments); warn.apply(console, arguments); };\n  console.error = function () { send('js-error', arguments); err.apply(console, arguments); };\n  window.addEventListener('error', function (e) {\n    send('js-error', [e.message + ' @' + e.filename + ':' + e.lineno]);\n  });\n})();";

    [System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage(
        "Trimming",
        "IL2026:RequiresUnreferencedCode",
        Justification = "AOT iOS build: MainViewController members are reachable via NSObject registrar.")]
    public override void ViewDidLoad()
    {
        base.ViewDidLoad();
        View!.BackgroundColor = UIColor.Black;
        App.MainController = this;

        // Whatever thread the bridge calls back on, OnHostMessage always runs on the main queue,
        // so it may touch UIKit and the controller's fields.
        _bridge = new HostBridge(onHostMessage: json =>
            DispatchQueue.MainQueue.DispatchAsync(() => OnHostMessage(json)));
        _recorder = new RecordingHost(_bridge.PushJson);

        // Must come after the bridge is created, because BuildWebView registers _bridge as the
        // script message handler and gives it the web view.
        BuildWebView();
        BuildHint();

        // The local backend runs in this same process; wait for it to bind before
        // loading the page (so the first /api/handshake cannot beat the listener).
        _ = Task.Run(async () =>
        {
            // If boot has already failed there is nothing to wait for and the page loads at once;
            // otherwise the wait is capped at three seconds.
            if (BootiOS.Error is null)
                await BootiOS.WaitReadyAsync(TimeSpan.FromSeconds(3)).ConfigureAwait(false);
            // LoadWeb changes the spinner, the panel and the web view, so it is posted back to the
            // main queue after the background wait.
            DispatchQueue.MainQueue.DispatchAsync(LoadWeb);
        });

        // Starts reminder reconciling whether or not the page has loaded; Reconcile returns early
        // until notification permission is granted.
        IosReminderScheduler.Start();
        try
        {
            // The answer is handled on the main queue because OnNotificationStatus may present an
            // alert. A throw here is only logged, so the rest of ViewDidLoad is not cut short.
            UNUserNotificationCenter.Current.GetNotificationSettings(settings =>
                DispatchQueue.MainQueue.DispatchAsync(() => OnNotificationStatus(settings.AuthorizationStatus)));
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[notify] status {ex.Message}");
        }
    }

    [System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage(
        "Trimming",
        "IL2026:RequiresUnreferencedCode",
        Justification = "WebKit user scripts are wired natively; no reflection on the Uno side.")]
    private void BuildWebView()
    {
        var config = new WKWebViewConfiguration
        {
            AllowsInlineMediaPlayback = true,
            MediaTypesRequiringUserActionForPlayback = WKAudiovisualMediaTypes.None,
            MediaPlaybackAllowsAirPlay = true
        };
        config.Preferences.SetValueForKey(NSNumber.FromBoolean(true), new NSString("developerExtrasEnabled"));
        config.Preferences.SetValueForKey(NSNumber.FromBoolean(true), new NSString("allowFileAccessFromFileURLs"));

        var controller = new WKUserContentController();
        // JsConsoleProxy posts to window.webkit.messageHandlers.torveto, so its log messages reach
        // this handler only if HostBridge.HandlerName is that same name.
        controller.AddScriptMessageHandler(_bridge, HostBridge.HandlerName);
        // The bridge script is injected at document end and into the main frame only, because the
        // last argument is true.
        controller.AddUserScript(new WKUserScript(
            new NSString(HostBridge.ChannelJs),
            WKUserScriptInjectionTime.AtDocumentEnd,
            true));
        // Injected at document start, so console calls and errors raised while the page is still
        // loading are already forwarded.
        controller.AddUserScript(new WKUserScript(
            new NSString(JsConsoleProxy),
            WKUserScriptInjectionTime.AtDocumentStart,
            true));
        config.UserContentController = controller;

        _web = new WKWebView(View!.Bounds, config)
        {
            AutoresizingMask = UIViewAutoresizing.FlexibleWidth | UIViewAutoresizing.FlexibleHeight,
            NavigationDelegate = new LocalNavigationDelegate(this),
            UIDelegate = new LocalUiDelegate(this)
        };
        // The Inspectable property exists only from iOS 16.4 on, so older systems skip it.
        if (OperatingSystem.IsIOSVersionAtLeast(16, 4))
            _web.Inspectable = true;

        // The bridge keeps the web view so it can push messages and replies back into the page.
        _bridge.WebView = _web;
        View.AddSubview(_web);
    }

    private void BuildHint()
    {
        // The 140×120 panel is centred by taking half its size (70 and 60) off the view's centre,
        // and flexible margins keep it centred when the view resizes.
        _hintPanel = new UIView(new CoreGraphics.CGRect(
            View!.Bounds.Width / 2 - 70, View.Bounds.Height / 2 - 60, 140, 120))
        {
            BackgroundColor = UIColor.SecondarySystemBackground,
            Hidden = true,
            AutoresizingMask = UIViewAutoresizing.FlexibleMargins
        };
        _hintPanel.Layer.CornerRadius = 16;

        // Inside the 120-point-high panel, the label fills 14–70 and the button 76–110, with the
        // same 14-point inset on each side.
        _hintLabel = new UILabel(new CoreGraphics.CGRect(14, 14, 112, 56))
        {
            Text = "云端未可达",
            TextAlignment = UITextAlignment.Center,
            Font = UIFont.SystemFontOfSize(15),
            Lines = 2,
            AdjustsFontSizeToFitWidth = true
        };
        _hintPanel.AddSubview(_hintLabel);

        var btn = new UIButton(UIButtonType.System)
        {
            Frame = new CoreGraphics.CGRect(14, 76, 112, 34)
        };
        btn.SetTitle("重试", UIControlState.Normal);
        // Retry simply runs LoadWeb again, which hides this panel and restarts the spinner.
        btn.TouchUpInside += (_, _) => LoadWeb();
        _hintPanel.AddSubview(btn);

        View.AddSubview(_hintPanel);

        _spinner = new UIActivityIndicatorView(UIActivityIndicatorViewStyle.Medium)
        {
            Center = new CoreGraphics.CGPoint(View.Bounds.Width / 2, View.Bounds.Height / 2),
            HidesWhenStopped = true,
            AutoresizingMask = UIViewAutoresizing.FlexibleMargins
        };
        View.AddSubview(_spinner);
    }

    private void LoadWeb()
    {
        // Boot errors and diagnostics are only logged here and the load goes ahead anyway; if
        // navigation then fails, OnNavigationFailed shows the boot-error alert instead of the
        // retry panel.
        if (BootiOS.Error is not null)
            System.Console.Error.WriteLine($"[boot] backend not running: {BootiOS.Error}");
        var diag = BootiOS.Diagnostics;
        if (!string.IsNullOrEmpty(diag))
        {
            // Diagnostics come as one newline-separated string and are logged one prefixed line at
            // a time.
            foreach (var line in diag.Split('\n'))
                System.Console.Error.WriteLine($"[boot] {line}");
        }

        // The first page always comes from the relay with platform=ios in the query; OnPageLoaded
        // later finds "low-power" in this URL and picks the relay handshake.
        var url = $"{HostBridge.RelayBase}/low-power?platform=ios";
        // Resetting the flags and hiding the panel puts every retry in the same state as the first
        // load.
        _setupShown = false;
        _pageLoaded = false;
        _hintPanel.Hidden = true;
        _spinner.StartAnimating();
        _web.LoadRequest(new NSUrlRequest(new NSUrl(url)));
    }

    private void ShowBootError()
    {
        var error = BootiOS.Error;
        ShowAlert("後端啟動失敗",
            error is not null ? $"{error.Message}\n\n{error.StackTrace}" : "本地服務未能啟動。");
    }

    /// <summary>Webview page (the home page). Handshake then native-navigate.</summary>
    internal void OnPageLoaded()
    {
        _pageLoaded = true;
        _spinner.StopAnimating();
        _hintPanel.Hidden = true;
        // Lowercasing lets "Low-Power" match as well. A null URL becomes an empty string and leads
        // to the "web" handshake, and so does the offline ./index.html page.
        var path = (_web.Url?.AbsoluteString ?? "").ToLowerInvariant();
        var isMobileLow = path.Contains("low-power") || path.Contains("cloud-low-power");
        // Runs after every finished navigation, including in-page ones, so each page gets its own
        // handshake and frontend-ready message.
        _bridge.Handshake(isMobileLow ? "relay" : "web");
        _bridge.Post("host:frontend-ready", new { });
    }

    private void OnHostMessage(string json)
    {
        // Messages longer than 120 characters are cut to their first 120 for the log.
        HostBridge.Log($"host:msg {(json.Length > 120 ? json.Substring(0, 120) : json)}");
        string? type;
        // A message that cannot be parsed is logged and dropped, and the page gets no reply to it.
        try
        {
            type = HostBridge.ParseObject(json).GetStringOrNull("type");
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[host-bridge] {ex.Message}");
            return;
        }

        switch (type)
        {
            case "host:recording-state":
                // A change in recording state triggers a reminder reconcile; this message is not
                // passed on to the recorder.
                IosReminderScheduler.Reconcile();
                break;
            case "host:open-external":
                OpenExternal(json);
                break;
            case "host:share-file":
                ShareExportedFile(json);
                break;
            case "host:snapshot":
            {
                try
                {
                    // Every snapshot request gets a host:snapshot:reply: an error for a blank id,
                    // the exception message if building fails, or the fields of the built session.
                    var peek = HostBridge.ParseObject(json);
                    var id = peek.GetStringOrNull("id");
                    if (string.IsNullOrWhiteSpace(id))
                    {
                        _bridge.Post("host:snapshot:reply", new { error = "empty id" });
                    }
                    else
                    {
                        // preferNew counts as true when the message leaves it out.
                        var preferNew = HostBridge.ParseBool(json, "preferNew", defaultValue: true);
                        var sess = SessionSnapshot.Build(id, preferNew);
                        _bridge.Post("host:snapshot:reply", new
                        {
                            ok = true,
                            id = sess.Id,
                            variant = sess.Variant,
                            context = sess.Context,
                            receiptOverride = sess.ReceiptOverride,
                            messages = sess.Messages,
                            mentionMembers = sess.MentionMembers
                        });
                    }
                }
                catch (Exception ex)
                {
                    _bridge.Post("host:snapshot:reply", new { error = ex.Message });
                }
                break;
            }
            default:
                // Every other type goes to the recorder, and a null type is passed as ""; the
                // recorder replies through _bridge.Post.
                if (_recorder is null) return;
                var wasStarting = type == "host:recording-start";
                _recorder.Handle(type ?? "", json, _bridge.Post);
                // When a start has to wait for microphone permission, the system prompt is shown;
                // once permission is granted, the start is posted back to the page.
                if (wasStarting && _recorder.RecordingPermissionPending)
                {
                    _recordingPermissionPending = true;
                    RequestRecordingStart();
                }
                break;
        }
    }

    /// <summary>在系统浏览器中打开外部链接（LocalApi 的 open-external）。</summary>
    internal void PresentExternalUrl(System.Uri uri, string mode) =>
        DispatchQueue.MainQueue.DispatchAsync(() => UIApplication.SharedApplication.OpenUrl(new NSUrl(uri.AbsoluteUri)));

    /// <summary>
    /// Only well-formed absolute URLs are opened; anything else, including a missing url, is
    /// ignored without a reply.
    /// </summary>
    private void OpenExternal(string json)
    {
        var url = HostBridge.ParseObject(json).GetStringOrNull("url");
        if (!System.Uri.IsWellFormedUriString(url, System.UriKind.Absolute)) return;
        DispatchQueue.MainQueue.DispatchAsync(() =>
        {
            UIApplication.SharedApplication.OpenUrl(new NSUrl(url));
        });
    }

    /// <summary>
    /// Preview an exported file (handed to this process by the WebView JS as a data: URL)
    /// with the system share sheet. The page must not use location.href for blob:/data:
    /// URLs (the webview can go blank); instead we write the bytes here and present
    /// UIActivityViewController. iPad presents from a popover anchored at the center of
    /// the view; iPhone shows the native bottom sheet.
    /// </summary>
    private void ShareExportedFile(string json)
    {
        var url = HostBridge.ParseObject(json).GetStringOrNull("url");
        if (string.IsNullOrEmpty(url)) return;

        string path;
        try
        {
            // Everything after the first comma is decoded as base64; with no comma, the whole
            // string is decoded.
            var comma = url.IndexOf(',');
            var b64 = comma >= 0 ? url[(comma + 1)..] : url;
            var bytes = Convert.FromBase64String(b64);

            // For data: URLs, the header before the comma picks the file name through MimeTable,
            // with torveto-export as its base; any other input is saved as torveto-export.txt.
            var name = url.StartsWith("data:", StringComparison.OrdinalIgnoreCase)
                ? MimeTable.ResolveShareFileName(url.Substring(0, url.IndexOf(',')), "torveto-export")
                : "torveto-export.txt";
            // The file goes to the temp directory under a fixed name, so the next export with the
            // same name overwrites it.
            path = Path.Combine(Path.GetTempPath(), name);
            File.WriteAllBytes(path, bytes);
        }
        catch (Exception ex)
        {
            // A decode or write failure is shown as a page toast; the text is JavaScript-encoded
            // so quotes in the exception message cannot break the string literal.
            _web.EvaluateJavaScript(
                $"Root.toast('{JavaScriptEncoder.Default.Encode("分享失败: " + ex.Message)}')", null);
            return;
        }

        DispatchQueue.MainQueue.DispatchAsync(() =>
        {
            var activity = new UIActivityViewController(new[] { NSUrl.FromFilename(path) }, null);
            // A popover controller exists only where the sheet is shown as a popover, and it then
            // needs an anchor; a 1×1 rect at the view's centre serves as that anchor.
            if (activity.PopoverPresentationController is { } popover)
            {
                popover.SourceView = View!;
                popover.SourceRect = new CoreGraphics.CGRect(
                    View!.Bounds.Width / 2, View.Bounds.Height / 2, 1, 1);
            }
            PresentViewController(activity, true, null);
        });
    }

    /// <summary>
    /// WKWebView strips getUserMedia; surface the native allow/deny dialog,
    /// then ask the page to start again once permission is granted.
    /// </summary>
    private async void RequestRecordingStart()
    {
        // Because this method is async void, OnHostMessage goes on without waiting for the user's
        // answer.
        var session = AVFoundation.AVAudioSession.SharedInstance();
        var granted = await session.RequestRecordPermissionAsync();
        if (granted)
        {
            // The flag check posts the start only if a request is still pending.
            if (_recordingPermissionPending)
            {
                _recordingPermissionPending = false;
                _bridge.Post("host:recording-start", new { });
            }
            return;
        }
        // A denial only shows the alert and posts nothing to the page.
        ShowMicDenied();
    }

    private void ShowMicDenied()
    {
        ShowAlert("需要麦克风权限",
            "识意需要麦克风权限来录制会议。请在系统设置 > 隱私 > 麦克风中开启。");
    }

    private void ShowDataDir()
    {
        var dir = BootiOS.DataDir ?? "-";
        ShowAlert("本地数据目录", dir);
    }

    private void ShowAlert(string title, string message)
    {
        // Used for boot errors, the microphone hint and page alerts; its one action does nothing
        // beyond closing the alert.
        var alert = UIAlertController.Create(title, message, UIAlertControllerStyle.Alert);
        alert.AddAction(UIAlertAction.Create("好", UIAlertActionStyle.Default, _ => { }));
        PresentViewController(alert, true, null);
    }

    internal void OnNavigationFailed(string message)
    {
        _spinner.StopAnimating();
        Console.Error.WriteLine($"[boot] navigation failed: {message}");
        // A failed backend boot comes first: its message and stack trace are shown instead of the
        // retry panel.
        if (BootiOS.Error is not null)
        {
            ShowBootError();
            return;
        }
        _hintLabel.Text = "云端未可达";
        _hintPanel.Hidden = false;
    }

    /// <summary>
    /// First-launch notification permission: if the user has never chosen, show
    /// a native dialog. After they grant it, the JS page flips to the connected UI.
    /// </summary>
    private void OnNotificationStatus(UNAuthorizationStatus status)
    {
        // NotDetermined starts the system prompt and Denied shows the settings alert; any other
        // status needs nothing here.
        if (status == UNAuthorizationStatus.NotDetermined)
        {
            // The page polls HostUi.hasPermission every 500 ms and enters the connected state once
            // this resolves; IosNotifications reports the answer through StatusChanged.
            Services.IosNotifications.RequestAuthorization();
            return;
        }
        if (status == UNAuthorizationStatus.Denied)
        {
            ShowNotificationDeniedAlert();
        }
    }

    private void ShowNotificationDeniedAlert()
    {
        if (_notificationAlertShown) return;
        _notificationAlertShown = true;
        var alert = UIAlertController.Create(
            "請先開啟通知",
            "連線前需要允許通知，以便提醒事項與版本更新。請到「設定」開啟通知權限；若已開啟，請關閉 App 後重新進入。",
            UIAlertControllerStyle.Alert);
        // Opens this app's page in the system Settings app.
        alert.AddAction(UIAlertAction.Create("去設定", UIAlertActionStyle.Default, _ =>
        {
            UIApplication.SharedApplication.OpenUrl(
                new NSUrl(UIApplication.OpenSettingsUrlString));
        }));
        alert.AddAction(UIAlertAction.Create("稍後", UIAlertActionStyle.Cancel, _ => { }));
        PresentViewController(alert, true, null);
    }

    public MainViewController()
    {
    }

    /// <summary>
    /// Allows every navigation and sends finish and failure callbacks to the owner; a failure
    /// before the page commits and one after it both take the same path.
    /// </summary>
    internal sealed class LocalNavigationDelegate : WKNavigationDelegate
    {
        private readonly MainViewController _owner;

        public LocalNavigationDelegate(MainViewController owner)
        {
            _owner = owner;
        }

        public override void DecidePolicy(WKWebView webView, WKNavigationAction navigationAction, Action<WKNavigationActionPolicy> decisionHandler)
        {
            // No URL filtering happens here: every navigation request is allowed.
            decisionHandler(WKNavigationActionPolicy.Allow);
        }

        public override void DidFinishNavigation(WKWebView webView, WKNavigation navigation)
        {
            _owner.OnPageLoaded();
        }

        public override void DidFailNavigation(WKWebView webView, WKNavigation navigation, NSError error)
        {
            _owner.OnNavigationFailed(error.LocalizedDescription);
        }

        public override void DidFailProvisionalNavigation(WKWebView webView, WKNavigation navigation, NSError error)
        {
            _owner.OnNavigationFailed(error.LocalizedDescription);
        }
    }

    /// <summary>
    /// Turns the page's alert, confirm and prompt dialogs into native alerts presented by the
    /// owner.
    /// </summary>
    internal sealed class LocalUiDelegate : WKUIDelegate
    {
        private readonly MainViewController _owner;

        public LocalUiDelegate(MainViewController owner)
        {
            _owner = owner;
        }

        public override void RunJavaScriptAlertPanel(WKWebView webView, string message, WKFrameInfo frame, Action completionHandler)
        {
            _owner.ShowAlert("", message);
            // The handler is called right after presenting, not when the user closes the alert, so
            // the page's alert() returns before the user taps.
            completionHandler();
        }

        public override void RunJavaScriptConfirmPanel(WKWebView webView, string message, WKFrameInfo frame, Action<bool> completionHandler)
        {
            var alert = UIAlertController.Create(null, message, UIAlertControllerStyle.Alert);
            // Cancel answers false and OK answers true; the handler runs only when the user taps a
            // button, which is when the page's confirm() returns.
            alert.AddAction(UIAlertAction.Create("取消", UIAlertActionStyle.Cancel, _ => completionHandler(false)));
            alert.AddAction(UIAlertAction.Create("好", UIAlertActionStyle.Default, _ => completionHandler(true)));
            _owner.PresentViewController(alert, true, null);
        }

        [Obsolete("WKUIDelegate text input is obsolete; kept for iOS 15 compatibility.")]
        public override void RunJavaScriptTextInputPanel(WKWebView webView, string prompt, string defaultText, WKFrameInfo frame, Action<string> completionHandler)
        {
            var alert = UIAlertController.Create(null, prompt, UIAlertControllerStyle.Alert);
            alert.AddTextField(field => field.Text = defaultText);
            // OK returns the field's current text, or "" if there is none; Cancel passes null,
            // which the page sees as a cancelled prompt.
            alert.AddAction(UIAlertAction.Create("好", UIAlertActionStyle.Default, _ =>
                completionHandler(alert.TextFields?.FirstOrDefault()?.Text ?? "")));
            alert.AddAction(UIAlertAction.Create("取消", UIAlertActionStyle.Cancel, _ => completionHandler(null!)));
            _owner.PresentViewController(alert, true, null);
        }
    }
}
