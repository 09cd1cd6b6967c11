// Stand-in for the iOS SDK (UIKit): not Apple's code; only the members this app calls.
using System.Reflection;
using Foundation;
using ObjCRuntime;

namespace UIKit;

/// <summary>Base of objects that take part in event handling.</summary>
public class UIResponder : NSObject
{
}

/// <summary>The app's delegate; UIApplication.Main creates it.</summary>
public class UIApplicationDelegate : UIResponder
{
    /// <summary>Called once at launch, before any scene connects.</summary>
    public virtual bool FinishedLaunching(UIApplication application, NSDictionary launchOptions) => true;

    /// <summary>Called when the person discarded scenes while the app was not running.</summary>
    public virtual void DidDiscardSceneSessions(UIApplication application, NSSet<UISceneSession> sceneSessions)
    {
    }
}

/// <summary>The running app.</summary>
public class UIApplication : UIResponder
{
    private const string SceneRole = "UIWindowSceneSessionRoleApplication";
    private static UIApplication? _shared;

    internal static bool LaunchFinished { get; private set; }

    public static UIApplication SharedApplication => _shared ??= new UIApplication();

    /// <summary>The URL that opens the app's page in Settings.</summary>
    public static NSString OpenSettingsUrlString { get; } = new("app-settings:");

    internal object? Delegate { get; private set; }

    /// <summary>Hands the URL to the system (printed); always reports success.</summary>
    public bool OpenUrl(NSUrl url)
    {
        CheckMainThread("UIApplication.OpenUrl");
        // Prints the URL and returns true without opening anything, whereas on iOS this returns
        // false when no installed app can handle the URL.
        Host.Say($"open url {url.AbsoluteString}");
        return true;
    }

    /// <summary>
    /// Launches the app: creates the delegate, connects the window scene that Info.plist names, makes it
    /// active, then runs the main queue on this thread until standard input ends.
    /// </summary>
    public static int Main(string[]? args, Type? principalClass, Type? delegateClass)
    {
        var info = Host.Info;
        MainLoop.Enter();
        if (principalClass is not null && typeof(UIApplication).IsAssignableFrom(principalClass))
            _shared = (UIApplication)Activator.CreateInstance(principalClass)!;
        var app = SharedApplication;

        Host.Say($"launch {info.GetString("CFBundleIdentifier") ?? Host.AppName}");
        try
        {
            app.Delegate = delegateClass is null ? null : Activator.CreateInstance(delegateClass);
            if (app.Delegate is UIApplicationDelegate appDelegate)
                appDelegate.FinishedLaunching(app, new NSDictionary());
        }
        catch (Exception ex)
        {
            // An exception thrown while the delegate launches is printed and launch goes on,
            // whereas on iOS an unhandled exception ends the app.
            Host.ReportCrash("while launching", ex);
        }
        LaunchFinished = true;

        var scene = ConnectScene(info, delegateClass?.Assembly);

        ObjCRuntime.Input.Start(onEnd: () => MainLoop.Post(() =>
        {
            Host.Say("standard input closed: the app leaves the screen");
            if (scene is { } s)
            {
                Guard(() => Host.InvokeExport(s.Delegate, "sceneWillResignActive:", s.Scene));
                Guard(() => Host.InvokeExport(s.Delegate, "sceneDidEnterBackground:", s.Scene));
            }
            MainLoop.RequestStop();
        }));
        MainLoop.Pump();
        // Returns 0 once standard input has closed and the main queue has drained, whereas
        // UIApplication.Main on iOS never returns.
        return 0;
    }

    private static (object Delegate, UIWindowScene Scene)? ConnectScene(InfoPlist info, Assembly? appAssembly)
    {
        var config = (info.Get("UIApplicationSceneManifest") as Dictionary<string, object?>)?
            .GetValueOrDefault("UISceneConfigurations") as Dictionary<string, object?>;
        var entry = (config?.GetValueOrDefault(SceneRole) as List<object?>)?
            .OfType<Dictionary<string, object?>>().FirstOrDefault();
        var className = entry?.GetValueOrDefault("UISceneDelegateClassName") as string;
        if (className is null)
        {
            Host.Say("Info.plist names no scene delegate: no window scene is connected");
            return null;
        }

        var type = FindClass(className, appAssembly);
        if (type is null)
        {
            Host.Say($"scene delegate class {className} (from Info.plist) not found: no window scene is connected");
            return null;
        }

        object sceneDelegate;
        try
        {
            sceneDelegate = Activator.CreateInstance(type, nonPublic: true)!;
        }
        catch (Exception ex)
        {
            Host.ReportCrash($"creating {className}", ex);
            return null;
        }

        var session = new UISceneSession(SceneRole, entry?.GetValueOrDefault("UISceneConfigurationName") as string);
        var options = new UISceneConnectionOptions();
        var scene = new UIWindowScene(session);
        Guard(() =>
        {
            if (!Host.InvokeExport(sceneDelegate, "scene:willConnectToSession:options:", scene, session, options))
                Host.Say($"{className} exports no scene:willConnectToSession:options: — nothing is shown");
        });
        Guard(() => Host.InvokeExport(sceneDelegate, "sceneWillEnterForeground:", scene));
        Guard(() => Host.InvokeExport(sceneDelegate, "sceneDidBecomeActive:", scene));
        return (sceneDelegate, scene);
    }

    private static Type? FindClass(string name, Assembly? appAssembly)
    {
        var shortName = name.Contains('.') ? name[(name.LastIndexOf('.') + 1)..] : name;
        var assemblies = new[] { Assembly.GetEntryAssembly(), appAssembly }.OfType<Assembly>().Distinct();
        foreach (var asm in assemblies)
        {
            Type[] types;
            try { types = asm.GetTypes(); }
            catch (ReflectionTypeLoadException ex) { types = ex.Types.OfType<Type>().ToArray(); }
            var match = types.FirstOrDefault(t => t.GetCustomAttribute<RegisterAttribute>()?.Name == name)
                        ?? types.FirstOrDefault(t => t.FullName == name || t.Name == name)
                        ?? types.FirstOrDefault(t => t.Name == shortName);
            if (match is not null) return match;
        }
        return null;
    }

    private static void Guard(Action action)
    {
        try { action(); }
        catch (Exception ex) { Host.ReportCrash("in a scene callback", ex); }
    }

    /// <summary>Prints what a main-thread checker would when UIKit is used off the main thread.</summary>
    internal static void CheckMainThread(string api)
    {
        if (!MainLoop.OnMainThread)
            Host.Say($"main thread checker: UI API called on a background thread: {api}");
    }
}
