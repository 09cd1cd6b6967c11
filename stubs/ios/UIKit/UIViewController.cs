// Stand-in for the iOS SDK (UIKit): not Apple's code; only the members this app calls.
using CoreGraphics;
using Foundation;
using ObjCRuntime;

namespace UIKit;

/// <summary>Manages a view; can present another controller over it.</summary>
public class UIViewController : UIResponder
{
    private UIView? _view;

    /// <summary>The controller's view, created (390×844) and ViewDidLoad run on first access.</summary>
    public UIView? View
    {
        get
        {
            if (_view is null)
            {
                _view = new UIView(new CGRect(0, 0, 390, 844));
                ViewDidLoad();
            }
            return _view;
        }
        set => _view = value;
    }

    internal UIViewController? PresentedViewController { get; private set; }

    internal UIViewController? PresentingViewController { get; private set; }

    public virtual void ViewDidLoad()
    {
    }

    /// <summary>Shows the controller over this one and prints what it shows.</summary>
    public virtual void PresentViewController(UIViewController viewControllerToPresent, bool animated, Action? completionHandler)
    {
        UIApplication.CheckMainThread("UIViewController.PresentViewController");
        if (PresentedViewController is { } shown)
        {
            Host.Say($"warning: attempt to present {viewControllerToPresent.GetType().Name} on {GetType().Name} "
                     + $"which is already presenting {shown.GetType().Name}; not shown: {viewControllerToPresent.DescribeForPresentation()}");
            return;
        }
        PresentedViewController = viewControllerToPresent;
        viewControllerToPresent.PresentingViewController = this;
        Host.Say(viewControllerToPresent.DescribeForPresentation());
        if (completionHandler is not null) MainLoop.Post(completionHandler);
    }

    internal virtual string DescribeForPresentation() => $"presented {GetType().Name}";

    /// <summary>Closes this presented controller.</summary>
    internal void DismissSelf()
    {
        if (PresentingViewController is { } parent) parent.PresentedViewController = null;
        PresentingViewController = null;
    }

    /// <summary>The controller currently on top in the key window.</summary>
    internal static UIViewController? Topmost()
    {
        var vc = UIWindow.KeyWindow?.RootViewController;
        while (vc?.PresentedViewController is { } next) vc = next;
        return vc;
    }
}

/// <summary>Looks of an alert.</summary>
public enum UIAlertControllerStyle : long
{
    ActionSheet = 0,
    Alert = 1,
}

/// <summary>Looks of an alert button.</summary>
public enum UIAlertActionStyle : long
{
    Default = 0,
    Cancel = 1,
}

/// <summary>A button of an alert.</summary>
public class UIAlertAction : NSObject
{
    private UIAlertAction(string title, UIAlertActionStyle style, Action<UIAlertAction>? handler)
    {
        Title = title;
        Style = style;
        Handler = handler;
    }

    public static UIAlertAction Create(string title, UIAlertActionStyle style, Action<UIAlertAction>? handler) =>
        new(title, style, handler);

    internal string Title { get; }

    internal UIAlertActionStyle Style { get; }

    internal Action<UIAlertAction>? Handler { get; }
}

/// <summary>An alert with a title, a message, buttons and optional text fields.</summary>
public class UIAlertController : UIViewController
{
    private readonly List<UIAlertAction> _actions = new();
    private readonly List<UITextField> _fields = new();

    private UIAlertController(string? title, string? message, UIAlertControllerStyle style)
    {
        Title = title;
        Message = message;
        PreferredStyle = style;
    }

    public static UIAlertController Create(string? title, string? message, UIAlertControllerStyle preferredStyle) =>
        new(title, message, preferredStyle);

    internal string? Title { get; }

    internal string? Message { get; }

    internal UIAlertControllerStyle PreferredStyle { get; }

    internal UIAlertAction[] Actions => _actions.ToArray();

    public UITextField[]? TextFields => _fields.Count == 0 ? null : _fields.ToArray();

    public void AddAction(UIAlertAction action) => _actions.Add(action);

    public void AddTextField(Action<UITextField> configurationHandler)
    {
        var field = new UITextField();
        configurationHandler(field);
        _fields.Add(field);
    }

    internal override string DescribeForPresentation()
    {
        var head = string.IsNullOrEmpty(Title) ? "alert" : $"alert \"{Title}\"";
        var fields = string.Concat(_fields.Select(f => $" (text field: \"{f.Text}\")"));
        var buttons = string.Concat(_actions.Select(a => $" [{a.Title}]"));
        return $"{head}: {Message}{fields}{buttons}";
    }

    /// <summary>The person taps a button: the alert closes and the button's handler runs.</summary>
    internal void Tap(UIAlertAction action)
    {
        DismissSelf();
        Host.Say($"alert button tapped: [{action.Title}]");
        action.Handler?.Invoke(action);
    }
}

/// <summary>A custom share-sheet entry (none are used here).</summary>
public class UIActivity : NSObject
{
}

/// <summary>Where a popover points (iPad only).</summary>
public class UIPopoverPresentationController : NSObject
{
    public UIView? SourceView { get; set; }

    public CGRect SourceRect { get; set; }
}

/// <summary>The system share sheet.</summary>
public class UIActivityViewController : UIViewController
{
    private readonly NSObject[] _items;

    public UIActivityViewController(NSObject[] activityItems, UIActivity[]? applicationActivities) =>
        _items = activityItems;

    /// <summary>Null: on an iPhone the sheet slides up from the bottom instead of a popover.</summary>
    public UIPopoverPresentationController? PopoverPresentationController => null;

    internal override string DescribeForPresentation() =>
        "share sheet: " + string.Join(", ", _items.Select(i => i is NSUrl { Path: { } p } u && u.Scheme == "file" ? p : i.Description));
}
