// Stand-in for the iOS SDK (UserNotifications): not Apple's code; only the members this app calls.
using Foundation;

namespace UserNotifications;

/// <summary>Whether the person allows the app's notifications.</summary>
public enum UNAuthorizationStatus : long
{
    /// <summary>
    /// This stub has no Provisional or Ephemeral status, both of which iOS can also report, so only
    /// these three values occur here.
    /// </summary>
    NotDetermined = 0,
    Denied = 1,
    Authorized = 2,
}

/// <summary>What the app asks permission for.</summary>
[Flags]
public enum UNAuthorizationOptions : ulong
{
    Badge = 1,
    Sound = 2,
    Alert = 4,
}

/// <summary>How a notification shows while the app is in the foreground.</summary>
[Flags]
public enum UNNotificationPresentationOptions : ulong
{
    None = 0,
    Sound = 2,
    List = 8,
    Banner = 16,
}

/// <summary>Options of a notification button.</summary>
[Flags]
public enum UNNotificationActionOptions : ulong
{
    None = 0,
}

/// <summary>Options of a notification category.</summary>
[Flags]
public enum UNNotificationCategoryOptions : ulong
{
    None = 0,
    CustomDismissAction = 1,
}

/// <summary>The app's notification settings.</summary>
public class UNNotificationSettings : NSObject
{
    internal UNNotificationSettings(UNAuthorizationStatus status) => AuthorizationStatus = status;

    public UNAuthorizationStatus AuthorizationStatus { get; }
}

/// <summary>A button shown with a notification.</summary>
public class UNNotificationAction : NSObject
{
    private UNNotificationAction(string identifier, string title, UNNotificationActionOptions options)
    {
        Identifier = identifier;
        Title = title;
        Options = options;
    }

    public static UNNotificationAction FromIdentifier(string identifier, string title, UNNotificationActionOptions options) =>
        new(identifier, title, options);

    internal string Identifier { get; }

    internal string Title { get; }

    internal UNNotificationActionOptions Options { get; }
}

/// <summary>A kind of notification and the buttons it offers.</summary>
public class UNNotificationCategory : NSObject
{
    private UNNotificationCategory(string identifier, UNNotificationAction[] actions, string[] intentIdentifiers, UNNotificationCategoryOptions options)
    {
        Identifier = identifier;
        Actions = actions;
        IntentIdentifiers = intentIdentifiers;
        Options = options;
    }

    public static UNNotificationCategory FromIdentifier(string identifier, UNNotificationAction[] actions, string[] intentIdentifiers, UNNotificationCategoryOptions options) =>
        new(identifier, actions, intentIdentifiers, options);

    internal string Identifier { get; }

    internal UNNotificationAction[] Actions { get; }

    internal string[] IntentIdentifiers { get; }

    internal UNNotificationCategoryOptions Options { get; }
}

/// <summary>A notification sound.</summary>
public class UNNotificationSound : NSObject
{
    private UNNotificationSound()
    {
    }

    public static UNNotificationSound Default { get; } = new();
}

/// <summary>What a notification says (read-only once scheduled).</summary>
public class UNNotificationContent : NSObject
{
    private protected string _title = "";
    private protected string _body = "";
    private protected string _categoryIdentifier = "";
    private protected string _threadIdentifier = "";
    private protected UNNotificationSound? _sound;
    private protected NSDictionary _userInfo = new();
    private protected NSNumber? _badge;

    internal UNNotificationContent()
    {
    }

    public string Title => _title;

    public string Body => _body;

    public string CategoryIdentifier => _categoryIdentifier;

    public string ThreadIdentifier => _threadIdentifier;

    public UNNotificationSound? Sound => _sound;

    public NSDictionary UserInfo => _userInfo;

    public NSNumber? Badge => _badge;

    internal UNNotificationContent Snapshot() => new()
    {
        _title = _title,
        _body = _body,
        _categoryIdentifier = _categoryIdentifier,
        _threadIdentifier = _threadIdentifier,
        _sound = _sound,
        _userInfo = _userInfo,
        _badge = _badge,
    };
}

