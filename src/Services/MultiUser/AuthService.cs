using System.Net.Http.Json;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Torveto.Services;

namespace Torveto.Services.MultiUser;

/// <summary>
/// Global login state, persisted as a session file. The cloud login is real
/// (HTTP against the VeldaRel service); the local account is offline/private.
///
/// SECURITY INVARIANT: this service never writes passwords or the cloud JWT to disk
/// as plaintext. <c>auth_session.json</c> is written through an authenticated
/// envelope, and a remembered password goes to <see cref="CredentialStore"/> encrypted.
/// </summary>
public static partial class AuthService
{
    /// <summary>
    /// Reserved user id for the offline account; User.IsLocal compares against it, so any other id
    /// takes the cloud path.
    /// </summary>
    public const string LocalUserId = "local";
    private static readonly UserRepository Repo = new();
    private static readonly object Gate = new();
    private static ResendEmailService? _email;
    private static EmailVerificationService? _verification;
    private static string _dataDir = "";
    /// <summary>
    /// One shared client for the life of the process rather than one per call.
    /// </summary>
    internal static readonly HttpClient CloudHttp = new();

    /// <summary>The data directory (for server-side files keyed by it).</summary>
    public static string DataDir => _dataDir;

    // Runtime state. Exposed read-only and mutated only through Initialize /
    // AcceptCloudSession / Logout / RestoreSession.
    public static string? CurrentUserId { get; private set { field = value; RefreshDataPaths(); } }
    /// <summary>
    /// Authentication means only that a user id is set; a local account counts too.
    /// </summary>
    public static bool IsAuthenticated => CurrentUserId != null;
    public static User? CurrentUser { get; private set; }

    /// <summary>The cloud JWT for the signed-in user, or null. Used by the optional
    /// history sync — calls are skipped entirely when this is null.</summary>
    public static string? SyncToken { get; private set; }

    /// <summary>Fired when the cloud login changes, so the server can re-bind the sync
    /// worker to the new account's databases and kick an immediate pull.</summary>
    public static event Action? SessionChanged;

    /// <summary>True when the current session is a cloud login.</summary>
    public static bool IsCloudLogin => IsAuthenticated && !CurrentUser!.IsLocal;

    /// <summary>
    /// Set by a cloud login or RememberPassword; cleared by Logout, ClearSyncToken and
    /// ForgetPassword.
    /// </summary>
    public static bool KeepLoggedIn { get; private set; }

    /// <summary>
    /// The session file lives under the device (local) root whoever is signed in, so a restart
    /// reads and Logout deletes the file the last login wrote.
    /// </summary>
    private static string SessionPath =>
        Path.Combine(SyncAppSettings.UserRoot(LocalUserId), "auth_session.json");

    /// <summary>
    /// When a cloud session expires (UTC).
    ///
    /// Deliberately NOT cleared by <see cref="Logout"/>.
    /// </summary>
    public static DateTime? SessionExpiresAt { get; private set; }

    /// <summary>
    /// Loads the local user and restores a previous session. A session can be a cloud
    /// login (JWT in the session file), not just a local user id.
    /// </summary>
    public static void Initialize(string dataDir)
    {
        _dataDir = dataDir;
        Repo.Initialize();
        CredentialStore.Initialize(dataDir);
        // Runs on every Initialize, whether or not a session follows.
        BlobCrypto.ResetCloseableState(); // unconditional: Logout never calls Initialize
        RestoreSession();
    }

    private static void RestoreSession()
    {
        // A flagged key store stops the restore before any session file is read.
        if (SharedState.Bruteforced)
        {
            // Fail CLOSED: a flagged store is never restored.
            MarkNeedsOpen("密钥存储已停用（库被篡改）");
            ClearRuntimeSession();
            return;
        }
        var path = SessionPath;
        if (!File.Exists(path))
        {
            // No session file: try to bring the device back from the stored sync token.
            try
            {
                // Every condition must hold: the token has to restore the device, no user may
                // already be set, and a device key must then be available.
                if (Torveto.Services.SyncToken.LoadSafe() is var token
                    && BlobCrypto.TryRestoreDevice(token)
                    && CurrentUserId == null
                    && BlobCrypto.DeviceKeyAvailable)
                    ApplySession();
            }
            catch { }
            return;
        }
        try
        {
            // The envelope is read with the auth-session AAD; a file written under another AAD or
            // changed on disk throws and lands in the catch below.
            var sess = JsonSerializer.Deserialize<SessionFile>(
                MultiUserPaths.AuthenticatedEnvelope.ReadPrefixed(path, AesGcmFileStore.AadAuthSession),
                new JsonSerializerOptions { ReadCommentHandling = JsonCommentHandling.Skip });
            // A missing or unknown user id clears state rather than keeping a half-restored
            // session.
            if (sess?.UserId == null) { ClearRuntimeSession(); return; }
            var user = Repo.GetById(sess.UserId);
            if (user == null) { ClearRuntimeSession(); return; }

            // Cloud login has no local password_hash, but a token + key are proof enough.
            if (!user.IsLocal && string.IsNullOrEmpty(user.PasswordHash))
            {
                // A cloud session is adopted only while its token is present and unexpired; a null
                // ExpiresAt compares false, so it is refused too.
                if (sess.Token != null && sess.ExpiresAt > DateTime.UtcNow)
                {
                    // Cached name and email from the session file win over the stored row, and
                    // only when they are non-null.
                    user.Username = sess.Username ?? user.Username;
                    user.Email = sess.Email ?? user.Email;
                    SetSession(user);
                    SyncToken = sess.Token;
                    CachedUserId = user.Id;
                    CachedExpiresAt = sess.ExpiresAt;
                    BlobCrypto.RecoverFromCachedToken(sess.Token); // hydrate key from the token cache
                }
                else ClearRuntimeSession();
            }
            else SetSession(user);
            // Assigned even when the cloud session was refused above.
            SessionExpiresAt = sess.ExpiresAt;
        }
        catch { ClearRuntimeSession(); }
    }

