/*
 * Turns due reminders into notification groups. Reminders.From looks each id up in the current
 * memory and reminder state, drops ids that have no item, and groups what is left by mode.
 * ReminderCoordinator.Dispatch then hands those groups to whatever presenter the app has set.
 * Helpers alongside build notification text, make a one-prompt model call with JSON extraction
 * from the reply, and list reminder table rows whose state is derived in SQL.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using Torveto.Data;
using Torveto.Models;

namespace Torveto.Services.Reminder;

/// <summary>提醒模式与分组。</summary>
public static class Reminders
{
    /// <summary>
    /// NormalizeMode accepts these four; any other value, including null, becomes Smart.
    /// </summary>
    public const string Smart = "smart";
    public const string Active = "active";
    public const string Aggressive = "aggressive";
    public const string Quiet = "quiet";

    /// <summary>大小写与空白不计；认不出的模式按 smart。</summary>
    public static string NormalizeMode(string? mode) =>
        mode?.Trim().ToLowerInvariant() is (Active or Aggressive or Quiet) and var m ? m : Smart;

    /// <summary>按 id 从当前记忆取条目与提醒状态，按模式分组；已不存在的条目略过。</summary>
    public static IReadOnlyList<ReminderGroup> From(IEnumerable<ReminderDispatch.Due> due)
    {
        // Memory and state are each loaded once per call, and every due entry is then matched by
        // id.
        var memory = App.Memory.Load();
        var states = App.Memory.GetState();
        // 日历触发只精确到分钟，当前这一分钟已不会再触发，所以到点的提醒排在下一分钟；推迟中的排在推迟结束时。
        var soon = DateTime.UtcNow.AddMinutes(1);
        // A missing state, or one without a snooze end, gets the next-minute time; with no state
        // the count is 0 and the last decision is empty. The due text replaces the item title, and
        // groups come out in the order each mode first appears.
        return due.Select(d => (d, item: memory.GetItem(d.Id), s: states.GetValueOrDefault(d.Id)))
            .Where(x => x.item is not null)
            .Select(x => new ReminderItem(x.item!, x.s?.SnoozedUntil ?? soon, x.d.Mode, x.s?.RemindedCount ?? 0, x.s?.LastDecision ?? "") { Title = x.d.Text })
            .GroupBy(i => i.Mode)
            .Select(g => new ReminderGroup(g.Key, g.ToList()))
            .ToList();
    }
}

public static class ReminderDispatch
{
    /// <summary>一条到点的提醒：条目 id、要显示的文字、模式。</summary>
    public sealed record Due(string Id, string Text, string Mode);
}

public static class ReminderMessages
{
    /// <summary>通知里显示的文字：标题（没有就用正文），过了截止时间的带上逾期多久。</summary>
    public static string Localize(Item item, DateTime nowUtc)
    {
        var title = string.IsNullOrWhiteSpace(item.Title) ? item.Content ?? "" : item.Title;
        // Minutes are truncated, so due 10:00 and now 10:45:50 give 45. A due time equal to now or
        // later adds nothing, and an empty title with null content gives an empty string.
        return item.Due is { } due && due < nowUtc ? $"{title}（已逾期 {(int)(nowUtc - due).TotalMinutes} 分钟）" : title;
    }
}

/// <summary>把到点的分组交给宿主（iOS 上是本地通知）。</summary>
public sealed class ReminderCoordinator
{
    public static ReminderCoordinator Current { get; } = new();

    public Task Dispatch(IReadOnlyList<ReminderGroup> groups)
    {
        // With no presenter set, the groups are dropped and the task still completes.
        App.PresentReminder?.Invoke(App.Reminder, groups);
        return Task.CompletedTask;
    }
}

/// <summary>提醒规划用的模型调用。</summary>
public static class ReminderCall
{
    public static async Task<string?> Model(string prompt, CancellationToken ct) =>
        await App.Ai.ChatAsync([new ChatMessage("user", prompt)], false, ct).ConfigureAwait(false);
}

public static class AiExtensions
{
    /// <summary>从模型回复里取出第一段 JSON（对象或数组）。</summary>
    public static string? ExtractJsonBlob(string text)
    {
        // 从第一个 { 或 [ 到最后一个同类的闭括号，容得下 ```json 围栏和前后的说明文字。
        var start = text.IndexOfAny(['{', '[']);
        if (start < 0) return null;
        // The closer is searched from the end, so "see {"a":1} ok" yields {"a":1}; if there is no
        // closer after the opener, the result is null.
        var end = text.LastIndexOf(text[start] == '{' ? '}' : ']');
        return end > start ? text[start..(end + 1)] : null;
    }
}

public static class ItemLogKinds
{
    public const string Rated = "rated";
    public const string Dismiss = "dismiss";
}

/// <summary>reminder 表的一行。</summary>
public sealed record ReminderRow(string Id, string Label, DateTimeOffset FireAt, string State);

public static class ReminderStore
{
    /// <summary>全部行，按触发时间；State 由 enabled / acked_at / nagging 得出。</summary>
    public static IReadOnlyList<ReminderRow> ListAll()
    {
        using var con = Db.Open();
        // The CASE checks run in order, so a disabled row reads Disabled even when it was acked.
        using var cmd = new SqliteCommand(@"
SELECT id, text, fire_at,
       CASE WHEN enabled = 0 THEN 'Disabled' WHEN acked_at IS NOT NULL THEN 'Acked'
            WHEN nagging = 1 THEN 'PendingConfirm' ELSE 'Scheduled' END
FROM reminder ORDER BY fire_at;", con);
        using var r = cmd.ExecuteReader();
        var rows = new List<ReminderRow>();
        while (r.Read())
            rows.Add(new ReminderRow(r.GetString(0), r.GetString(1),
                DateTimeOffset.Parse(r.GetString(2), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal), r.GetString(3)));
        return rows;
    }
}

public static class ReminderScheduler
{
    /// <summary>已排定的和已触发待确认的提醒还要在通知里。</summary>
    public static bool IsLive(string state) => state is "Scheduled" or "PendingConfirm";
}
