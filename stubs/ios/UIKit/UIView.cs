// Stand-in for the iOS SDK (UIKit): not Apple's code; only the members this app calls.
using CoreGraphics;
using ObjCRuntime;

namespace UIKit;

/// <summary>A rectangle on screen that can hold other views.</summary>
public class UIView : UIResponder
{
    private readonly List<UIView> _subviews = new();
    private CGRect _frame;
    private bool _hidden;

    public UIView()
    {
    }

    public UIView(CGRect frame) => _frame = frame;

    public CGRect Frame
    {
        get => _frame;
        set => _frame = value;
    }

    public CGRect Bounds
    {
        get => new(0, 0, _frame.Width, _frame.Height);
        set => _frame = new CGRect(_frame.X, _frame.Y, value.Width, value.Height);
    }

    public CGPoint Center
    {
        get => new(_frame.X + _frame.Width / 2, _frame.Y + _frame.Height / 2);
        set => _frame = new CGRect(value.X - _frame.Width / 2, value.Y - _frame.Height / 2, _frame.Width, _frame.Height);
    }

    public UIColor? BackgroundColor { get; set; }

    public UIViewAutoresizing AutoresizingMask { get; set; }

    public CALayer Layer { get; } = new();

    internal UIView? Superview { get; private set; }

    /// <summary>Hiding or showing a view that is on screen prints what appears or disappears.</summary>
    public bool Hidden
    {
        get => _hidden;
        set
        {
            UIApplication.CheckMainThread("UIView.Hidden");
            if (_hidden == value) return;
            _hidden = value;
            if (Superview is { IsOnScreen: true } || this is UIWindow { WindowScene: null })
                Host.Say($"{(value ? "hidden" : "shown")}: {DescribeContent()}");
        }
    }

    public void AddSubview(UIView view)
    {
        UIApplication.CheckMainThread("UIView.AddSubview");
        if (ReferenceEquals(view, this)) throw new ArgumentException("A view cannot be its own subview.");
        view.RemoveFromSuperview();
        _subviews.Add(view);
        view.Superview = this;
    }

    internal void RemoveFromSuperview()
    {
        Superview?._subviews.Remove(this);
        Superview = null;
    }

    /// <summary>True when this view and all its ancestors are shown in a visible window.</summary>
    internal bool IsOnScreen
    {
        get
        {
            UIView? v = this;
            UIView last = this;
            for (; v is not null; v = v.Superview)
            {
                if (v.Hidden) return false;
                last = v;
            }
            return last is UIWindow { IsVisible: true };
        }
    }

    /// <summary>The text a person reads in this view: labels, and button titles in brackets.</summary>
    internal string DescribeContent()
    {
        var texts = new List<string>();
        Collect(this, texts);
        return texts.Count > 0
            ? string.Join(" | ", texts)
            : $"{GetType().Name} {Bounds.Width:0.#}x{Bounds.Height:0.#}";

        static void Collect(UIView v, List<string> into)
        {
            var own = v.OwnText();
            if (!string.IsNullOrEmpty(own)) into.Add(own);
            foreach (var child in v._subviews)
                if (!child.Hidden) Collect(child, into);
        }
    }

    internal virtual string? OwnText() => null;

    /// <summary>Every shown view under this one, depth first.</summary>
    internal IEnumerable<UIView> VisibleDescendants()
    {
        foreach (var child in _subviews)
        {
            if (child.Hidden) continue;
            yield return child;
            foreach (var d in child.VisibleDescendants()) yield return d;
        }
    }
}

/// <summary>The drawing layer behind a view.</summary>
public class CALayer : Foundation.NSObject
{
    public double CornerRadius { get; set; }
}

/// <summary>A named colour.</summary>
public class UIColor : Foundation.NSObject
{
    private readonly string _name;

    private UIColor(string name) => _name = name;

    public static UIColor Black { get; } = new("black");

    public static UIColor SecondarySystemBackground { get; } = new("secondarySystemBackground");

    public override string Description => $"UIColor {_name}";
}

/// <summary>A font.</summary>
public class UIFont : Foundation.NSObject
{
    private UIFont(double size) => PointSize = size;

    public static UIFont SystemFontOfSize(double size) => new(size);

    internal double PointSize { get; }
}

/// <summary>How a view resizes with its parent.</summary>
[Flags]
public enum UIViewAutoresizing : ulong
{
    None = 0,
    FlexibleWidth = 2,
    FlexibleHeight = 16,
    FlexibleMargins = 1 | 4 | 8 | 32,
}

/// <summary>Horizontal alignment of text.</summary>
public enum UITextAlignment : long
{
    Left = 0,
    Center = 1,
}
