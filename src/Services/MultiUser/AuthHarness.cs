namespace Torveto.Services.MultiUser;

public static class AuthHarness
{
    /// <summary>Whether the unattended test harness is running (LYT_KEYSTORE=test).</summary>
    public static bool Active => Environment.GetEnvironmentVariable("LYT_KEYSTORE") == "test";
}
