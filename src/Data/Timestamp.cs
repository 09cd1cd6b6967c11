using System.Globalization;

namespace Torveto.Data;

public static class Timestamp
{
    /// <summary>The current UTC time as Db.IsoFormat text.</summary>
    public static string Now() => DateTime.UtcNow.ToString(Db.IsoFormat, CultureInfo.InvariantCulture);
}
