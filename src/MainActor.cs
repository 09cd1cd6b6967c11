/*
 * Queues an action to run asynchronously on the main thread.
 */
using Foundation;

namespace Torveto;

/// <summary>把工作送到主线程（UIKit 与 WebKit 只能在主线程上碰）。</summary>
public static class MainActor
{
    public static void Post(Action action) => NSThread.MainThread.BeginInvokeOnMainThread(action);
}
