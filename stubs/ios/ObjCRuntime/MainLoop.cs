// Stand-in for the iOS SDK (ObjCRuntime): not Apple's code; the one main queue behind NSThread, DispatchQueue.MainQueue, NSTimer and the main thread's SynchronizationContext.
using System.Runtime.ExceptionServices;

namespace ObjCRuntime;

/// <summary>
/// The main queue. While UIApplication.Main pumps it, work posted from any thread runs, in order, on
/// the thread that called Main. Without a running loop (unit tests, or after Main returned) posted work
/// goes to the thread pool and synchronous invokes run inline, so nothing waits for a loop that is absent.
/// </summary>
internal static class MainLoop
{
    private static readonly object Gate = new();
    private static readonly Queue<Action> Work = new();
    private static Thread? _thread;
    private static bool _running;
    private static bool _stopRequested;

    public static bool IsRunning
    {
        get { lock (Gate) return _running; }
    }

    /// <summary>True on the main thread; with no loop running every thread counts as the main one.</summary>
    public static bool OnMainThread
    {
        get { lock (Gate) return !_running || Thread.CurrentThread == _thread; }
    }

    /// <summary>Makes the calling thread the main thread: from now on posted work waits for <see cref="Pump"/>.</summary>
    public static void Enter()
    {
        lock (Gate)
        {
            _thread = Thread.CurrentThread;
            _running = true;
            _stopRequested = false;
        }
        // As UIKit does, the main thread gets a context, so an await begun there resumes on the main queue.
        SynchronizationContext.SetSynchronizationContext(new MainQueueContext());
    }

    /// <summary>Runs posted work until <see cref="RequestStop"/> and the queue is empty, then leaves the loop.</summary>
    public static void Pump()
    {
        while (true)
        {
            Action next;
            lock (Gate)
            {
                while (Work.Count == 0 && !_stopRequested) Monitor.Wait(Gate);
                if (Work.Count == 0) { _running = false; break; }
                next = Work.Dequeue();
            }
            Guarded(next);
        }
        // Anything that slipped in while the loop was closing still runs, here on this thread.
        while (true)
        {
            Action next;
            lock (Gate)
            {
                if (Work.Count == 0) break;
                next = Work.Dequeue();
            }
            Guarded(next);
        }
    }

    public static void RequestStop()
    {
        lock (Gate)
        {
            _stopRequested = true;
            Monitor.PulseAll(Gate);
        }
    }

    /// <summary>Queues work for the main thread (asynchronous).</summary>
    public static void Post(Action work)
    {
        lock (Gate)
        {
            if (_running)
            {
                Work.Enqueue(work);
                Monitor.PulseAll(Gate);
                return;
            }
        }
        ThreadPool.QueueUserWorkItem(_ => Guarded(work, "in work for the main queue (no app loop running)"));
    }

    /// <summary>Runs work on the main thread and waits for it; inline when already there or with no loop.</summary>
    public static void Invoke(Action work)
    {
        if (OnMainThread)
        {
            work();
            return;
        }
        using var done = new ManualResetEventSlim();
        Exception? error = null;
        bool queued;
        lock (Gate)
        {
            queued = _running;
            if (queued)
            {
                Work.Enqueue(() =>
                {
                    try { work(); }
                    catch (Exception ex) { error = ex; }
                    finally { done.Set(); }
                });
                Monitor.PulseAll(Gate);
            }
        }
        if (!queued)
        {
            work();
            return;
        }
        done.Wait();
        if (error is not null) ExceptionDispatchInfo.Capture(error).Throw();
    }

    /// <summary>Runs posted work; an exception is reported (real iOS would end the app) and the loop goes on.</summary>
    public static void Guarded(Action work, string where = "on the main queue")
    {
        try { work(); }
        catch (Exception ex) { Host.ReportCrash(where, ex); }
    }
}

/// <summary>The main thread's synchronization context: work posted to it goes to the main queue.</summary>
internal sealed class MainQueueContext : SynchronizationContext
{
    public override void Post(SendOrPostCallback d, object? state) => MainLoop.Post(() => d(state));
}
