namespace Torveto.Services.MultiUser;

public static partial class MultiUserPaths
{
    /// <summary>
    /// Null when nobody is logged in; the collector then skips its cycle.
    /// </summary>
    public static string? CurrentCollectorUserId => AuthService.CurrentUserId;
}
