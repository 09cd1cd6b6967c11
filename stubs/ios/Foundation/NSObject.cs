// Stand-in for the iOS SDK (Foundation): not Apple's code; only the members this app calls.
using ObjCRuntime;

namespace Foundation;

/// <summary>Base class of every Objective-C object the app touches.</summary>
public class NSObject : IDisposable
{
    /// <summary>Text form of the object (what Objective-C's -description returns).</summary>
    public virtual string Description => $"<{GetType().Name}>";

    public override string ToString() => Description;

    /// <summary>Wraps a .NET value: strings become NSString, numbers and booleans NSNumber.</summary>
    public static NSObject FromObject(object? obj) => obj switch
    {
        null => null!,
        NSObject o => o,
        string s => new NSString(s),
        bool b => NSNumber.FromBoolean(b),
        int i => NSNumber.FromInt32(i),
        long l => NSNumber.FromInt64(l),
        float f => NSNumber.FromFloat(f),
        double d => NSNumber.FromDouble(d),
        _ => throw new ArgumentException($"Cannot wrap a {obj.GetType().Name} in an NSObject.", nameof(obj)),
    };

    /// <summary>Runs the action on the main thread and waits for it.</summary>
    public void InvokeOnMainThread(Action action) => MainLoop.Invoke(action);

    /// <summary>Queues the action on the main thread.</summary>
    public void BeginInvokeOnMainThread(Action action) => MainLoop.Post(action);

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
    }
}
