using System;
using CoreGraphics;
using Foundation;
using UIKit;
using Torveto.Models;
using Torveto.Services;

namespace Torveto;

/// <summary>
/// Sealed and IDisposable, so whoever creates the instance owns it and must call Dispose to release
/// the window, labels and timer.
/// </summary>
public sealed class MacIslandController : IDisposable
{
    /// <summary>
    /// Holds at most one controller per process; the constructor is private, so other code cannot
    /// create a second panel.
    /// </summary>
    private static MacIslandController? _instance;
    private UIWindow? _window;
    private UILabel? _title;
    private UILabel? _subtitle;
    private UILabel? _badge;
    /// <summary>
    /// Kept as a field so a newer notice can replace the pending hide instead of a second timer
    /// hiding the panel early.
    /// </summary>
    private NSTimer? _hideTimer;

    public static void Install()
    {
        // A second Install keeps the panel that is already there.
        _instance ??= new MacIslandController();
    }

    private MacIslandController()
    {
        _window = new UIWindow(new CGRect(0, 0, 360, 72)) { Hidden = true, BackgroundColor = UIColor.SecondarySystemBackground };
        _window.Layer.CornerRadius = 18;
        _title = new UILabel(new CGRect(16, 10, 280, 24)) { Font = UIFont.SystemFontOfSize(15) };
        _subtitle = new UILabel(new CGRect(16, 38, 280, 20)) { Font = UIFont.SystemFontOfSize(12) };
        _badge = new UILabel(new CGRect(300, 22, 44, 28)) { TextAlignment = UITextAlignment.Center };
        _window.AddSubview(_title);
        _window.AddSubview(_subtitle);
        _window.AddSubview(_badge);
        Position();
        AppEvents.ItemIngested += OnItem;
        AppEvents.SyncStateChanged += OnSync;
    }

    private void Position()
    {
        // Centred at the top of the 390-point screen, below the status bar.
        _window!.Frame = new CGRect((390 - 360) / 2.0, 12, 360, 72);
    }

    private void OnItem(string title, string id)
    {
        // Events come from the collector and sync threads; the panel is UIKit, so it is updated on
        // the main thread.
        NSThread.MainThread.BeginInvokeOnMainThread(() =>
        {
            _badge!.Text = "新";
            Show(string.IsNullOrWhiteSpace(title) ? id : title, "已收录", 4);
        });
    }

    private void OnSync(bool syncing, string detail)
    {
        NSThread.MainThread.BeginInvokeOnMainThread(() =>
        {
            _badge!.Text = syncing ? "⟳" : "✓";
            Show(syncing ? "同步中" : "同步完成", detail, syncing ? 30 : 3);
        });
    }

    private void Show(string title, string subtitle, int seconds)
    {
        _title!.Text = title;
        _subtitle!.Text = subtitle;
        _window!.Hidden = false;
        // A newer notice replaces the pending hide, so the panel stays up for its full time.
        _hideTimer?.Invalidate();
        _hideTimer = NSTimer.CreateScheduledTimer(seconds, OnHideTimer);
    }

    public void Dispose()
    {
        AppEvents.ItemIngested -= OnItem;
        AppEvents.SyncStateChanged -= OnSync;
        _hideTimer?.Invalidate();
        _hideTimer = null;
        if (_window is not null) _window.Hidden = true;
        _window = null;
        if (ReferenceEquals(_instance, this)) _instance = null;
    }

    private void OnHideTimer(NSTimer timer)
    {
        if (!ReferenceEquals(timer, _hideTimer)) return;
        _hideTimer = null;
        if (_window is not null) _window.Hidden = true;
    }
}
