/*
 * Mirrors reminder rows as scheduled local notifications under their own id prefix. It also tracks
 * notification permission from StatusChanged.
 */
using UserNotifications;

namespace Torveto.Services;

public static partial class IosNotifications {
    /// <summary>reminder 表镜像用自己的前缀，ReplaceScheduled 为 ShowReminder 清 torveto-rem-* 时不会带走它们。</summary>
    const string MirrorPrefix = "torveto-row-";
    /// <summary>
    /// Holds the enum's default value until StatusChanged first reports, so HasPermission stays
    /// false until then.
    /// </summary>
    static UNAuthorizationStatus _status;

    /// <summary>
    /// The static constructor subscribes once, the first time the type is used.
    /// </summary>
    static IosNotifications() => StatusChanged += status => _status = status;

    /// <summary>通知授权状态（StatusChanged 报告的最新值）是否允许排通知。</summary>
    public static bool HasPermission => _status == UNAuthorizationStatus.Authorized;

    /// <summary>把 reminder 表里还要提醒的行整表镜像成 pending 通知。</summary>
    public static void ReconcilePending(IReadOnlyList<(string Id, string Label, DateTimeOffset FireAt)> reminders) =>
        ReplaceScheduled(reminders.Select(r => (r.Id, "", Trimmed($"⏰ {r.FireAt.UtcDateTime.ToDeviceLocalTime():HH:mm} {r.Label}"), r.FireAt.UtcDateTime)).ToList(), MirrorPrefix);

    /// <summary>
    /// Text without an offset is read as UTC, and the result is always UTC. Null or unparsable text
    /// gives null.
    /// </summary>
    static DateTime? ParseUtc(string? text) =>
        DateTime.TryParse(text, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var t) ? t : null;

    static string Trimmed(string text) => text.Trim();

    /// <summary>
    /// Converts using the device's current time zone.
    /// </summary>
    static DateTime ToDeviceLocalTime(this DateTime utc) => utc.ToLocalTime();
}
