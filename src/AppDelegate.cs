using Foundation;
using UIKit;

namespace Torveto;

[Register("AppDelegate")]
public class AppDelegate : UIApplicationDelegate {
    /// <summary>Background tasks must be registered before launch ends; the reminder buttons are registered with them.</summary>
    public override bool FinishedLaunching(UIApplication application, NSDictionary launchOptions) {
        Services.IosBackgroundRefresh.Register();
        Services.IosNotifications.RegisterCategories();
        return true;
    }

    public override void DidDiscardSceneSessions(UIApplication application, NSSet<UISceneSession> sceneSessions) {
    }
}
