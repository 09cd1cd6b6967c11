// Stand-in for the iOS SDK (UIKit): not Apple's code; only the members this app calls.
using CoreGraphics;
using ObjCRuntime;

namespace UIKit;

/// <summary>A view that answers touches.</summary>
public class UIControl : UIView
{
    /// <summary>Raised when the person taps the control.</summary>
    public event EventHandler? TouchUpInside;

    internal void SendTouchUpInside() => TouchUpInside?.Invoke(this, EventArgs.Empty);
}

/// <summary>Control states a title can be set for.</summary>
[Flags]
public enum UIControlState : ulong
{
    Normal = 0,
}

/// <summary>Kinds of button.</summary>
public enum UIButtonType : long
{
    System = 1,
}

/// <summary>A tappable button with a title.</summary>
public class UIButton : UIControl
{
    private string? _title;

    public UIButton(UIButtonType type) => ButtonType = type;

    internal UIButtonType ButtonType { get; }

    public void SetTitle(string? title, UIControlState forState)
    {
        if (forState == UIControlState.Normal) _title = title;
    }

    internal string? CurrentTitle => _title;

    internal override string? OwnText() => _title is null ? null : $"[{_title}]";
}

/// <summary>A piece of read-only text.</summary>
public class UILabel : UIView
{
    private string? _text;

    public UILabel()
    {
    }

    public UILabel(CGRect frame)
        : base(frame)
    {
    }

    /// <summary>Changing the text of a label on screen prints the new text.</summary>
    public string? Text
    {
        get => _text;
        set
        {
            UIApplication.CheckMainThread("UILabel.Text");
            if (_text == value) return;
            _text = value;
            if (IsOnScreen) Host.Say($"label: {value}");
        }
    }

    public UITextAlignment TextAlignment { get; set; }

    public UIFont? Font { get; set; }

    public nint Lines { get; set; } = 1;

    public bool AdjustsFontSizeToFitWidth { get; set; }

    internal override string? OwnText() => _text;
}

/// <summary>An editable line of text.</summary>
public class UITextField : UIControl
{
    public string? Text { get; set; }

    internal override string? OwnText() => Text;
}

/// <summary>Sizes of the activity spinner.</summary>
public enum UIActivityIndicatorViewStyle : long
{
    Medium = 100,
}

/// <summary>A spinner that shows work in progress.</summary>
public class UIActivityIndicatorView : UIView
{
    public UIActivityIndicatorView(UIActivityIndicatorViewStyle style) =>
        ActivityIndicatorViewStyle = style;

    internal UIActivityIndicatorViewStyle ActivityIndicatorViewStyle { get; }

    public bool HidesWhenStopped { get; set; } = true;

    internal bool IsAnimating { get; private set; }

    public void StartAnimating()
    {
        UIApplication.CheckMainThread("UIActivityIndicatorView.StartAnimating");
        if (IsAnimating) return;
        IsAnimating = true;
        if (IsOnScreen) Host.Say("spinner: spinning");
    }

    public void StopAnimating()
    {
        UIApplication.CheckMainThread("UIActivityIndicatorView.StopAnimating");
        if (!IsAnimating) return;
        IsAnimating = false;
        if (IsOnScreen) Host.Say(HidesWhenStopped ? "spinner: stopped (hidden)" : "spinner: stopped");
    }
}
