/*
 * Adds notification-facing properties to reminder items and groups, and lets the reminder service
 * snooze everything pending at once.
 */
namespace Torveto.Services.Reminder;

public sealed partial record ReminderGroup
{
    /// <summary>组里每条都带重复规则时按重复提醒显示。</summary>
    public bool IsRecurring => Items.All(i => !string.IsNullOrEmpty(i.Item.Recurrence));
}

public sealed partial record ReminderItem
{
    public string Id => Item.Id;
    /// <summary>通知标题用的文字；Reminders.From 填入 ReminderMessages.Localize 的结果。</summary>
    public string Title { get; init; } = Item.Title ?? "";
    /// <summary>有截止时间的条目是 "due"，其余 "remind"。</summary>
    public string Kind => Item.Due is null ? "remind" : "due";
    /// <summary>通知分组（thread）用的项目名。</summary>
    public string Pid => Item.ProjectName ?? "";
    /// <summary>
    /// The next run time as round-trip ISO 8601 text. Null when none is set.
    /// </summary>
    public string? NextRunAt => NextAt?.ToString("O");
}

public sealed partial class ReminderService
{
    /// <summary>
    /// 推迟所有还在排期的提醒（Snooze），并把它们的通知改排到推迟结束时；改排的通知就是这次提醒，
    /// 所以照常盖章，推迟结束后的那一轮不再重复弹出。返回实际推迟的分钟数。
    /// </summary>
    public int SnoozeAll(string source, int minutes)
    {
        var now = DateTime.UtcNow;
        var states = _memory.GetState();
        // Only active items whose state entry is not done and has a next time are snoozed.
        var pending = _memory.Load().ActiveItems()
            .Where(i => states.TryGetValue(i.Id, out var s) && s.DoneAt is null && s.NextAt is not null).ToList();
        Snooze(pending.Select(i => i.Id), minutes);
        // Marking them reminded now keeps the cycle after the snooze from showing them again.
        MarkReminded(pending.Select(i => i.Id));
        // The dispatch task is not awaited, so SnoozeAll returns before dispatch finishes.
        _ = ReminderCoordinator.Current.Dispatch(Reminders.From(
            pending.Select(i => new ReminderDispatch.Due(i.Id, ReminderMessages.Localize(i, now), states[i.Id].Mode))));
        // Reports at least one minute, so passing 0 or a negative count returns 1.
        return Math.Max(1, minutes);
    }
}
