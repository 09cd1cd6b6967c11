using System.Globalization;
using Torveto.Data.Sync;

namespace Torveto.Services.MultiUser;

public static partial class AuthService
{
    /// <summary>The user id the cached cloud token belongs to.</summary>
    private static string? CachedUserId { get; set; }
    /// <summary>Expiry (UTC) of the cached cloud token.</summary>
    private static DateTime? CachedExpiresAt { get; set; }

    /// <summary>Records why the key store has to be opened again before a session can start.</summary>
    private static void MarkNeedsOpen(string reason) => App.LogInfo($"[Auth] {reason}");

    /// <summary>
    /// Adopts the session of a device restored from the stored sync token: the token has to
    /// verify and name a stored user, and the session file is then written again.
    /// </summary>
    private static void ApplySession()
    {
        var token = Torveto.Services.SyncToken.LoadSafe();
        var cred = token == null ? null : CloudApi.VerifySessionToken(token);
        var user = cred == null ? null : Repo.GetById(cred.Sub);
        if (user == null) { BlobCrypto.Close(); return; }
        lock (Gate)
        {
            SetSession(user);
            SyncToken = token;
            CachedExpiresAt = SessionExpiresAt = cred!.ExpiresAt;
            KeepLoggedIn = true;
            SaveSession();
        }
    }

    /// <summary>Scopes the repositories (and the collector) to the signed-in user.</summary>
    private static void RefreshDataPaths() => TorvetoDataPaths.Current = new(_dataDir, CurrentUserId);

    /// <summary>Returns the text for the current interface language.</summary>
    private static string Pick(string zh, string en) =>
        CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "zh" ? zh : en;
}
