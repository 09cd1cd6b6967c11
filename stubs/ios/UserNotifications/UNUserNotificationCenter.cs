// Stand-in for the iOS SDK (UserNotifications): not Apple's code; only the members this app calls.
using System.Globalization;
using Foundation;
using ObjCRuntime;

namespace UserNotifications;

/// <summary>
/// Local notifications: requests stay pending until their trigger's time, then are delivered (a banner
/// line while the app runs in the foreground) and kept as delivered until removed or tapped.
/// Completion handlers run on a background thread, as on iOS.
/// </summary>
public class UNUserNotificationCenter : NSObject
{
    private readonly object _gate = new();
    private readonly Dictionary<string, Pending> _pending = new();
    private readonly List<UNNotification> _delivered = new();
    private readonly Dictionary<string, string> _announced = new();
    private UNNotificationCategory[] _categories = Array.Empty<UNNotificationCategory>();
    private UNAuthorizationStatus _status = Host.Denies("notifications")
        ? UNAuthorizationStatus.Denied
        : UNAuthorizationStatus.NotDetermined;

    private UNUserNotificationCenter()
    {
    }

    public static UNUserNotificationCenter Current { get; } = new();

    public UNUserNotificationCenterDelegate? Delegate { get; set; }

    public void GetNotificationSettings(Action<UNNotificationSettings> completionHandler)
    {
        UNAuthorizationStatus status;
        lock (_gate) status = _status;
        Background(() => completionHandler(new UNNotificationSettings(status)));
    }

    /// <summary>
    /// The first request shows the permission prompt; the person allows unless IOS_STUB_DENY names
    /// notifications. Later requests answer with the choice already made.
    /// </summary>
    public void RequestAuthorization(UNAuthorizationOptions options, Action<bool, NSError?> completionHandler)
    {
        bool granted;
        lock (_gate)
        {
            if (_status == UNAuthorizationStatus.NotDetermined)
            {
                var allow = !Host.Denies("notifications");
                _status = allow ? UNAuthorizationStatus.Authorized : UNAuthorizationStatus.Denied;
                Host.Say($"permission prompt: \"{Host.AppName}\" Would Like to Send You Notifications ({options}) → "
                         + (allow ? "Allow" : "Don't Allow"));
            }
            granted = _status == UNAuthorizationStatus.Authorized;
        }
        Background(() => completionHandler(granted, null));
    }

    public void SetNotificationCategories(NSSet<UNNotificationCategory> categories)
    {
        lock (_gate) _categories = categories.ToArray();
    }

    public void GetPendingNotificationRequests(Action<UNNotificationRequest[]> completionHandler)
    {
        UNNotificationRequest[] list;
        lock (_gate) list = _pending.Values.Select(p => p.Request).ToArray();
        Background(() => completionHandler(list));
    }

    public void RemovePendingNotificationRequests(string[] identifiers)
    {
        lock (_gate)
        {
            foreach (var id in identifiers)
            {
                if (!_pending.Remove(id, out var p)) continue;
                p.Timer?.Dispose();
            }
        }
    }

    /// <summary>Schedules the request (replacing one with the same identifier) and prints when it will fire.</summary>
    public void AddNotificationRequest(UNNotificationRequest request, Action<NSError?>? completionHandler)
    {
        var now = DateTime.UtcNow;
        DateTime? fire = request.Trigger is null ? now : request.Trigger.NextFireUtc(now);
        lock (_gate)
        {
            if (_pending.Remove(request.Identifier, out var old)) old.Timer?.Dispose();
            var entry = new Pending(request, fire);
            _pending[request.Identifier] = entry;
            var when = fire is { } f
                ? TimeZoneInfo.ConvertTimeFromUtc(f, TimeZoneInfo.Local).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                : "never (no matching date)";
            // Rebuilding the same schedule again (the app replaces its whole set every few seconds)
            // changes nothing a person could notice, so only new or changed requests are printed.
            var line = $"scheduled {request.Identifier}: \"{request.Content.Title}\" at {when}";
            if (!_announced.TryGetValue(request.Identifier, out var said) || said != line)
            {
                _announced[request.Identifier] = line;
                Host.Say(line);
            }
            Arm(entry);
        }
        if (completionHandler is not null) Background(() => completionHandler(null));
    }

    public void GetDeliveredNotifications(Action<UNNotification[]> completionHandler)
    {
        UNNotification[] list;
        lock (_gate) list = _delivered.ToArray();
        Background(() => completionHandler(list));
    }

    public void RemoveDeliveredNotifications(string[] identifiers)
    {
        lock (_gate) _delivered.RemoveAll(n => identifiers.Contains(n.Request.Identifier));
    }

