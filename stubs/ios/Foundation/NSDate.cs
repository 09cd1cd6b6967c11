// Stand-in for the iOS SDK (Foundation): not Apple's code; only the members this app calls.
using System.Globalization;

namespace Foundation;

/// <summary>A moment in time (seconds since 2001-01-01 UTC, as Foundation counts).</summary>
public class NSDate : NSObject
{
    private static readonly DateTime ReferenceDate = new(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    private NSDate(double secondsSinceReferenceDate) => SecondsSinceReferenceDate = secondsSinceReferenceDate;

    internal double SecondsSinceReferenceDate { get; }

    public static NSDate FromTimeIntervalSince1970(double secs) =>
        FromUtc(DateTime.UnixEpoch.AddSeconds(secs));

    public static NSDate FromTimeIntervalSinceNow(double secs) => FromUtc(DateTime.UtcNow.AddSeconds(secs));

    internal static NSDate FromUtc(DateTime utc) => new((utc - ReferenceDate).TotalSeconds);

    internal DateTime ToUtc() => ReferenceDate.AddSeconds(SecondsSinceReferenceDate);

    public override string Description =>
        ToUtc().ToString("yyyy-MM-dd HH:mm:ss '+0000'", CultureInfo.InvariantCulture);
}

/// <summary>Calendar units, as flags.</summary>
[Flags]
public enum NSCalendarUnit : ulong
{
    Year = 4,
    Month = 8,
    Day = 16,
    Hour = 32,
    Minute = 64,
    Second = 128,
}

/// <summary>Date fields; a field that was not asked for holds <see cref="Undefined"/>.</summary>
public class NSDateComponents : NSObject
{
    public static readonly nint Undefined = nint.MaxValue;

    public nint Year { get; set; } = Undefined;
    public nint Month { get; set; } = Undefined;
    public nint Day { get; set; } = Undefined;
    public nint Hour { get; set; } = Undefined;
    public nint Minute { get; set; } = Undefined;
    public nint Second { get; set; } = Undefined;

    public override string Description
    {
        get
        {
            var parts = new List<string>();
            void Add(string name, nint v) { if (v != Undefined) parts.Add($"{name}: {v}"); }
            Add("Year", Year);
            Add("Month", Month);
            Add("Day", Day);
            Add("Hour", Hour);
            Add("Minute", Minute);
            Add("Second", Second);
            return "{" + string.Join(", ", parts) + "}";
        }
    }
}

/// <summary>The Gregorian calendar in the device's time zone.</summary>
public class NSCalendar : NSObject
{
    private NSCalendar()
    {
    }

    public static NSCalendar CurrentCalendar { get; } = new();

    internal TimeZoneInfo TimeZone => TimeZoneInfo.Local;

    /// <summary>The asked-for fields of the date, in the device's time zone.</summary>
    public NSDateComponents Components(NSCalendarUnit unitFlags, NSDate date)
    {
        var local = TimeZoneInfo.ConvertTimeFromUtc(date.ToUtc(), TimeZone);
        var c = new NSDateComponents();
        if (unitFlags.HasFlag(NSCalendarUnit.Year)) c.Year = local.Year;
        if (unitFlags.HasFlag(NSCalendarUnit.Month)) c.Month = local.Month;
        if (unitFlags.HasFlag(NSCalendarUnit.Day)) c.Day = local.Day;
        if (unitFlags.HasFlag(NSCalendarUnit.Hour)) c.Hour = local.Hour;
        if (unitFlags.HasFlag(NSCalendarUnit.Minute)) c.Minute = local.Minute;
        if (unitFlags.HasFlag(NSCalendarUnit.Second)) c.Second = local.Second;
        return c;
    }

    /// <summary>
    /// The first moment after <paramref name="afterUtc"/> whose fields match the components: fields finer
    /// than the finest one given take their lowest value, coarser missing ones match anything.
    /// Null when no such moment comes within eight years.
    /// </summary>
    internal DateTime? NextMatch(NSDateComponents c, DateTime afterUtc)
    {
        nint[] given = { c.Year, c.Month, c.Day, c.Hour, c.Minute, c.Second };
        int finest = -1;
        for (int i = 0; i < given.Length; i++)
            if (given[i] != NSDateComponents.Undefined) finest = i;
        if (finest < 0) return null;
        int?[] want = new int?[6];
        for (int i = 0; i < 6; i++)
        {
            if (given[i] != NSDateComponents.Undefined) want[i] = (int)given[i];
            else if (i > finest) want[i] = i is 1 or 2 ? 1 : 0;
        }

        var afterLocal = DateTime.SpecifyKind(
            TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(afterUtc, DateTimeKind.Utc), TimeZone),
            DateTimeKind.Unspecified);
        for (var day = afterLocal.Date; day <= afterLocal.Date.AddYears(8); day = day.AddDays(1))
        {
            if (want[0] is { } y && day.Year != y) continue;
            if (want[1] is { } mo && day.Month != mo) continue;
            if (want[2] is { } d && day.Day != d) continue;
            for (int h = want[3] ?? 0; h <= (want[3] ?? 23); h++)
            for (int mi = want[4] ?? 0; mi <= (want[4] ?? 59); mi++)
            for (int s = want[5] ?? 0; s <= (want[5] ?? 59); s++)
            {
                if (h > 23 || mi > 59 || s > 59) continue;
                var local = day.AddHours(h).AddMinutes(mi).AddSeconds(s);
                if (TimeZone.IsInvalidTime(local)) continue;
                var utc = TimeZoneInfo.ConvertTimeToUtc(local, TimeZone);
                if (utc > afterUtc) return utc;
            }
        }
        return null;
    }
}
