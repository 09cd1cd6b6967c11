using System;
using System.Runtime.CompilerServices;
using CoreGraphics;
using Foundation;
using UIKit;
using Torveto.Models;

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

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Install()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private MacIslandController()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Position()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnItem(string title, string id)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnSync(bool syncing, string detail)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Show(string title, string subtitle, int seconds)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Dispose()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnHideTimer(NSTimer timer)
    {
    }
}
