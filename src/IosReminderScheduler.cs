using Torveto.Services.Reminder;

namespace Torveto;

/// <summary>
/// Keeps the pending local notifications in line with the reminder store.
///
/// Reconciles once on Start and then every 15 seconds while the app runs, so
/// scheduled reminders stay accurate.
/// </summary>
public static class IosReminderScheduler
{
    private static System.Threading.Timer? _timer;
    private static readonly object _gate = new();

    [System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage(
        "Trimming",
        "IL2026:RequiresUnreferencedCode",
        Justification = "The timer's lambda only calls SafeReconcile.")]
    public static void Start()
    {
        // Start and Stop share this lock, so a Start racing a Stop cannot leave a second timer
        // alive or lose the disposed one.
        lock (_gate)
        {
            // The first reconcile runs synchronously on the caller before the timer exists, so
            // notifications are aligned before the 15 000 ms first tick.
            SafeReconcile();
            // The null-coalescing assignment makes repeat calls to Start reconcile again but never
            // stack a second timer.
            _timer ??= new System.Threading.Timer(_ => SafeReconcile(),
                state: null, dueTime: 15_000, period: 15_000);
        }
    }

    public static void Stop()
    {
        lock (_gate)
        {
            _timer?.Dispose();
            _timer = null;
        }
    }

    private static void SafeReconcile()
    {
        // Exceptions end here so a failing store read cannot tear down the timer thread or the
        // caller; the message goes to stderr only.
        try { Reconcile(); }
        catch (System.Exception ex) { System.Console.Error.WriteLine($"[reminder-sched] {ex.Message}"); }
    }

    [System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage(
        "Trimming",
        "IL2026:RequiresUnreferencedCode",
        Justification = "Full app; ReminderStore.ListAll reflection is preserved.")]
    public static void Reconcile()
    {
        // Without notification permission nothing is scheduled or removed, so pending
        // notifications stay as they were until permission exists.
        if (!Torveto.Services.IosNotifications.HasPermission) return;
        var now = DateTimeOffset.UtcNow;
        // Include PendingConfirm so a just-fired (or scheduled) reminder stays mirrored
        // on iOS even if the desktop user is still looking at it.
        var todo = ReminderStore.ListAll()
            .Where(r => ReminderScheduler.IsLive(r.State) && (r.FireAt > now || r.State == "PendingConfirm"))
            .Select(r => (r.Id, r.Label, r.FireAt))
            .ToList();
        // A scheduled reminder is passed only while its fire time is still in the future, so one
        // that is due now or already past drops out here; a PendingConfirm one stays.
        Torveto.Services.IosNotifications.ReconcilePending(todo);
    }
}
