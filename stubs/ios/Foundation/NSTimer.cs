// Stand-in for the iOS SDK (Foundation): not Apple's code; only the members this app calls.
using ObjCRuntime;

namespace Foundation;

/// <summary>A timer whose action runs on the main queue.</summary>
public class NSTimer : NSObject
{
    private readonly Action<NSTimer> _action;
    private readonly bool _repeats;
    private readonly TimeSpan _interval;
    private Timer? _timer;

    private NSTimer(TimeSpan interval, bool repeats, Action<NSTimer> action)
    {
        _interval = interval < TimeSpan.FromMilliseconds(0.1) ? TimeSpan.FromMilliseconds(0.1) : interval;
        _repeats = repeats;
        _action = action;
        // Every tick posts its own Fire, so ticks missed while the main thread is busy queue up
        // and all run, whereas Foundation's repeating timer fires once for them.
        _timer = new Timer(_ => MainLoop.Post(Fire), null, _interval, repeats ? _interval : Timeout.InfiniteTimeSpan);
    }

    public static NSTimer CreateScheduledTimer(double seconds, Action<NSTimer> action) =>
        new(TimeSpan.FromSeconds(seconds), false, action);

    public static NSTimer CreateScheduledTimer(TimeSpan when, Action<NSTimer> action) =>
        new(when, false, action);

    public static NSTimer CreateRepeatingScheduledTimer(double seconds, Action<NSTimer> action) =>
        new(TimeSpan.FromSeconds(seconds), true, action);

    public static NSTimer CreateRepeatingScheduledTimer(TimeSpan when, Action<NSTimer> action) =>
        new(when, true, action);

    public bool IsValid => _timer is not null;

    public void Invalidate()
    {
        Interlocked.Exchange(ref _timer, null)?.Dispose();
    }

    private void Fire()
    {
        if (_timer is null) return;
        if (!_repeats) Invalidate();
        _action(this);
    }

    protected override void Dispose(bool disposing)
    {
        Invalidate();
        base.Dispose(disposing);
    }
}
