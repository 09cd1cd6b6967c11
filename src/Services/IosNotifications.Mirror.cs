using UserNotifications;

namespace Torveto.Services;

public static partial class IosNotifications {
    /// <summary>通知授权状态（StatusChanged 报告的最新值）是否允许排通知。</summary>
    public static bool HasPermission => throw new NotImplementedException("issue 5");

    public static void ReconcilePending(IReadOnlyList<(string Id, string Label, DateTimeOffset FireAt)> reminders) =>
        throw new NotImplementedException("issue 5");

    static DateTime? ParseUtc(string? text) => throw new NotImplementedException("issue 5");

    static string Trimmed(string text) => throw new NotImplementedException("issue 5");

    static DateTime ToDeviceLocalTime(this DateTime utc) => throw new NotImplementedException("issue 5");
}
