// Stand-in for the iOS SDK (Foundation): not Apple's code; only the members this app calls.
using ObjCRuntime;

namespace Foundation;

/// <summary>Threads; the main thread is the one that called UIApplication.Main.</summary>
public class NSThread : NSObject
{
    private NSThread()
    {
    }

    /// <summary>True on the main thread (with no running app, every thread counts as main).</summary>
    public static bool IsMain => MainLoop.OnMainThread;

    public static NSThread MainThread { get; } = new();
}
