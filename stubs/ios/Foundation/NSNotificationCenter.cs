// Stand-in for the iOS SDK (Foundation): not Apple's code; only the members this app calls.
namespace Foundation;

/// <summary>In-process broadcast of named notifications (nothing in the app observes them).</summary>
public class NSNotificationCenter : NSObject
{
    private NSNotificationCenter()
    {
    }

    public static NSNotificationCenter DefaultCenter { get; } = new();

    /// <summary>Posts a notification; there are no observers, so it goes nowhere.</summary>
    public void PostNotificationName(string aName, NSObject? anObject, NSDictionary? aUserInfo)
    {
    }
}