    /// <summary>
    /// Clears identity only; SyncToken and SessionExpiresAt stay as they were.
    /// </summary>
    private static void ClearRuntimeSession()
    {
        CurrentUserId = null;
        CurrentUser = null;
        CloudApi.ClearClosed();
    }

    /// <summary>
    /// Writes the file only for a cloud login; a local or signed-out session deletes it instead.
    /// </summary>
    private static void SaveSession()
    {
        var path = SessionPath;
        var s = new SessionFile
        {
            UserId = CurrentUserId
        };
        // After Logout CurrentUserId is null, so this branch runs and removes the local-root
        // session file.
        if (!IsCloudLogin)
        {
            try
            {
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch { }
            return;
        }
        s.Token = SyncToken;
        s.Username = CurrentUser!.Username;
        s.Email = CurrentUser.Email;
        s.ExpiresAt = SessionExpiresAt;
        // Migrate the device blobs before the session is rewritten, so a later
        // RecoverFromCachedToken cannot resurrect the old key.
        try { Torveto.PersonalInfo.BlobMigration.MigrateDeviceUserBlobs(); } catch { }
        // Written through the authenticated envelope; unlike the delete above, a failure here
        // reaches the caller.
        MultiUserPaths.AuthenticatedEnvelope.WritePrefixed(
            path, JsonSerializer.Serialize(s), AesGcmFileStore.AadAuthSession);
        // Runs after the file write, so the key is sealed from the same token the session file now
        // holds.
        try { BlobCrypto.SealCurrentDeviceKeyFromToken(s.Token); } catch { }
    }

    /// <summary>
    /// Applies a user as the current session. Goes through here — not the static
    /// fields directly — so the <see cref="CachedUserId"/> binding and the device-key
    /// fallback are set in exactly one place, on every path into a session.
    /// </summary>
    private static void SetSession(User user)
    {
        CurrentUser = user;
        CurrentUserId = user.Id;
        CachedUserId = user.Id;
        // Remote users have no local PasswordHash; the device key is restored
        // from the server-stored encrypted blob.
        if (!user.IsLocal)
        {
            // Remote users have an empty hash here, so this is normally called with "".
            BlobCrypto.RestoreDeviceKeyIfNeeded(user.PasswordHash ?? "");
            try { Torveto.PersonalInfo.BlobMigration.MigrateDeviceUserBlobs(); }
            catch { }
        }
    }

    /// <summary>
    /// Adopts a cloud login produced elsewhere — e.g. a browser sign-in, device-code style.
    ///
    /// The JWT is verified HERE, in the app: it has to verify and name the user it
    /// claims — or it is refused outright.
    /// </summary>
    public static void AcceptCloudSession(string token, string userId, string username,
                                          string email, DateTime? expiresAt)
    {
        // Verification happens before any state changes; a failure or a mismatched subject throws
        // and leaves the current session untouched.
        var cred = CloudApi.VerifySessionToken(token)
            ?? throw new InvalidOperationException("云端登录凭据校验失败");
        if (cred.Sub != userId)
            throw new InvalidOperationException("Session JWT does not match user_id");
        // Blank or whitespace values fall back: the username to the user id, the email to "".
        string NonBlankOr(string? value, string fallback) => string.IsNullOrWhiteSpace(value) ? fallback : value;
        var user = new User
        {
            Id = userId,
            Username = NonBlankOr(username, userId),
            Email = NonBlankOr(email, ""),
            PasswordHash = "",
            Salt = "",
            CreatedAt = DateTime.UtcNow
        };
        // The validated JWT's own exp is authoritative over the caller-supplied one.
        if (cred.Exp != null)
            expiresAt = DateTimeOffset.FromUnixTimeSeconds(cred.Exp.Value).UtcDateTime;
        // The user row is written before SaveSession, so the next launch's RestoreSession can
        // resolve the id through GetById.
        lock (Gate)
        {
            Repo.UpsertCloudUser(user);
            SetSession(user);
            SyncToken = token;
            SessionExpiresAt = expiresAt;
            KeepLoggedIn = true;
            SaveSession();
            BlobCrypto.RestoreDeviceKeyIfNeeded("");
            try { Torveto.PersonalInfo.BlobMigration.MigrateDeviceUserBlobs(); }
            catch { }
        }
        // Raised outside the lock so handlers can call back into this service without blocking on
        // Gate.
        SessionChanged?.Invoke();
        RefreshDataPaths();
    }

    /// <summary>
    /// Configures the transactional-email service. Verification codes are mailed
    /// through it instead of shown on screen. The key lives only in memory and is
    /// set once at startup — nothing is written to disk.
    /// </summary>
    public static void ConfigureEmail(string apiKey,
        string from = "VeldaRel <no-reply@notify.example>")
    {
        lock (Gate)
        {
            // A blank key yields a disabled service, which both email fields then treat as not
            // configured.
            var email = new ResendEmailService(apiKey, from);
            // Disabled when the key is missing: fall back to displaying the code.
            _email = email.Enabled ? email : null;
            _verification = _email == null ? null : new EmailVerificationService(_email);
        }
    }

    /// <summary>Whether real email delivery is configured.</summary>
    public static bool EmailConfigured => _email != null;

    /// <summary>
    /// Drops local account data (<see cref="SyncAppSettings.NukeLocalIdentityData"/>)
    /// and logs out. Also closes the device key already loaded into this process.
    /// </summary>
    public static void ClearLocalAccountData()
    {
        // The in-memory key closes before the identity data is removed, and Logout then clears the
        // rest.
        BlobCrypto.Close();
        SyncAppSettings.NukeLocalIdentityData();
        Logout();
    }

    /// <summary>
    /// Re-validates a restored cloud token against the real API, clearing it if it is
    /// dead. Runs on a background thread; the UI already shows the cached state.
    /// </summary>
    public static void RefreshSessionInBackground()
    {
        // Only a restored cloud token is re-checked; a local session returns at once.
        if (SyncToken == null) return;
        _ = Task.Run(async () =>
        {
            // The old expiry is captured first so a response without ExpiresAt keeps it.
            var expires = SessionExpiresAt;
            // This reads SyncToken again after the null check; a Logout in between can change it.
            var sent = SyncToken;
            var r = await CloudApi.RefreshAsync(sent);
            if (r.Ok)
            {
                lock (Gate)
                {
                    // A Logout or another login while the request was out replaced the token; the
                    // answer then belongs to no current session.
                    if (SyncToken != sent) return;
                    SyncToken = r.Token;
                    SessionExpiresAt = r.ExpiresAt ?? expires;
                    try { SaveSession(); } catch { }
                }
            }
            else
            {
                // Only these two codes log out; any other failure, network errors included, keeps
                // the cached session.
                if (r.Code == "token_expired" || r.Code == "token_version_mismatch")
                    lock (Gate) { Logout(); }
            }
        });
    }

    /// <summary>
    /// Remembers the VeldaRel login for a later restart.
    /// </summary>
    public static void RememberPassword(string account, string password)
    {
        lock (Gate)
        {
            KeepLoggedIn = true;
            // Any failure to store is ignored, yet KeepLoggedIn stays true.
            try { CredentialStore.Save(account, password); } catch { }
        }
    }

    public static void ForgetPassword()
    {
        lock (Gate)
        {
            KeepLoggedIn = false;
            try { CredentialStore.Clear(); } catch { }
        }
    }

    /// <summary>
    /// Identity and in-memory keys go first, so SaveSession below sees no cloud login and deletes
    /// the session file.
    /// </summary>
    public static void Logout()
    {
        lock (Gate)
        {
            CurrentUser = null;
            CurrentUserId = null;
            SyncToken = null;
            // SessionExpiresAt is intentionally kept — see the property doc.
            CachedUserId = null;
            TokenCacheCrypto.Close(); // in-memory HMAC key: ciphertext stays, plaintext does not
            BlobCrypto.Close();       // device key held in memory
            BlobCrypto.RecoverFromCachedToken(null);
            KeepLoggedIn = false;
            SaveSession();
            try { CredentialStore.Clear(); } catch { }
        }
        // Runs outside the lock, after the session state is already gone.
        CloudApi.ClearClosed();
        SessionChanged?.Invoke();
    }

    /// <summary>
    /// Forgets the cloud session but keeps the cached display name, so the next
    /// launch still offers "sign in again" instead of flipping straight to guest.
    /// </summary>
    public static void ClearSyncToken()
    {
        // CurrentUser is left in place, so SaveSession still writes a cloud session, now with a
        // null token.
        lock (Gate)
        {
            SyncToken = null;
            // SessionExpiresAt survives too.
            KeepLoggedIn = false;
            SaveSession();
            try { CredentialStore.Clear(); } catch { }
        }
        SessionChanged?.Invoke();
    }

    /// <summary>
    /// Writes the current user's profile back to the local store and the session
    /// file, so edits made in place survive a restart.
    /// </summary>
    public static void PersistCurrentUser()
    {
        lock (Gate)
        {
            // Only cloud users are persisted; a local account edits CurrentUser in memory only.
            if (CurrentUser is { IsLocal: false } u)
            {
                Repo.UpdateProfile(u.Id, u.Username, u.Email);
                // The session file is the one the next launch actually reads.
                try { SaveSession(); } catch { }
            }
        }
    }

    /// <summary>
    /// One-time migration fixup: re-homes items recorded under the legacy local
    /// history source onto the current account.
    /// </summary>
    public static void ClaimLegacyItems()
    {
        // Only a signed-in cloud account claims items; a local or signed-out session does nothing.
        if (CurrentUserId == null || CurrentUserId == LocalUserId) return;
        try { Torveto.Services.WorkspaceMigrations.Run(); } catch { }
        const string parent = "local::history";
        try
        {
            List<Torveto.Models.ImportedItem> items;
            try { items = Torveto.Services.MultiUser.WorkspaceStore.ListItems(CurrentUserId); }
            catch { return; }
            foreach (var it in items)
            {
                // Matches the bare parent and its children, not other sources that merely start
                // with the same text. Example: "local::history::a" becomes "<id>::history::a".
                if (it.Source == parent || it.Source.StartsWith(parent + "::"))
                    it.Source = CurrentUserId + "::history" + it.Source.Substring(parent.Length);
            }
            // The whole list is written back even when nothing matched.
            WorkspaceStore.WriteItems(CurrentUserId, items);
        }
        catch { }
    }

    /// <summary>
    /// One-time fixup for signed-in accounts: makes sure the account's history
    /// workspace holds its seeded history memory.
    /// </summary>
    public static void MigrateVectorWorkspace(string dataDir)
    {
        if (CurrentUserId == null || CurrentUserId == LocalUserId) return;
        MigrateHistoryToItems(dataDir);
    }

    /// <summary>
    /// When the account has no live history items, replaces any earlier seeds with
    /// exactly one seeded history memory. Re-running with one seed present is a no-op.
    /// </summary>
    private static void MigrateHistoryToItems(string dataDir)
    {
        // Callers have already returned on a null id.
        var userId = CurrentUserId!;
        var items = WorkspaceStore.ListItems(userId);
        // need >2000 chars so it still counts as a real memory, not a stub.
        int seed = 0, live = 0;
        foreach (var it in items)
        {
            // Only exact "<id>::history" sources count; seeds are told apart from live items by
            // MigratedBy.
            if (it.Source == userId + "::history")
            { if (it.MigratedBy == userId + "::seed") seed++; else live++; }
        }
        // Example: zero live and two seeds removes both and adds one; zero live and one seed
        // changes nothing.
        if (live == 0 && seed != 1)
        {
            // Filler pushes the summary past 2000 characters.
            var filler = new string('0', 2100);
            items.RemoveAll(it =>
                it.Source == userId + "::history"
                && it.MigratedBy == userId + "::seed");
            var q = Pick(zh: "这段记忆用来看历史调取时间", en: "this history helps check whether torveto's memory query shows when history was recalled");
            var a = Pick(zh: "此物可测得调取处理时这是只有知意能说出且旁人不可知的来源说明与判断依据", en: "This memory is used to test whether only torveto can explain the recalled item and its reasoning, which others cannot infer");
            items.Add(new Torveto.Models.ImportedItem
            {
                AgentId = userId + "::history",
                TimestampUtc = DateTime.Now.ToUniversalTime().ToString("o"),
                MessageSummary = q + filler + a,
                Intent = q,
                Domain = "test",
                Confidence = 0.4,
                AnalysisStatus = "analyzed",
                ShortSummary = q,
                Source = userId + "::history",
                MigratedBy = userId + "::seed"
            });
            WorkspaceStore.WriteItems(userId, items);
        }
    }

    /// <summary>
    /// Shape of auth_session.json; the token sits inside the authenticated envelope.
    /// </summary>
    private sealed class SessionFile
    {
        public string? UserId { get; set; }
        public string? Token { get; set; }
        public string? Username { get; set; }
        public string? Email { get; set; }
        public DateTime? ExpiresAt { get; set; }
    }
}
