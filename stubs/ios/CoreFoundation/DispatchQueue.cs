// Stand-in for the iOS SDK (CoreFoundation): not Apple's code; only the members this app calls.
using ObjCRuntime;

namespace CoreFoundation;

/// <summary>A dispatch queue; only the main queue exists here.</summary>
public class DispatchQueue
{
    private DispatchQueue()
    {
    }

    /// <summary>The queue pumped by the thread that called UIApplication.Main.</summary>
    public static DispatchQueue MainQueue { get; } = new();

    public void DispatchAsync(Action action) => MainLoop.Post(action);
}
