namespace Torveto.Services.MultiUser;

public static partial class MultiUserPaths
{
    /// <summary>
    /// Files written as an authenticated (AES-GCM) envelope; a file written under another AAD
    /// or changed on disk fails to read.
    /// </summary>
    public static class AuthenticatedEnvelope
    {
        public static string ReadPrefixed(string path, byte[] aad) => throw new NotImplementedException("issue 7");

        public static void WritePrefixed(string path, string content, byte[] aad) => throw new NotImplementedException("issue 7");
    }
}
