// Stand-in for the iOS SDK (Foundation): not Apple's code; only the members this app calls.
namespace Foundation;

/// <summary>In-process broadcast of named notifications to the observers of each name.</summary>
public class NSNotificationCenter : NSObject
{
    private readonly object _gate = new();
    private readonly Dictionary<NSString, List<Action<NSNotification>>> _observers = new();

    private NSNotificationCenter()
    {
    }

    public static NSNotificationCenter DefaultCenter { get; } = new();

    /// <summary>Adds a block observer for one name; the returned token stands for it.</summary>
    public NSObject AddObserver(NSString aName, Action<NSNotification> notify)
    {
        lock (_gate)
        {
            if (!_observers.TryGetValue(aName, out var list)) _observers[aName] = list = new();
            list.Add(notify);
        }
        return new NSObject();
    }

    /// <summary>Posts a notification: as on iOS, each observer of the name runs at once, on the posting thread.</summary>
    public void PostNotificationName(string aName, NSObject? anObject, NSDictionary? aUserInfo)
    {
        Action<NSNotification>[] observers;
        lock (_gate) observers = _observers.TryGetValue(new NSString(aName), out var list) ? list.ToArray() : [];
        var notification = new NSNotification();
        foreach (var notify in observers) notify(notification);
    }
}

/// <summary>A posted notification, as handed to its observers.</summary>
public class NSNotification : NSObject
{
    internal NSNotification()
    {
    }
}
