// Stand-in for the iOS SDK (UIKit): not Apple's code; only the members this app calls.
using CoreGraphics;
using ObjCRuntime;

namespace UIKit;

/// <summary>The window of a scene: a 390×844-point iPhone screen.</summary>
public class UIWindow : UIView
{
    private UIViewController? _root;

    public UIWindow(UIWindowScene windowScene)
        : base(new CGRect(0, 0, 390, 844))
    {
        WindowScene = windowScene;
    }

    /// <summary>A window of its own size, such as a floating panel; hiding or showing it prints its text.</summary>
    public UIWindow(CGRect frame)
        : base(frame)
    {
        WindowScene = null!;
    }

    /// <summary>The window that is key (receives the person's input), once one was made visible.</summary>
    internal static UIWindow? KeyWindow { get; private set; }

    internal bool IsVisible { get; private set; }

    internal UIWindowScene WindowScene { get; }

    public UIViewController? RootViewController
    {
        get => _root;
        set
        {
            UIApplication.CheckMainThread("UIWindow.RootViewController");
            if (ReferenceEquals(_root, value)) return;
            _root?.View?.RemoveFromSuperview();
            _root = value;
            if (IsVisible) InstallRootView();
        }
    }

    /// <summary>Loads the root view controller's view (running its ViewDidLoad once) and shows the window.</summary>
    public void MakeKeyAndVisible()
    {
        UIApplication.CheckMainThread("UIWindow.MakeKeyAndVisible");
        InstallRootView();
        IsVisible = true;
        KeyWindow = this;
        Host.Say($"window visible ({Bounds.Width:0}x{Bounds.Height:0}): {_root?.GetType().Name ?? "no root view controller"}");
    }

    private void InstallRootView()
    {
        if (_root?.View is not { } view || ReferenceEquals(view.Superview, this)) return;
        view.Frame = Bounds;
        AddSubview(view);
    }
}
