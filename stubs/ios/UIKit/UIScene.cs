// Stand-in for the iOS SDK (UIKit): not Apple's code; only the members this app calls.
using Foundation;

namespace UIKit;

/// <summary>One instance of the app's UI.</summary>
public class UIScene : UIResponder
{
    internal UIScene(UISceneSession session) => Session = session;

    internal UISceneSession Session { get; }
}

/// <summary>A scene that shows windows.</summary>
public class UIWindowScene : UIScene
{
    internal UIWindowScene(UISceneSession session)
        : base(session)
    {
    }
}

/// <summary>The system's record of a scene.</summary>
public class UISceneSession : NSObject
{
    internal UISceneSession(string role, string? configurationName)
    {
        Role = role;
        ConfigurationName = configurationName;
    }

    internal string Role { get; }

    internal string? ConfigurationName { get; }

    internal string PersistentIdentifier { get; } = Guid.NewGuid().ToString().ToUpperInvariant();
}

/// <summary>Why a scene was connected (always a plain launch here).</summary>
public class UISceneConnectionOptions : NSObject
{
    internal UISceneConnectionOptions()
    {
    }
}

/// <summary>Marks a window scene's delegate; the stand-in calls its methods by their Export selectors.</summary>
public interface IUIWindowSceneDelegate
{
}
