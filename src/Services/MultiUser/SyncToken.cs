namespace Torveto.Services;

public static class SyncToken
{
    /// <summary>The stored sync token, or null when none can be read.</summary>
    public static string? LoadSafe() => throw new NotImplementedException("issue 7");
}
