// Stand-in for the iOS SDK (WebKit): not Apple's code; only the members this app calls.
using Foundation;

namespace WebKit;

/// <summary>Settings a web view is created with.</summary>
public class WKWebViewConfiguration : NSObject
{
    public bool AllowsInlineMediaPlayback { get; set; }

    public WKAudiovisualMediaTypes MediaTypesRequiringUserActionForPlayback { get; set; } = WKAudiovisualMediaTypes.All;

    public bool MediaPlaybackAllowsAirPlay { get; set; } = true;

    public WKPreferences Preferences { get; set; } = new();

    public WKUserContentController UserContentController { get; set; } = new();
}

/// <summary>Web preferences; keys set by key-value coding are only stored.</summary>
public class WKPreferences : NSObject
{
    internal Dictionary<string, NSObject> Values { get; } = new();

    public void SetValueForKey(NSObject value, NSString key) => Values[(string)key!] = value;
}

/// <summary>Media kinds that need a tap before they play.</summary>
[Flags]
public enum WKAudiovisualMediaTypes : ulong
{
    None = 0,
    All = ulong.MaxValue,
}

/// <summary>Scripts added to pages and the native handlers pages post messages to.</summary>
public class WKUserContentController : NSObject
{
    private readonly List<WKUserScript> _scripts = new();

    internal List<(string Name, IWKScriptMessageHandler Handler)> Handlers { get; } = new();

    /// <summary>Adds a handler pages reach as window.webkit.messageHandlers.NAME; names must be unique.</summary>
    public void AddScriptMessageHandler(IWKScriptMessageHandler scriptMessageHandler, string name)
    {
        if (Handlers.Any(h => h.Name == name))
            throw new InvalidOperationException(
                $"Attempt to add script message handler with name '{name}' when one already exists.");
        Handlers.Add((name, scriptMessageHandler));
    }

    public void AddUserScript(WKUserScript userScript) => _scripts.Add(userScript);
}

/// <summary>A script injected into pages.</summary>
public class WKUserScript : NSObject
{
    public WKUserScript(NSString source, WKUserScriptInjectionTime injectionTime, bool isForMainFrameOnly)
    {
        Source = source;
        InjectionTime = injectionTime;
        IsForMainFrameOnly = isForMainFrameOnly;
    }

    internal NSString Source { get; }

    internal WKUserScriptInjectionTime InjectionTime { get; }

    internal bool IsForMainFrameOnly { get; }
}

/// <summary>When a user script runs.</summary>
public enum WKUserScriptInjectionTime : long
{
    AtDocumentStart = 0,
    AtDocumentEnd = 1,
}

/// <summary>Receives what a page posts to window.webkit.messageHandlers.NAME.</summary>
public interface IWKScriptMessageHandler
{
    void DidReceiveScriptMessage(WKUserContentController userContentController, WKScriptMessage message);
}

/// <summary>One message posted by a page.</summary>
public class WKScriptMessage : NSObject
{
    public NSObject Body { get; internal init; } = null!;

    public string Name { get; internal init; } = "";

    internal WKWebView? WebView { get; init; }
}

/// <summary>Identifies one page load.</summary>
public class WKNavigation : NSObject
{
}

/// <summary>What a navigation is about to load.</summary>
public class WKNavigationAction : NSObject
{
    internal WKNavigationAction(NSUrlRequest request) => Request = request;

    internal NSUrlRequest Request { get; }
}

/// <summary>Whether a navigation may go ahead.</summary>
public enum WKNavigationActionPolicy : long
{
    Cancel = 0,
    Allow = 1,
}

/// <summary>The frame a script dialog comes from.</summary>
public class WKFrameInfo : NSObject
{
}

/// <summary>Hears how page loads go; every method does nothing unless overridden (policy: allow).</summary>
public class WKNavigationDelegate : NSObject
{
    public virtual void DecidePolicy(WKWebView webView, WKNavigationAction navigationAction, Action<WKNavigationActionPolicy> decisionHandler) =>
        decisionHandler(WKNavigationActionPolicy.Allow);

    public virtual void DidFinishNavigation(WKWebView webView, WKNavigation navigation)
    {
    }

    public virtual void DidFailNavigation(WKWebView webView, WKNavigation navigation, NSError error)
    {
    }

    public virtual void DidFailProvisionalNavigation(WKWebView webView, WKNavigation navigation, NSError error)
    {
    }
}

/// <summary>Shows the page's alert/confirm/prompt dialogs natively.</summary>
public class WKUIDelegate : NSObject
{
    public virtual void RunJavaScriptAlertPanel(WKWebView webView, string message, WKFrameInfo frame, Action completionHandler) =>
        completionHandler();

    public virtual void RunJavaScriptConfirmPanel(WKWebView webView, string message, WKFrameInfo frame, Action<bool> completionHandler) =>
        completionHandler(false);

    [Obsolete("Kept for iOS 15 compatibility.")]
    public virtual void RunJavaScriptTextInputPanel(WKWebView webView, string prompt, string defaultText, WKFrameInfo frame, Action<string> completionHandler) =>
        completionHandler(null!);
}
