namespace Torveto.Services.MultiUser;

public static partial class AuthService
{
    /// <summary>The user id the cached cloud token belongs to.</summary>
    private static string? CachedUserId { get; set; }
    /// <summary>Expiry (UTC) of the cached cloud token.</summary>
    private static DateTime? CachedExpiresAt { get; set; }

    /// <summary>Records why the key store has to be opened again before a session can start.</summary>
    private static void MarkNeedsOpen(string reason) => throw new NotImplementedException("issue 7");

    /// <summary>Adopts the session of a device restored from the stored sync token.</summary>
    private static void ApplySession() => throw new NotImplementedException("issue 7");

    private static void RefreshSk() => throw new NotImplementedException("issue 7");

    /// <summary>Returns the text for the current interface language.</summary>
    private static string Pick(string zh, string en) => throw new NotImplementedException("issue 7");
}
