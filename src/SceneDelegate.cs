/*
 * Creates a window for each connecting window scene with a new MainViewController as its root,
 * then installs MacIslandController. Becoming active starts WatchBridge and entering the
 * background schedules a background refresh; resigning active and disconnecting do nothing.
 */
using Foundation;
using UIKit;

namespace Torveto;

/// <summary>Scene lifecycle host; uses MainViewController as the root.</summary>
[Register("SceneDelegate")]
public class SceneDelegate : UIResponder, IUIWindowSceneDelegate
{
    [Export("window")]
    public UIWindow? Window { get; set; }

    /// <summary>
    /// The exported selectors must match UIKit's scene-delegate selectors exactly, or the system
    /// never calls these methods.
    /// </summary>
    [Export("scene:willConnectToSession:options:")]
    public void WillConnect(UIScene scene, UISceneSession session, UISceneConnectionOptions connectionOptions)
    {
        // Scenes that are not window scenes are skipped, and Window then stays null.
        if (scene is UIWindowScene ws)
        {
            Window = new UIWindow(ws);
            Window.RootViewController = new MainViewController();
            Window.MakeKeyAndVisible();
            MacIslandController.Install();
        }
    }

    [Export("sceneDidBecomeActive:")]
    public void DidBecomeActive(UIScene scene) =>
        WatchBridge.Instance.Start();

    [Export("sceneWillResignActive:")]
    public void WillResignActive(UIScene scene) { }

    /// <summary>
    /// Runs each time the scene enters the background.
    /// </summary>
    [Export("sceneDidEnterBackground:")]
    public void DidEnterBackground(UIScene scene) =>
        Services.IosBackgroundRefresh.Schedule();

    [Export("sceneDidDisconnect:")]
    public void DidDisconnect(UIScene scene) { }
}
