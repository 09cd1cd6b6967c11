namespace Torveto.Services.MultiUser;

public static class SyncAppSettings
{
    /// <summary>The data root of one account.</summary>
    public static string UserRoot(string userId) => throw new NotImplementedException("issue 7");

    /// <summary>Deletes the local account's identity data.</summary>
    public static void NukeLocalIdentityData() => throw new NotImplementedException("issue 7");
}
