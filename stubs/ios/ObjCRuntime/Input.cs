// Stand-in for the iOS SDK (ObjCRuntime): not Apple's code; turns lines of standard input into what a person or iOS does.
using BackgroundTasks;
using UIKit;
using UserNotifications;
using WebKit;

namespace ObjCRuntime;

/// <summary>
/// Reads standard input on a background thread while the app runs:
/// <list type="bullet">
/// <item><c>{...}</c> — a page message, posted to every script message handler of the open web views;</item>
/// <item><c>tap ID [ACTION]</c> — the person taps a delivered notification (or one of its buttons);</item>
/// <item><c>bgtask ID</c> — iOS launches the registered background task;</item>
/// <item><c>alert TITLE</c> — the person taps that button of the alert on screen;</item>
/// <item><c>button TITLE</c> — the person taps that button on screen;</item>
/// <item><c>dismiss</c> — the person closes the share sheet (or other non-alert) on screen.</item>
/// </list>
/// Other lines are ignored. End of input ends the app.
/// </summary>
internal static class Input
{
    public static void Start(Action onEnd)
    {
        var thread = new Thread(() => Read(onEnd)) { IsBackground = true, Name = "ios-stub stdin" };
        thread.Start();
    }

    private static void Read(Action onEnd)
    {
        try
        {
            string? line;
            while ((line = Console.In.ReadLine()) is not null)
                Handle(line.TrimEnd('\r'));
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[ios] standard input failed: {ex.Message}");
        }
        onEnd();
    }

    private static void Handle(string line)
    {
        var text = line.Trim();
        if (text.StartsWith('{'))
        {
            MainLoop.Post(() => WKWebView.DeliverScriptMessage(text));
            return;
        }
        var space = text.IndexOf(' ');
        var verb = space < 0 ? text : text[..space];
        var rest = space < 0 ? "" : text[(space + 1)..].Trim();
        switch (verb)
        {
            case "tap" when rest.Length > 0:
            {
                var parts = rest.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                UNUserNotificationCenter.Current.Tap(parts[0], parts.Length > 1 ? parts[1] : null);
                break;
            }
            case "bgtask" when rest.Length > 0:
                BGTaskScheduler.Shared.Launch(rest);
                break;
            case "alert" when rest.Length > 0:
                MainLoop.Post(() => TapAlertButton(rest));
                break;
            case "button" when rest.Length > 0:
                MainLoop.Post(() => TapButton(rest));
                break;
            case "dismiss":
                MainLoop.Post(Dismiss);
                break;
        }
    }

    private static void TapAlertButton(string title)
    {
        if (UIViewController.Topmost() is not UIAlertController alert)
        {
            Host.Say($"alert {title}: no alert is on screen");
            return;
        }
        var action = alert.Actions.FirstOrDefault(a => a.Title == title);
        if (action is null)
        {
            Host.Say($"alert {title}: the alert has no such button ({string.Join(", ", alert.Actions.Select(a => a.Title))})");
            return;
        }
        alert.Tap(action);
    }

    private static void TapButton(string title)
    {
        var top = UIViewController.Topmost();
        if (top is not null && top != UIWindow.KeyWindow?.RootViewController)
        {
            Host.Say($"button {title}: covered by {top.GetType().Name}");
            return;
        }
        var button = UIWindow.KeyWindow is { IsVisible: true } window
            ? window.VisibleDescendants().OfType<UIButton>().FirstOrDefault(b => b.CurrentTitle == title)
            : null;
        if (button is null)
        {
            Host.Say($"button {title}: no such button on screen");
            return;
        }
        Host.Say($"button tapped: [{title}]");
        button.SendTouchUpInside();
    }

    private static void Dismiss()
    {
        var top = UIViewController.Topmost();
        if (top is null || top == UIWindow.KeyWindow?.RootViewController)
        {
            Host.Say("dismiss: nothing is presented");
            return;
        }
        if (top is UIAlertController)
        {
            Host.Say("dismiss: an alert closes only through one of its buttons (alert TITLE)");
            return;
        }
        top.DismissSelf();
        Host.Say($"dismissed {top.GetType().Name}");
    }
}
