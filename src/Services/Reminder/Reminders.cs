using Torveto.Models;

namespace Torveto.Services.Reminder;

/// <summary>提醒模式与分组。</summary>
public static class Reminders
{
    public const string Smart = "smart";
    public const string Active = "active";
    public const string Aggressive = "aggressive";
    public const string Quiet = "quiet";

    public static string NormalizeMode(string? mode) => throw new NotImplementedException("issue 5");

    public static IReadOnlyList<ReminderGroup> From(IEnumerable<ReminderDispatch.Due> due) => throw new NotImplementedException("issue 5");
}

public static class ReminderDispatch
{
    /// <summary>一条到点的提醒：条目 id、要显示的文字、模式。</summary>
    public sealed record Due(string Id, string Text, string Mode);
}

public static class ReminderMessages
{
    public static string Localize(Item item, DateTime nowUtc) => throw new NotImplementedException("issue 5");
}

/// <summary>把到点的分组交给宿主（iOS 上是本地通知）。</summary>
public sealed class ReminderCoordinator
{
    public static ReminderCoordinator Current { get; } = new();

    public Task Dispatch(IReadOnlyList<ReminderGroup> groups) => throw new NotImplementedException("issue 5");
}

/// <summary>提醒规划用的模型调用。</summary>
public static class ReminderCall
{
    public static Task<string?> Model(string prompt, CancellationToken ct) => throw new NotImplementedException("issue 5");
}

public static class AiExtensions
{
    /// <summary>从模型回复里取出第一段 JSON（对象或数组）。</summary>
    public static string? ExtractJsonBlob(string text) => throw new NotImplementedException("issue 5");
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
    public static IReadOnlyList<ReminderRow> ListAll() => throw new NotImplementedException("issue 5");
}

public static class ReminderScheduler
{
    public static bool IsLive(string state) => throw new NotImplementedException("issue 5");
}
