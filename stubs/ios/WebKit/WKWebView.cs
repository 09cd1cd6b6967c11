// Stand-in for the iOS SDK (WebKit): not Apple's code; only the members this app calls.
using CoreGraphics;
using Foundation;
using ObjCRuntime;
using UIKit;

namespace WebKit;

/// <summary>
/// A web view that does not render: a load fetches the URL over HTTP (5 s timeout) and reports the
/// outcome to the navigation delegate; page messages come from standard input instead of page script.
/// </summary>
public class WKWebView : UIView
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(5) };
    private static readonly object LiveGate = new();
    private static readonly List<WeakReference<WKWebView>> Live = new();

    private int _loadSeq;
    private (int Seq, WKNavigation Navigation, string Url)? _inFlight;

    public WKWebView(CGRect frame, WKWebViewConfiguration configuration)
        : base(frame)
    {
        Configuration = configuration;
        lock (LiveGate) Live.Add(new WeakReference<WKWebView>(this));
    }

    internal WKWebViewConfiguration Configuration { get; }

    public WKNavigationDelegate? NavigationDelegate { get; set; }

    public WKUIDelegate? UIDelegate { get; set; }

    /// <summary>
    /// Inspectable is only stored in this stub, while in WebKit it lets Safari's Web Inspector
    /// attach to the view.
    /// </summary>
    public bool Inspectable { get; set; }

    /// <summary>The URL of the page last loaded successfully.</summary>
    public NSUrl? Url { get; private set; }

    /// <summary>Starts loading; the navigation delegate hears the outcome on the main queue.</summary>
    public WKNavigation LoadRequest(NSUrlRequest request)
    {
        UIApplication.CheckMainThread("WKWebView.LoadRequest");
        var navigation = new WKNavigation();
        var url = request.Url.AbsoluteString ?? "";
        Host.Say($"webview load {url}");
        MainLoop.Post(() =>
        {
            void Decide(WKNavigationActionPolicy policy)
            {
                if (policy == WKNavigationActionPolicy.Allow) Start(navigation, url);
                else Host.Say($"webview load cancelled by the navigation delegate: {url}");
            }

            if (NavigationDelegate is { } d) d.DecidePolicy(this, new WKNavigationAction(request), Decide);
            else Decide(WKNavigationActionPolicy.Allow);
        });
        return navigation;
    }

    private void Start(WKNavigation navigation, string url)
    {
        // A new load cancels one still in flight, as WebKit does (NSURLErrorCancelled).
        if (_inFlight is { } old)
            Fail(old.Navigation, old.Url, NSError.Make("NSURLErrorDomain", -999, "cancelled"), announce: false);
        var seq = ++_loadSeq;
        _inFlight = (seq, navigation, url);
        _ = Task.Run(async () =>
        {
            var (ok, finalUrl, error) = await FetchAsync(url).ConfigureAwait(false);
            MainLoop.Post(() =>
            {
                if (_inFlight?.Seq != seq) return;
                _inFlight = null;
                if (ok)
                {
                    Url = new NSUrl(finalUrl);
                    Host.Say($"webview loaded {finalUrl}");
                    NavigationDelegate?.DidFinishNavigation(this, navigation);
                }
                else
                {
                    Fail(navigation, url, error!, announce: true);
                }
            });
        });
    }

    private void Fail(WKNavigation navigation, string url, NSError error, bool announce)
    {
        if (announce) Host.Say($"webview failed {url}: {error.LocalizedDescription}");
        // Every failure, cancellations included, goes to DidFailProvisionalNavigation in this stub
        // and DidFailNavigation is never called, while WebKit reports failures after a page has
        // committed through DidFailNavigation.
        NavigationDelegate?.DidFailProvisionalNavigation(this, navigation, error);
    }

    private static async Task<(bool Ok, string FinalUrl, NSError? Error)> FetchAsync(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            return (false, url, NSError.Make("NSURLErrorDomain", -1000, "bad URL"));
        try
        {
            switch (uri.Scheme)
            {
                case "about":
                    return (true, url, null);
                case "file":
                    return File.Exists(uri.LocalPath)
                        ? (true, url, null)
                        : (false, url, NSError.Make("NSURLErrorDomain", -1100, "The requested URL was not found on this server."));
                case "http":
                case "https":
                    using (var response = await Http.GetAsync(uri).ConfigureAwait(false))
                    {
                        // A non-2xx answer is a failed navigation here, with the HTTP status as
                        // the error code (a 404 gives code 404), while WebKit loads the error page
                        // and calls DidFinishNavigation.
                        if (response.IsSuccessStatusCode)
                            return (true, response.RequestMessage?.RequestUri?.AbsoluteUri ?? url, null);
                        var status = (int)response.StatusCode;
                        return (false, url, NSError.Make("NSURLErrorDomain", status, $"{status} {response.ReasonPhrase}"));
                    }
                default:
                    return (false, url, NSError.Make("NSURLErrorDomain", -1002, "unsupported URL"));
            }
        }
        catch (TaskCanceledException ex)
        {
            return (false, url, NSError.Make("NSURLErrorDomain", -1001, ex.Message));
        }
        catch (HttpRequestException ex)
        {
            return (false, url, NSError.Make("NSURLErrorDomain", -1004, ex.Message));
        }
        catch (Exception ex)
        {
            return (false, url, NSError.Make("NSURLErrorDomain", -1, ex.Message));
        }
    }

    /// <summary>Prints the script; the completion handler, if any, gets no result and no error.</summary>
    public void EvaluateJavaScript(string javascript, WKJavascriptEvaluationResult? completionHandler)
    {
        UIApplication.CheckMainThread("WKWebView.EvaluateJavaScript");
        Host.Say($"js: {javascript}");
        if (completionHandler is not null) MainLoop.Post(() => completionHandler(null!, null!));
    }

    /// <summary>A page message (one line of standard input) reaches every handler of every live web view.</summary>
    internal static void DeliverScriptMessage(string body)
    {
        List<WKWebView> views;
        lock (LiveGate)
        {
            Live.RemoveAll(w => !w.TryGetTarget(out _));
            views = Live.Select(w => w.TryGetTarget(out var v) ? v : null).OfType<WKWebView>().ToList();
        }
        if (views.Count == 0)
        {
            Host.Say("page message dropped: no web view is open");
            return;
        }
        foreach (var view in views)
        {
            var controller = view.Configuration.UserContentController;
            foreach (var (name, handler) in controller.Handlers)
            {
                var message = new WKScriptMessage { Body = new NSString(body), Name = name, WebView = view };
                MainLoop.Guarded(() => handler.DidReceiveScriptMessage(controller, message));
            }
        }
    }
}

/// <summary>Receives the result of EvaluateJavaScript.</summary>
public delegate void WKJavascriptEvaluationResult(NSObject result, NSError error);