/// <summary>Notification content the app fills in.</summary>
public class UNMutableNotificationContent : UNNotificationContent
{
    public UNMutableNotificationContent()
    {
    }

    public new string Title
    {
        get => _title;
        set => _title = value ?? "";
    }

    public new string Body
    {
        get => _body;
        set => _body = value ?? "";
    }

    public new string CategoryIdentifier
    {
        get => _categoryIdentifier;
        set => _categoryIdentifier = value ?? "";
    }

    public new string ThreadIdentifier
    {
        get => _threadIdentifier;
        set => _threadIdentifier = value ?? "";
    }

    public new UNNotificationSound? Sound
    {
        get => _sound;
        set => _sound = value;
    }

    public new NSDictionary UserInfo
    {
        get => _userInfo;
        set => _userInfo = value ?? new NSDictionary();
    }

    public new NSNumber? Badge
    {
        get => _badge;
        set => _badge = value;
    }
}

/// <summary>When a notification fires.</summary>
public abstract class UNNotificationTrigger : NSObject
{
    private protected UNNotificationTrigger(bool repeats) => Repeats = repeats;

    internal bool Repeats { get; }

    /// <summary>The next moment (UTC) the trigger fires after the given one, or null for never.</summary>
    internal abstract DateTime? NextFireUtc(DateTime afterUtc);
}

/// <summary>Fires when the calendar reaches the given date fields.</summary>
public class UNCalendarNotificationTrigger : UNNotificationTrigger
{
    private UNCalendarNotificationTrigger(NSDateComponents dateComponents, bool repeats)
        : base(repeats) => DateComponents = dateComponents;

    public static UNCalendarNotificationTrigger CreateTrigger(NSDateComponents dateComponents, bool repeats) =>
        new(dateComponents, repeats);

    internal NSDateComponents DateComponents { get; }

    internal override DateTime? NextFireUtc(DateTime afterUtc) =>
        NSCalendar.CurrentCalendar.NextMatch(DateComponents, afterUtc);
}

/// <summary>A scheduled notification: identifier, content and trigger.</summary>
public class UNNotificationRequest : NSObject
{
    private UNNotificationRequest(string identifier, UNNotificationContent content, UNNotificationTrigger? trigger)
    {
        Identifier = identifier;
        Content = content;
        Trigger = trigger;
    }

    public static UNNotificationRequest FromIdentifier(string identifier, UNNotificationContent content, UNNotificationTrigger? trigger) =>
        new(identifier, content.Snapshot(), trigger);

    public string Identifier { get; }

    public UNNotificationContent Content { get; }

    public UNNotificationTrigger? Trigger { get; }
}

/// <summary>A notification that was delivered.</summary>
public class UNNotification : NSObject
{
    internal UNNotification(UNNotificationRequest request, NSDate date)
    {
        Request = request;
        Date = date;
    }

    public UNNotificationRequest Request { get; }

    internal NSDate Date { get; }
}

/// <summary>What the person did with a notification.</summary>
public class UNNotificationResponse : NSObject
{
    internal const string DefaultActionIdentifier = "com.apple.UNNotificationDefaultActionIdentifier";
    internal const string DismissActionIdentifier = "com.apple.UNNotificationDismissActionIdentifier";

    internal UNNotificationResponse(UNNotification notification, string actionIdentifier)
    {
        Notification = notification;
        ActionIdentifier = actionIdentifier;
    }

    public UNNotification Notification { get; }

    public string ActionIdentifier { get; }
}

/// <summary>Hears notifications arriving in the foreground and the person's answers to them.</summary>
public class UNUserNotificationCenterDelegate : NSObject
{
    public virtual void DidReceiveNotificationResponse(UNUserNotificationCenter center, UNNotificationResponse response, Action completionHandler) =>
        completionHandler();

    public virtual void WillPresentNotification(UNUserNotificationCenter center, UNNotification notification, Action<UNNotificationPresentationOptions> completionHandler) =>
        completionHandler(UNNotificationPresentationOptions.None);
}
