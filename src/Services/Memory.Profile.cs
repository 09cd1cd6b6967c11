/*
 * Parses timezone offsets from JSON values and defines the synced user profile.
 */
using System.Globalization;
using System.Text.Json.Nodes;

namespace Torveto.Services;

public partial class Memory
{
    /// <summary>时区偏移（分钟）；既接受数字也接受 "+08:00" 这样的字符串，其它值为 null。</summary>
    public static int? ParseTimezoneOffset(JsonNode? node)
    {
        if (node is not JsonValue v) return null;
        // A number is taken as minutes as it stands.
        if (v.TryGetValue<int>(out var minutes)) return minutes;
        // Only the exact form of sign, two hour digits, colon and two minute digits gets past this
        // check. For example, "-05:30" has length 6, parses to 5:30, and gives -330.
        if (!v.TryGetValue<string>(out var s) || s.Length != 6 || s[0] is not ('+' or '-')) return null;
        return TimeSpan.TryParseExact(s[1..], @"hh\:mm", CultureInfo.InvariantCulture, out var ts)
            ? (s[0] == '-' ? -1 : 1) * (int)ts.TotalMinutes : null;
    }

    /// <summary>同步过来的用户画像。</summary>
    public sealed class Profile
    {
        public long UpdatedAtSeq { get; set; }
        public JsonObject? Setting { get; set; }
        public int? TzOffset { get; set; }
        public string? UserLetter { get; set; }
    }
}
