// Stand-in for the iOS SDK (BackgroundTasks): not Apple's code; only the members this app calls.
using CoreFoundation;
using Foundation;
using ObjCRuntime;
using UIKit;

namespace BackgroundTasks;

/// <summary>
/// Background task registry. iOS decides when a submitted task runs; here the stdin line
/// <c>bgtask IDENTIFIER</c> launches it.
/// </summary>
public class BGTaskScheduler : NSObject
{
    private readonly object _gate = new();
    private readonly Dictionary<string, (DispatchQueue? Queue, Action<BGTask> Handler)> _handlers = new();
    private readonly Dictionary<string, BGTaskRequest> _requests = new();

    private BGTaskScheduler()
    {
    }

    public static BGTaskScheduler Shared { get; } = new();

    /// <summary>
    /// Records the launch handler. As on iOS, the identifier must be listed in Info.plist's
    /// BGTaskSchedulerPermittedIdentifiers, registered once, and before the app finished launching;
    /// otherwise this throws (iOS raises NSInternalInconsistencyException).
    /// </summary>
    public bool Register(string identifier, DispatchQueue? queue, Action<BGTask> launchHandler)
    {
        if (!Permitted(identifier))
            Refuse($"No launch handler may be registered for {identifier}: it is not in Info.plist's BGTaskSchedulerPermittedIdentifiers");
        if (UIApplication.LaunchFinished)
            Refuse($"All launch handlers must be registered before application finishes launching ({identifier})");
        lock (_gate)
        {
            if (_handlers.ContainsKey(identifier))
                Refuse($"Launch handler for task with identifier {identifier} has already been registered");
            _handlers[identifier] = (queue, launchHandler);
        }
        Host.Say($"bgtask registered {identifier}");
        return true;
    }

    /// <summary>Records the request (one per identifier); the callback hears at once whether iOS accepted it.</summary>
    public void Submit(BGTaskRequest taskRequest, Action<NSError?> completionHandler)
    {
        NSError? error = null;
        if (!Permitted(taskRequest.Identifier))
        {
            error = NSError.Make("BGTaskSchedulerErrorDomain", 3,
                $"{taskRequest.Identifier} is not in Info.plist's BGTaskSchedulerPermittedIdentifiers");
            Host.Say($"bgtask submit refused {taskRequest.Identifier}: not permitted");
        }
        else
        {
            lock (_gate) _requests[taskRequest.Identifier] = taskRequest;
            var earliest = taskRequest.EarliestBeginDate is { } d
                ? " (earliest " + TimeZoneInfo.ConvertTimeFromUtc(d.ToUtc(), TimeZoneInfo.Local).ToString("yyyy-MM-dd HH:mm:ss") + ")"
                : "";
            Host.Say($"bgtask submitted {taskRequest.Identifier}{earliest}");
        }
        completionHandler(error);
    }

    /// <summary>iOS launches the task: the handler runs on its queue (a background one when none was given).</summary>
    internal void Launch(string identifier)
    {
        (DispatchQueue? Queue, Action<BGTask> Handler) entry;
        bool submitted;
        lock (_gate)
        {
            if (!_handlers.TryGetValue(identifier, out entry))
            {
                Host.Say($"bgtask {identifier}: no launch handler registered");
                return;
            }
            submitted = _requests.Remove(identifier);
        }
        Host.Say($"bgtask launched {identifier}" + (submitted ? "" : " (no request was submitted)"));
        var task = new BGAppRefreshTask(identifier);
        var onMain = ReferenceEquals(entry.Queue, DispatchQueue.MainQueue);
        void OnQueue(Action work)
        {
            if (onMain) MainLoop.Post(work);
            else ThreadPool.QueueUserWorkItem(_ => MainLoop.Guarded(work, "in a background task"));
        }
        OnQueue(() => entry.Handler(task));
        // iOS gives an app-refresh task about 30 seconds, then calls its expiration handler.
        task.ExpiryTimer = new Timer(_ =>
        {
            if (task.IsCompleted) return;
            Host.Say($"bgtask expired {identifier}: its time ran out before SetTaskCompleted");
            if (task.ExpirationHandler is { } expire) OnQueue(expire);
        }, null, TimeSpan.FromSeconds(30), Timeout.InfiniteTimeSpan);
    }

    private static bool Permitted(string identifier) =>
        Host.Info.GetStrings("BGTaskSchedulerPermittedIdentifiers").Contains(identifier);

    private static void Refuse(string reason)
    {
        Host.Say($"bgtask register refused: {reason}");
        throw new InvalidOperationException(reason);
    }
}

/// <summary>A request to run a background task.</summary>
public abstract class BGTaskRequest : NSObject
{
    private protected BGTaskRequest(string identifier) => Identifier = identifier;

    internal string Identifier { get; }

    public NSDate? EarliestBeginDate { get; set; }
}

/// <summary>A request for a short app-refresh run.</summary>
public class BGAppRefreshTaskRequest : BGTaskRequest
{
    public BGAppRefreshTaskRequest(string identifier)
        : base(identifier)
    {
    }
}

/// <summary>A running background task; the app must report its end.</summary>
public class BGTask : NSObject
{
    private int _completed;

    private protected BGTask(string identifier) => Identifier = identifier;

    internal string Identifier { get; }

    /// <summary>Called when iOS is about to end the task's time.</summary>
    public Action? ExpirationHandler { get; set; }

    internal Timer? ExpiryTimer { get; set; }

    internal bool IsCompleted => Volatile.Read(ref _completed) == 1;

    public void SetTaskCompleted(bool success)
    {
        if (Interlocked.Exchange(ref _completed, 1) == 1) return;
        ExpiryTimer?.Dispose();
        Host.Say($"bgtask completed {Identifier} (success: {(success ? "true" : "false")})");
    }
}

/// <summary>A running app-refresh task.</summary>
public class BGAppRefreshTask : BGTask
{
    internal BGAppRefreshTask(string identifier)
        : base(identifier)
    {
    }
}