    private void Arm(Pending entry)
    {
        if (entry.FireUtc is not { } fire) return;
        var wait = fire - DateTime.UtcNow;
        if (wait < TimeSpan.Zero) wait = TimeSpan.Zero;
        // System timers cannot wait more than ~49 days; long waits re-arm once a day.
        if (wait > TimeSpan.FromDays(1)) wait = TimeSpan.FromDays(1);
        entry.Timer?.Dispose();
        entry.Timer = new Timer(_ => OnTimer(entry), null, wait, Timeout.InfiniteTimeSpan);
    }

    private void OnTimer(Pending entry)
    {
        UNNotification notification;
        bool allowed;
        lock (_gate)
        {
            if (!_pending.TryGetValue(entry.Request.Identifier, out var current) || !ReferenceEquals(current, entry))
                return;
            if (entry.FireUtc is { } due && due - DateTime.UtcNow > TimeSpan.FromMilliseconds(20))
            {
                Arm(entry);
                return;
            }
            var now = DateTime.UtcNow;
            if (entry.Request.Trigger is { Repeats: true } trigger && trigger.NextFireUtc(now) is { } next)
            {
                entry.FireUtc = next;
                Arm(entry);
            }
            else
            {
                entry.Timer?.Dispose();
                _pending.Remove(entry.Request.Identifier);
            }
            notification = new UNNotification(entry.Request, NSDate.FromUtc(now));
            _delivered.Add(notification);
            allowed = _status == UNAuthorizationStatus.Authorized;
        }

        var id = notification.Request.Identifier;
        if (!allowed)
        {
            Host.Say($"notification {id} not shown: notifications are not allowed");
            return;
        }
        // Every delivery here goes to WillPresentNotification as if the app were always in the
        // foreground, while iOS asks the delegate only while the app is in the foreground and
        // otherwise shows the notification itself.
        MainLoop.Post(() =>
        {
            var content = notification.Request.Content;
            var banner = $"banner {id}: {content.Title} — {content.Body}";
            if (Delegate is not { } d)
            {
                Host.Say($"notification {id} arrived while the app is in the foreground: no banner (no delegate)");
                return;
            }
            d.WillPresentNotification(this, notification, options =>
            {
                // A Sound option prints nothing and plays no sound in this stub, while iOS plays
                // the notification's sound when that option is passed.
                if (options.HasFlag(UNNotificationPresentationOptions.Banner)) Host.Say(banner);
                else if (options.HasFlag(UNNotificationPresentationOptions.List))
                    Host.Say($"notification {id} added to Notification Center without a banner: {content.Title}");
                else Host.Say($"notification {id} arrived while the app is in the foreground: not shown");
            });
        });
    }

    /// <summary>The person taps a delivered notification (or one of its buttons).</summary>
    internal void Tap(string identifier, string? actionIdentifier)
    {
        var action = string.IsNullOrEmpty(actionIdentifier) ? UNNotificationResponse.DefaultActionIdentifier : actionIdentifier;
        UNNotification? notification;
        UNNotificationCategory[] categories;
        lock (_gate)
        {
            notification = _delivered.LastOrDefault(n => n.Request.Identifier == identifier);
            categories = _categories;
        }
        if (notification is null)
        {
            Host.Say($"tap {identifier}: no such notification has been delivered");
            return;
        }
        // A dismiss answer reaches the delegate here whatever the category's options are, while
        // iOS sends the dismiss action to the delegate only when the notification's category has
        // the CustomDismissAction option.
        if (action != UNNotificationResponse.DefaultActionIdentifier && action != UNNotificationResponse.DismissActionIdentifier)
        {
            var category = categories.FirstOrDefault(c => c.Identifier == notification.Request.Content.CategoryIdentifier);
            if (category is null || category.Actions.All(a => a.Identifier != action))
            {
                Host.Say($"tap {identifier}: the notification offers no button \"{action}\""
                         + (category is null ? " (its category is not registered)" : ""));
                return;
            }
        }
        lock (_gate) _delivered.Remove(notification);
        Host.Say($"tap {identifier} ({action})");
        if (Delegate is not { } d)
        {
            Host.Say("tap: the notification center has no delegate; nothing handles it");
            return;
        }
        MainLoop.Post(() => d.DidReceiveNotificationResponse(this, new UNNotificationResponse(notification, action), () => { }));
    }

    private static void Background(Action action) =>
        ThreadPool.QueueUserWorkItem(_ => MainLoop.Guarded(action, "in a notification completion handler"));

    private sealed class Pending
    {
        public Pending(UNNotificationRequest request, DateTime? fireUtc)
        {
            Request = request;
            FireUtc = fireUtc;
        }

        public UNNotificationRequest Request { get; }

        public DateTime? FireUtc { get; set; }

        public Timer? Timer { get; set; }
    }
}
