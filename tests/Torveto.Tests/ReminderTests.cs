using System.Reflection;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Torveto.Data;
using Torveto.Models;
using Torveto.Services;
using Torveto.Services.Reminder;
using UserNotifications;
using Xunit;

namespace Torveto.Tests;

/// <summary>
/// Reminders as the app joins them: ReminderService passes through the AI peer and App.PresentReminder
/// (IosNotifications.ShowReminder), the reminder-table mirror, and the notification actions on App.
/// </summary>
[Collection("Db")]
public sealed class ReminderTests : IDisposable
{
    private readonly (MemoryService, ReminderService, Action<ReminderService, IReadOnlyList<ReminderGroup>>?) _saved =
        (App.Memory, App.Reminder, App.PresentReminder);
    private readonly AiPeer _peer = new();
    private readonly MemoryService _memory;
    private readonly ReminderService _svc;
    private readonly List<ReminderGroup> _shown = new();

    public ReminderTests()
    {
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "torveto-rem-" + Guid.NewGuid().ToString("N"))).FullName;
        App.Memory = _memory = new MemoryService(dir, _peer.Config());
        App.Reminder = _svc = new ReminderService(_memory);
        App.PresentReminder = (svc, groups) =>
        {
            lock (_shown) _shown.AddRange(groups);
            IosNotifications.ShowReminder(svc, groups);
        };
        IosNotifications.RequestAuthorization();
        IosNotifications.Bootstrap();
        Until(() => IosNotifications.HasPermission);
    }

    public void Dispose()
    {
        _svc.Dispose();
        (App.Memory, App.Reminder, App.PresentReminder) = _saved;
        _peer.Dispose();
    }

    private static void Until(Func<bool> done)
    {
        for (var i = 0; i < 400 && !done(); i++) Thread.Sleep(25);
        Assert.True(done());
    }

    private static string Ai(object content) =>
        JsonSerializer.Serialize(new { choices = new[] { new { message = new { content = JsonSerializer.Serialize(content) } } } });

    private static UNNotificationRequest[] Pending()
    {
        var tcs = new TaskCompletionSource<UNNotificationRequest[]>();
        UNUserNotificationCenter.Current.GetPendingNotificationRequests(tcs.SetResult);
        return tcs.Task.Result;
    }

    /// <summary>Items whose plan (the first AI answer) makes them due now; returns their ids.</summary>
    private string[] DueNow(params string[] titles)
    {
        var ids = titles.Select(t =>
        {
            var item = new Item { Id = Guid.NewGuid().ToString("N"), Content = t, Type = "note", Title = t, Kind = ItemKind.Event };
            _memory.Repo.Insert(item);
            return item.Id;
        }).ToArray();
        _peer.Reply(200, Ai(titles.Select(_ => new { plan = true, mode = "active", intervalMinutes = 30, firstAt = "2020-01-01T00:00Z" })));
        return ids;
    }

    /// <summary>One pass with the given verdicts (something fires); the ids handed on to App.PresentReminder.</summary>
    private List<string> Pass(object verdicts)
    {
        _peer.Reply(200, Ai(verdicts));
        _svc.Start();
        Until(() => { lock (_shown) return _shown.Count > 0; });
        lock (_shown) return _shown.SelectMany(g => g.Items).Select(i => i.Id).ToList();
    }

    [Fact]
    public void Pass_PlansThroughAi_AndSchedulesTheDueItemsNotification()
    {
        var ids = DueNow("交周报");
        Assert.Equal(ids, Pass(new[] { new { title = "交周报", ping = true } }));

        var state = _memory.GetState()[ids[0]];
        Assert.Equal((Reminders.Active, 1), (state.Mode, state.RemindedCount));
        Assert.InRange(state.NextAt!.Value, DateTime.UtcNow.AddMinutes(29), DateTime.UtcNow.AddMinutes(30));
        var item = Assert.Single(Assert.Single(_shown).Items);
        Assert.InRange(DateTime.Parse(item.NextRunAt!).ToUniversalTime(), DateTime.UtcNow, DateTime.UtcNow.AddMinutes(1));
        Until(() => Pending().Any(r => r.Identifier == "torveto-rem-" + ids[0] && r.Content.Title.EndsWith("交周报")));
    }

    [Fact]
    public void Mirror_SchedulesLiveRows_AndLeavesTheServicesRequests()
    {
        var ids = DueNow("交周报");
        Pass(new[] { new { ping = true } });
        Until(() => Pending().Any(r => r.Identifier == "torveto-rem-" + ids[0]));
        var live = Guid.NewGuid().ToString("N");
        var acked = Guid.NewGuid().ToString("N");
        var fired = Guid.NewGuid().ToString("N");
        using (var con = Db.Open())
        using (var cmd = new SqliteCommand("INSERT INTO reminder(id, text, fire_at, created_at, acked_at, nagging) VALUES (@a, '取快递', @t, @t, NULL, 0), (@b, '已确认', @t, @t, @t, 0), (@c, '待确认', '2020-01-01T00:00:00Z', @t, NULL, 1);", con))
        {
            cmd.Parameters.AddWithValue("@a", live);
            cmd.Parameters.AddWithValue("@b", acked);
            cmd.Parameters.AddWithValue("@c", fired);
            cmd.Parameters.AddWithValue("@t", DateTime.UtcNow.AddHours(1).ToString(Db.IsoFormat));
            cmd.ExecuteNonQuery();
        }

        IosReminderScheduler.Reconcile();

        Until(() => Pending().Any(r => r.Identifier == "torveto-row-" + live && r.Content.Title.EndsWith("取快递")));
        Assert.DoesNotContain(Pending(), r => r.Identifier == "torveto-row-" + acked);
        Assert.Contains(Pending(), r => r.Identifier == "torveto-row-" + fired);
        Assert.Contains(Pending(), r => r.Identifier == "torveto-rem-" + ids[0]);
    }

    [Fact]
    public void Actions_DoneCompletesTheItem_SnoozeMovesEveryPendingReminder()
    {
        var ids = DueNow("交周报", "回电话");
        Pass(new[] { new { ping = true }, new { ping = true } });

        App.MarkReminderDone(ids[0]);
        App.SnoozeAllReminders(3);

        var states = _memory.GetState();
        Assert.NotNull(states[ids[0]].DoneAt);
        Assert.Null(states[ids[0]].NextAt);
        var until = states[ids[1]].SnoozedUntil!.Value;
        Assert.InRange(until, DateTime.UtcNow.AddMinutes(2.9), DateTime.UtcNow.AddMinutes(3));
        Assert.True(states[ids[1]].NextAt > until.AddMinutes(20));
        Until(() => Pending().Any(r => r.Identifier == "torveto-rem-" + ids[1] && r.Content.Title.Contains(until.ToLocalTime().ToString("MM-dd HH:mm"))));
        Assert.DoesNotContain(Pending(), r => r.Identifier == "torveto-rem-" + ids[0]);
    }

    [Fact]
    public void SnoozeOfZeroMinutes_IsOne()
    {
        var ids = DueNow("交周报");
        Pass(new[] { new { ping = true } });
        Assert.Equal(1, _svc.SnoozeAll("peek", 0));
        Assert.InRange(_memory.GetState()[ids[0]].SnoozedUntil!.Value, DateTime.UtcNow.AddSeconds(50), DateTime.UtcNow.AddMinutes(1));
    }

    [Fact]
    public void NextAt_MovesQuietHoursTo8Local()
    {
        var nextAt = typeof(ReminderService).GetMethod("NextAt", BindingFlags.NonPublic | BindingFlags.Static)!;
        DateTime At(DateTime local) => (DateTime)nextAt.Invoke(null, [local.ToUniversalTime(), 30, null])!;
        var day = DateTime.Today;
        Assert.Equal(day.AddDays(1).AddHours(8), At(day.AddHours(23.5)).ToLocalTime());
        Assert.Equal(day.AddHours(8), At(day.AddHours(3)).ToLocalTime());
        Assert.Equal(day.AddHours(12.5), At(day.AddHours(12)).ToLocalTime());
    }

    [Fact]
    public void Plan_IntervalIsClampedTo15To120()
    {
        foreach (var t in new[] { "快", "慢" })
            _memory.Repo.Insert(new Item { Id = t, Content = t, Type = "note", Title = t, Kind = ItemKind.Event });
        _peer.Reply(200, Ai(new[] { new { intervalMinutes = 5 }, new { intervalMinutes = 500 } }));
        _svc.Start();
        Until(() => _memory.GetState().Count == 2);
        Assert.Equal((15, 120), (_memory.GetState()["快"].IntervalMinutes, _memory.GetState()["慢"].IntervalMinutes));
    }

    [Fact]
    public void Pass_FiresOnlyEventsAndItemsWithAReminder()
    {
        var ids = DueNow("交周报");
        _memory.Repo.Insert(new Item { Id = "t", Content = "t", Type = "note", Title = "t", Kind = ItemKind.Task });
        _memory.SaveState(new() { ["t"] = new ReminderService.State("t", DateTime.UtcNow.AddHours(-1), null, null, Reminders.Smart, 30, 0, "") });
        Assert.Equal(ids, Pass(new[] { new { ping = true } }));
    }

    [Fact]
    public void Plan_FalseGivesUpAStoredReminder()
    {
        _memory.Repo.Insert(new Item { Id = "a", Content = "a", Type = "note", Title = "a", Kind = ItemKind.Event });
        _memory.SaveState(new() { ["a"] = new ReminderService.State("a", DateTime.UtcNow.AddHours(1), null, null, Reminders.Smart, 30, 0, "") });
        _peer.Reply(200, Ai(new[] { new { plan = false } }));
        _svc.Start();
        Until(() => _memory.GetState()["a"].NextAt is null);
    }

    [Fact]
    public void Filter_SkipsAnEchoedTitleOutOfPlace()
    {
        var ids = DueNow("交周报", "回电话");
        Assert.Equal([ids[0]], Pass(new[] { new { title = "回电话", ping = false }, new { title = "回电话", ping = false } }));
        Assert.StartsWith("ai_skip:", _memory.GetState()[ids[1]].LastDecision);
    }

    [Fact]
    public void Filter_DropsOnlyAnExplicitFalse()
    {
        var ids = DueNow("甲", "乙", "丙");
        var shown = Pass(new object[] { new { ping = "false" }, new { reason = "无" }, new { ping = false } });
        Assert.Equal(ids[..2], shown);
        Assert.Null(_memory.GetState()[ids[2]].NextAt);
    }
}
