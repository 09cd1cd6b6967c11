using System.Runtime.CompilerServices;
using Foundation;
using UIKit;

namespace Torveto;

[Register("AppDelegate")]
public class AppDelegate : UIApplicationDelegate {
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void DidDiscardSceneSessions(UIApplication application, NSSet<UISceneSession> sceneSessions) {
    }
}
