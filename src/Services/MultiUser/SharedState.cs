namespace Torveto.Services.MultiUser;

public static class SharedState
{
    /// <summary>True once the key store has been flagged as tampered with.</summary>
    public static bool Bruteforced => throw new NotImplementedException("issue 7");
}
