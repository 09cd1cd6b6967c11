/*
 * Schedules and fires reminders for active items, using two model calls: one plans when and how
 * often each item should remind, the other vetoes due items just before they fire. A periodic
 * timer, manual kicks and the public actions all lead to RunOnce, which plans, saves the plans
 * into the per-item State map held by MemoryService, filters what is due, stamps it and hands it
 * to the dispatcher. Every state change reads the whole map from memory, replaces a record and
 * saves it back, so the map in memory is the only shared state. Snooze, Complete and Rate swallow
 * their own exceptions.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Torveto.Models;

namespace Torveto.Services.Reminder;

public sealed partial record ReminderItem(Item Item, DateTime? NextAt, string Mode, int RemindedCount, string LastDecision);

public sealed partial class ReminderService : IDisposable
{
    /// <summary>
    /// Per-item schedule kept in memory: NextAt is when it next becomes due (null means not
    /// scheduled), DoneAt stops all planning, IntervalMinutes is the gap after each firing, and
    /// LastDecision records the reason for the last change.
    /// </summary>
    public sealed record State(string ItemId, DateTime? NextAt, DateTime? SnoozedUntil, DateTime? DoneAt, string Mode, int IntervalMinutes, int RemindedCount, string LastDecision);
    /// <summary>
    /// One planning verdict from the model, already parsed and with a first time chosen; SavePlans
    /// decides whether FirstAt replaces an existing NextAt.
    /// </summary>
    private sealed record Plan(string Mode, int IntervalMinutes, DateTime FirstAt, string Reason);

    private readonly MemoryService _memory;
    /// <summary>
    /// Guards creating, disposing and rescheduling the timer, so Configure, Start and Kick do not
    /// race on it.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Admits one RunOnce at a time; a pass that finds it taken returns at once and does not wait.
    /// </summary>
    private readonly SemaphoreSlim _runGate = new(1, 1);
    private System.Threading.Timer? _timer;

    /// <summary>
    /// Raised with the grouped reminders after they are stamped and before the coordinator
    /// dispatches them, on a thread-pool thread.
    /// </summary>
    public event Action<IReadOnlyList<ReminderGroup>>? Due;
    public bool Enabled { get; private set; } = true;
    public int FallbackIntervalMinutes { get; private set; } = 30;
    public DateTime? LastFiredUtc { get; private set; }

    public ReminderService(MemoryService memory)
    {
        _memory = memory ?? throw new ArgumentNullException(nameof(memory));
    }

    // Called when config changes.
    public void Configure(bool enabled, int fallbackMinutes = 30)
    {
        Enabled = enabled;
        // Keeps the timer period between 5 and 180 minutes, so a setting of 2 becomes 5 and 600
        // becomes 180.
        FallbackIntervalMinutes = Math.Clamp(fallbackMinutes, 5, 180);
        Restart();
    }

    public void Start()
    {
        // Start builds the timer only when Configure has not, and always kicks a first pass.
        // Configure is the path that rebuilds the timer.
        if (_timer is null) Restart();
        Kick();
    }

    /// <summary>
    /// Replaces any existing timer with one whose first tick and period both equal the fallback
    /// interval; when disabled, it leaves no timer, so Kick then does nothing.
    /// </summary>
    private void Restart()
    {
        lock (_gate)
        {
            _timer?.Dispose();
            _timer = null;
            if (!Enabled) return;
            var every = TimeSpan.FromMinutes(FallbackIntervalMinutes);
            // Each tick only schedules a delayed RunOnce through TickSoon, so the timer callback
            // never blocks.
            _timer = new Timer(_ => TickSoon(), null, every, every);
        }
    }

    // Poke the loop early when something may have made a reminder due, instead of waiting out
    // the fallback timer. No-op when disabled.
    private void Kick()
    {
        lock (_gate)
        {
            if (!Enabled) return;
            // Moving the due time to zero makes the timer fire now, which goes through TickSoon
            // with its default 1.5-second delay, and then return to its normal period.
            _timer?.Change(TimeSpan.Zero, TimeSpan.FromMinutes(FallbackIntervalMinutes));
        }
    }

    /// <summary>
    /// Fire-and-forget: the pass runs on the thread pool after the delay, and any exception from it
    /// is discarded.
    /// </summary>
    public void TickSoon(int delayMs = 1500)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(delayMs).ConfigureAwait(false);
                await RunOnce().ConfigureAwait(false);
            }
            catch { }
        });
    }
    private async Task RunOnce()
    {
        if (!Enabled) return;
        // A zero timeout makes this a non-blocking test, so overlapping ticks are skipped rather
        // than queued.
        if (!_runGate.Wait(0)) return;
        try
        {
            // Events always take part; other kinds take part only when they carry a reminder.
            static bool TakesPart(Item i) => i.Kind == ItemKind.Event || i.Reminder is not null;
            var items = _memory.Load().ActiveItems().Where(TakesPart).ToList();
            var plans = await PlanAsync(items).ConfigureAwait(false);
            SavePlans(plans, DateTime.UtcNow);

            var states = _memory.GetState();
            // The first due check, used only to decide whether the veto call is needed: the item
            // must have a state, no DoneAt and a NextAt at or before now.
            var dueItems = items.Where(i => states.TryGetValue(i.Id, out var s) && s.DoneAt is null && s.NextAt is { } n && n <= DateTime.UtcNow).ToList();
            if (dueItems.Count == 0) return;
            await FilterDueAsync(dueItems).ConfigureAwait(false);

            // Targets rebuilt from fresh memory, so an item that cleared or was dropped mid-AI-pass
            // never reaches the dispatcher, which resolves by id alone.
            var now = DateTime.UtcNow;
            states = _memory.GetState();
            List<ReminderDispatch.Due> due = new();
            foreach (var item in _memory.Load().ActiveItems().Where(TakesPart))
            {
                if (!states.TryGetValue(item.Id, out var state) || state.NextAt is not { } next || next > now) continue;
                due.Add(new ReminderDispatch.Due(item.Id, ReminderMessages.Localize(item, now), state.Mode));
            }
            if (due.Count == 0) return;

            // Stamp before firing, so a reminder that fails to dispatch still counts and does not
            // re-fire on every tick.
            MarkReminded(due.Select(d => d.Id));

            var groups = Reminders.From(due);
            LastFiredUtc = DateTime.UtcNow;
            Due?.Invoke(groups);
            await ReminderCoordinator.Current.Dispatch(groups).ConfigureAwait(false);
        }
        finally { _runGate.Release(); }
    }

    /// <summary>
    /// Merges fresh plans into stored state. An item marked done is skipped. A future NextAt is
    /// kept, and only a missing or past one is replaced by the plan's FirstAt. For example, at
    /// 13:00 a stored 14:00 stays, while a stored 12:00 gives way to FirstAt. A snooze survives
    /// only while still in the future, the reminded count carries over, and the plan's reason
    /// becomes LastDecision. Items with no plan are left untouched.
    /// </summary>
    private void SavePlans(Dictionary<string, Plan> plans, DateTime now)
    {
        var states = _memory.GetState();
        foreach (var (itemId, plan) in plans)
        {
            var old = states.GetValueOrDefault(itemId);
            if (old?.DoneAt is not null) continue;
            var startsNow = old?.NextAt is not { } due || due <= now;
            var interval = Math.Clamp(plan.IntervalMinutes, 15, 120);
            states[itemId] = new State(
                itemId,
                startsNow ? plan.FirstAt : old!.NextAt!.Value,
                old?.SnoozedUntil is { } s && s > now ? s : null,
                null,
                plan.Mode,
                interval,
                old?.RemindedCount ?? 0,
                plan.Reason);
        }
        _memory.SaveState(states);
    }

    /// <summary>
    /// After a firing, pushes NextAt forward by the clamped interval. For example, firing at 10:00
    /// with a stored interval of 200 gives 12:00, since 200 clamps to 120. An id with no state
    /// starts from a smart, 120-minute default.
    /// </summary>
    private void MarkReminded(IEnumerable<string> ids)
    {
        var now = DateTime.UtcNow;
        var states = _memory.GetState();
        foreach (var id in ids)
        {
            if (string.IsNullOrEmpty(id)) continue;
            var s = states.GetValueOrDefault(id) ?? new State(id, null, null, null, Reminders.Smart, 120, 0, "");
            var interval = Math.Clamp(s.IntervalMinutes, 15, 120);
            states[id] = s with
            {
                RemindedCount = s.RemindedCount + 1,
                NextAt = now.AddMinutes(interval),
                SnoozedUntil = s.SnoozedUntil is { } until && until > now ? until : null
            };
        }
        _memory.SaveState(states);
    }

    /// <summary>
    /// Sets NextAt, a clamped interval and the decision in one write, creating a smart state when
    /// the item has none.
    /// </summary>
    private void SetNext(string itemId, DateTime nextAt, int intervalMinutes, string decision)
    {
        var states = _memory.GetState();
        var s = states.GetValueOrDefault(itemId) ?? new State(itemId, null, null, null, Reminders.Smart, intervalMinutes, 0, decision);
        states[itemId] = s with { NextAt = nextAt, IntervalMinutes = Math.Clamp(intervalMinutes, 15, 120), LastDecision = decision };
        _memory.SaveState(states);
    }

    /// <summary>
    /// Clears NextAt but keeps the record, so RunOnce stops seeing the item as due. A later
    /// SavePlans treats the null NextAt as starting now, so the item returns if the next planning
    /// pass plans it again.
    /// </summary>
    private void Drop(string itemId, string decision)
    {
        var states = _memory.GetState();
        var s = states.GetValueOrDefault(itemId) ?? new State(itemId, null, null, null, Reminders.Smart, 120, 0, "");
        states[itemId] = s with { NextAt = null, LastDecision = decision };
        _memory.SaveState(states);
    }

    // Direct actions: a notification tap, the Settings screen and the tick timer call these,
    // and none of them awaits.
    public void Snooze(IEnumerable<string> ids, int minutes)
    {
        try
        {
            // Snoozes last at least one minute, so 0 or a negative value becomes 1.
            var until = DateTime.UtcNow.AddMinutes(Math.Max(1, minutes));
            var states = _memory.GetState();
            foreach (var id in ids)
            {
                if (string.IsNullOrEmpty(id)) continue;
                var s = states.GetValueOrDefault(id) ?? new State(id, null, null, null, Reminders.Smart, 120, 0, "");
                // NextAt is set to the snooze end as well, so the item becomes due exactly when
                // the snooze ends.
                states[id] = s with { SnoozedUntil = until, NextAt = until, LastDecision = $"manual_snooze:{minutes}m" };
            }
            _memory.SaveState(states);
            Kick();
        }
        catch { }
    }
    public void Complete(string itemId)
    {
        try
        {
            var states = _memory.GetState();
            var old = states.GetValueOrDefault(itemId) ?? new State(itemId, null, null, null, Reminders.Smart, 120, 0, "");
            // A set DoneAt makes SavePlans skip this item from now on, so planning cannot bring it
            // back.
            states[itemId] = old with { DoneAt = DateTime.UtcNow, NextAt = null, LastDecision = "manual_complete" };
            _memory.SaveState(states);
            Kick();
        }
        catch { }
    }
    public void Rate(string itemId, string rating)
    {
        try
        {
            var item = _memory.Load().GetItem(itemId);
            if (item is null) return;
            // Only records the rating in the item's log; the rating does not change scheduling
            // here, though FilterDueAsync later reads rated events as tone.
            _memory.LogItemEvent(item.Id, ItemLogKinds.Rated, "notification rating:" + rating);
        }
        catch { }
    }

    // AI hop A: runs on every tick for every active item (what matters changes with the day).
    // Omitting an id means "no longer eligible"; a transient failure just skips this round.
    private async Task<Dictionary<string, Plan>> PlanAsync(List<Item> items)
    {
        // Asks the model for a JSON array with one entry per item title, giving plan, mode,
        // intervalMinutes, firstAt and reason, and maps the entries back to items by position.
        var plans = new Dictionary<string, Plan>();
        if (items.Count == 0) return plans;
        var prompt = "为每条提醒生成 JSON 数组，长度与输入一致，格式 {\"plan\":布尔,\"mode\":\"\",\"intervalMinutes\":120,\"firstAt\":\"yyyy-MM-ddTHH:mmZ | null\",\"reason\":\"短\"}。"
             + "你是用户的桌面助手，这些是桌面小条；你的低干扰是整个机制（规则工程会把次数与时段框进安全底线，所以不必替它预留时段以外的保险）。"
             + "plan=false 放弃。mode：aggressive|active|smart|quiet。"
             + "选哪个回答两个问题：它正在等我推它吗（挡着什么事），和它是已经探索过的判断还是发现过去；以及它的时效。"
             + "对着操作的判断——做什么 / 用什么 / 现在执行哪项 / 能不能用 / 挑哪一个：用 (active 或 aggressive, plan=true)。下一步只发布一次、只发给打开的客户端，用户这一两天不看就没了，所以挡着决定的那次提醒是整个产品的用途。不要因为它不紧急、因为它的内容带着偏好或某次对话就压成 smart/quiet——那会把'现在压力最大者先做什么'这类判断推沉到放弃。"
             + "append 类追踪，推断时操作执行后 3-5 个工作日首检，不是数小时。"
             + "有固定时点且当天就该处理的: plan=true firstAt=那一刻。"
             + "常规未来承诺: plan=true intervalMinutes=15-30 firstAt=下一整点。"
             + "浏览/收集类: active。只输出 JSON。条目：" + Json(items.Select(i => i.Title).ToList());
        var arr = await JsonElementFromPrompt(prompt, true).ConfigureAwait(false);
        // No answer, an unparsable answer or one that is not an array yields an empty map, so
        // SavePlans changes nothing this round.
        if (arr is not { ValueKind: JsonValueKind.Array } list) return plans;

        var now = DateTime.UtcNow;
        var index = 0;
        try
        {
            foreach (var e in list.EnumerateArray())
            {
                // Entries beyond the item count are ignored. Items past the end of a short array
                // get no plan and keep their old state.
                if (index >= items.Count) break;
                var item = items[index++];
                // A missing "plan" counts as yes. When present, only a JSON true keeps the item,
                // so a string such as "true" gives it up: a stored NextAt is cleared and it stops firing.
                var plan = !e.TryGetProperty("plan", out var p) || p.ValueKind == JsonValueKind.True;
                if (!plan) { if (_memory.GetState().GetValueOrDefault(item.Id)?.NextAt is not null) Drop(item.Id, "ai_plan:false"); continue; }
                var mode = e.TryGetProperty("mode", out var m) && m.ValueKind == JsonValueKind.String ? Reminders.NormalizeMode(m.GetString()) : Reminders.Smart;
                var interval = e.TryGetProperty("intervalMinutes", out var n) && n.ValueKind == JsonValueKind.Number && n.TryGetInt32(out var i)
                    ? Math.Clamp(i, 15, 120)
                    : Reminders.NormalizeMode(mode) switch { Reminders.Aggressive => 30, Reminders.Active => 60, Reminders.Quiet => 240, _ => 120 };
                // A time already past is simply due; RunOnce fires it on the next poll.
                DateTime? firstAt = e.TryGetProperty("firstAt", out var f) && f.ValueKind == JsonValueKind.String
                    && DateTimeOffset.TryParse(f.GetString(), out var first) ? first.UtcDateTime : null;
                var reason = e.TryGetProperty("reason", out var r) && r.ValueKind == JsonValueKind.String ? r.GetString() ?? "" : "";
                // Without a usable firstAt, the first time comes from NextAt with a 120-minute
                // interval and the item's Due.
                plans[item.Id] = new Plan(mode, Math.Clamp(interval, 15, 120), firstAt ?? NextAt(now, 120, item.Due), reason);
            }
        }
        catch { return new Dictionary<string, Plan>(); }
        return plans;
    }

    // AI hop B: verdict-only, runs only when reminders are about to fire. Reads history
    // (reminder counts, dismissals, tone); items it says not to ping are dropped from the
    // schedule. When the AI can't be reached, everything fires.
    private async Task FilterDueAsync(List<Item> due)
    {
        if (due.Count == 0) return;
        var states = _memory.GetState();
        // One summary per due item for the model: its title, stored mode, reminded count, its
        // dismiss events among the recent events, and the first non-blank tone from replies or
        // rated events.
        var prompts = due.Select(i => new
        {
            title = i.Title,
            state = states.GetValueOrDefault(i.Id)?.Mode ?? Reminders.Smart,
            recentRemindedCount = states.GetValueOrDefault(i.Id)?.RemindedCount ?? 0,
            dismissals = _memory.RecentEvents().Where(e => e.Kind == ItemLogKinds.Dismiss && e.ItemId == i.Id).Count(),
            recentTone = _memory.RepliesFor(i.Id, "tone", "what was this about?", 2)
                .Concat(_memory.RecentEvents().Where(e => e.ItemId == i.Id && e.Kind == ItemLogKinds.Rated).Select(e => e.Tone ?? ""))
                .FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? ""
        }).ToList();
        var prompt = "决定提醒该不该触发。只输出 JSON 数组，每项格式 {\"title\":\"原标题\",\"ping\":true|false,\"reason\":\"一句话\"}。"
                   + "ping=false 的情形：这一件一两天内已被用户直接行动或忽略过两次以上、它的回复表示已自行处理、它被他人改走、或它仍是发现前阶段的想法（对应的行动已经开始）。"
                   + "dismissals 和 ping 无关：单件的次数高且 state 已不是 aggressive/active 时建议 ping=false（同类事的高频忽略又另当别论）。"
                   + "不确定就 ping=true；只输出 JSON。待判断：" + Json(prompts);
        var arr = await JsonElementFromPrompt(prompt, true).ConfigureAwait(false);
        // With no usable array nothing is dropped, so every due item fires.
        if (arr is not { ValueKind: JsonValueKind.Array } list) return;
        try
        {
            var index = 0;
            foreach (var el in list.EnumerateArray())
            {
                if (index >= due.Count) break;
                // An echoed title must match its slot; echoless models (smaller on-device ones) stay positional.
                if (el.TryGetProperty("title", out var t) && t.ValueKind == JsonValueKind.String
                    && t.GetString() is { } echoed && echoed != due[index].Title)
                {
                    // A mismatched title skips its slot without dropping that item, so the item
                    // still fires.
                    index++; continue;
                }
                // Only an explicit JSON false drops the item. A missing ping, true, or any other
                // value lets it fire.
                if (el.TryGetProperty("ping", out var ping) && ping.ValueKind == JsonValueKind.False)
                {
                    var reason = el.TryGetProperty("reason", out var r) && r.ValueKind == JsonValueKind.String ? r.GetString() ?? "" : "";
                    Drop(due[index].Id, "ai_skip:" + reason);
                }
                index++;
            }
        }
        catch { }
    }

    /// <summary>
    /// Chooses a first reminder time in local hours. During 22:00 to 08:00 local it returns the
    /// next 08:00 local. For example, 23:30 moves to 08:00 the next day and 06:00 moves to 08:00
    /// the same day. Otherwise it returns lastDue when lastDue falls on today's local date and no
    /// later than 22:00 local, and in all other cases now plus the interval.
    /// </summary>
    private static DateTime NextAt(DateTime now, int intervalMinutes, DateTime? lastDue)
    {
        // The next-planned due is a *schedule* target, not a notification deadline. If it already
        // opened, the notifier still sends once, then restarts the human cadence. Snoozes use
        // SnoozedUntil, not this path.
        var local = now.ToLocalTime();
        var hour = local.Hour;
        var inQuiet = (hour >= 22) || (hour < 8);
        if (inQuiet) return local.Date.AddDays(hour >= 22 ? 1 : 0).AddHours(8).ToUniversalTime();
        // Keep same-day reminders inside a stable hour. Cross-day due dates walk ahead from local *now*.
        return (lastDue is { } due && due.Date == local.Date && due <= local.Date.AddHours(22).ToUniversalTime())
            ? due
            : now.AddMinutes(intervalMinutes);
    }

    public ReminderService.State? GetState(string itemId) => _memory.GetState().GetValueOrDefault(itemId);
    /// <summary>
    /// Returns a new dictionary, so callers can add or remove entries without touching the stored
    /// map.
    /// </summary>
    public Dictionary<string, ReminderService.State> GetAllStates() => new(_memory.GetState());

    /// <summary>
    /// Lists event, task and question items with their schedule fields. Unless includeAll is set,
    /// an item needs a reminder and either a NextAt or, for events, a Due within the window. The
    /// window is at least one hour. Items are sorted by NextAt, then Due, with items having neither
    /// last.
    /// </summary>
    public IReadOnlyList<ReminderItem> Upcoming(int hours = 8, bool includeAll = false)
    {
        var states = _memory.GetState();
        var now = DateTime.UtcNow;
        var to = now.AddHours(Math.Max(1, hours));
        return _memory.Load().ActiveItems()
            .Where(i => i.Kind is ItemKind.Event or ItemKind.Task or ItemKind.Question)
            .Select(i => new ReminderItem(i, states.GetValueOrDefault(i.Id)?.NextAt,
                states.GetValueOrDefault(i.Id)?.Mode ?? Reminders.Smart,
                states.GetValueOrDefault(i.Id)?.RemindedCount ?? 0,
                states.GetValueOrDefault(i.Id)?.LastDecision ?? ""))
            .Where(i => includeAll || ((i.NextAt is { } n && n <= to && i.Item.Reminder is not null)
                                       || (i.Item.Kind == ItemKind.Event && i.Item.Due is { } a && a <= to && i.Item.Reminder is not null)))
            .OrderBy(i => i.NextAt ?? i.Item.Due ?? DateTime.MaxValue)
            .ToList();
    }

    /// <summary>
    /// Disposes the timer without taking the gate, then the run semaphore, so a pass still running
    /// could meet a disposed semaphore when it releases.
    /// </summary>
    public void Dispose() { _timer?.Dispose(); _runGate.Dispose(); }

    private static string Json(object value) => JsonSerializer.Serialize(value);

    private async Task<JsonElement?> JsonElementFromPrompt(string prompt, bool isArray)
    {
        // The model call is cut off after 60 seconds, and a timeout is handled like any other
        // failure.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        string? text;
        try
        {
            text = await ReminderCall.Model(prompt, cts.Token).ConfigureAwait(false);
        }
        catch { return null; }
        if (text is null) return null;
        // Takes only the JSON part of the reply text, so wrapper prose around it does not break
        // parsing.
        var blob = AiExtensions.ExtractJsonBlob(text);
        if (blob is null) return null;
        try
        {
            using var d = JsonDocument.Parse(blob);
            if (isArray && d.RootElement.ValueKind != JsonValueKind.Array) return null;
            // Cloned because the root element would no longer be usable once the document is
            // disposed at the end of this block.
            return d.RootElement.Clone();
        }
        catch { return null; }
    }
}
