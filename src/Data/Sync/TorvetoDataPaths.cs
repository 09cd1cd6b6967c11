namespace Torveto.Data.Sync;

/// <summary>
/// The data directory in use and the user it belongs to (null for the local, signed-out one).
/// </summary>
public sealed record TorvetoDataPaths(string DataDir, string? UserId)
{
    /// <summary>Set when the signed-in user changes; null until then.</summary>
    public static TorvetoDataPaths? Current { get; set; }
}
