namespace Torveto.Services.MultiUser;

public static class AuthHarness
{
    /// <summary>Whether the unattended test harness is running.</summary>
    public static bool Active => throw new NotImplementedException("issue 7");
}
