/*
 * Tests the sign-in layer with session tokens that are ES256 JWTs signed here by a P-256 key whose
 * public half becomes the AuthPublicKey setting. Because AuthService is static, each test gets a
 * fresh temporary directory and its own App.Config, and is initialized and signed out in the
 * constructor; Dispose signs out and restores the config. The refresh tests start a loopback
 * HttpListener that plays the account service, and they poll with Until because a refresh
 * completes asynchronously.
 */
using System.Buffers.Text;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Torveto.Models;
using Torveto.Services;
using Torveto.Services.MultiUser;
using Xunit;

namespace Torveto.Tests;

/// <summary>AuthService is static: each test signs out and starts on its own data dir and keychain.</summary>
[Collection("Db")]
public sealed class AccountTests : IDisposable
{
    /// <summary>
    /// One key for the whole class: the constructor installs its public key, so tokens from Token
    /// verify and a token with a changed payload does not.
    /// </summary>
    private static readonly ECDsa Signer = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "torveto-account-" + Guid.NewGuid().ToString("N"));
    private readonly HttpListener _peer = new();
    private readonly AppConfig _config = App.Config;
    private int _asked;

    /// <summary>
    /// The environment variable is set before AuthService.Initialize so that it points under this
    /// test's directory, and the Logout after Initialize starts every test signed out, whatever an
    /// earlier test left in the static state.
    /// </summary>
    public AccountTests()
    {
        Directory.CreateDirectory(_dir);
        Environment.SetEnvironmentVariable("IOS_STUB_HOME", Path.Combine(_dir, "stub"));
        App.Config = new AppConfig { AuthPublicKey = Convert.ToBase64String(Signer.ExportSubjectPublicKeyInfo()) };
        AuthService.Initialize(_dir);
        AuthService.Logout();
    }

    /// <summary>Signs out, so the repositories of later tests are not scoped to this test's user.</summary>
    public void Dispose()
    {
        if (_peer.IsListening) _peer.Stop();
        AuthService.Logout();
        App.Config = _config;
    }

    private string SessionFile => Path.Combine(_dir, "users", "local", "auth_session.json");

    private static string Token(string sub, long ttlSeconds)
    {
        string Part(object o) => Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(o));
        var input = Part(new { alg = "ES256", typ = "JWT" }) + "." + Part(new { sub, exp = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + ttlSeconds });
        return input + "." + Base64Url.EncodeToString(Signer.SignData(Encoding.ASCII.GetBytes(input), HashAlgorithmName.SHA256));
    }

    private static void Accept(string sub, long ttlSeconds = 3600) =>
        AuthService.AcceptCloudSession(Token(sub, ttlSeconds), sub, "Ann", "ann@example.org", null);

    /// <summary>
    /// Polls up to 100 times at 50 ms, about 5 s, then asserts once more, so a condition that never
    /// holds fails instead of hanging.
    /// </summary>
    private static void Until(Func<bool> done)
    {
        for (var i = 0; i < 100 && !done(); i++) Thread.Sleep(50);
        Assert.True(done());
    }

    /// <summary>An account service on loopback: after 300 ms a live token is refreshed for an hour, a dead one answers token_expired.</summary>
    private void StartRefreshPeer()
    {
        // Binding to port 0 lets the OS pick a free port, and the probe is stopped so that the
        // HttpListener can take it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _peer.Prefixes.Add($"http://127.0.0.1:{port}/");
        _peer.Start();
        App.Config.AuthServerUrl = $"http://127.0.0.1:{port}";
        _ = Task.Run(async () =>
        {
            while (_peer.IsListening)
            {
                var ctx = await _peer.GetContextAsync();
                var token = (string?)JsonNode.Parse(ctx.Request.InputStream)!["token"] ?? "";
                Interlocked.Increment(ref _asked);
                // The 300 ms delay keeps a refresh outstanding long enough for a test to sign out
                // before the answer arrives.
                await Task.Delay(300);
                // The peer checks the token with the app's own verifier: null is answered with
                // token_expired, anything else with a one-hour token for the same subject.
                var cred = CloudApi.VerifySessionToken(token);
                var answer = cred == null ? new JsonObject { ["error"] = "token_expired" } : new JsonObject { ["token"] = Token(cred.Sub, 3600) };
                await ctx.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(answer.ToJsonString()));
                ctx.Response.Close();
            }
        });
    }

    [Fact]
    public void AcceptedCloudSessionIsStoredEncryptedAndRestoredAfterRestart()
    {
        var token = Token("u1", 3600);
        AuthService.AcceptCloudSession(token, "u1", "Ann", "ann@example.org", null);
        Assert.True(AuthService.IsCloudLogin);
        Assert.Equal("u1", Torveto.Data.Sync.TorvetoDataPaths.Current!.UserId);
        // The first 20 characters fall inside the header, which is the same in every token, so
        // finding them would mean the token was written as plain text.
        Assert.DoesNotContain(token[..20], File.ReadAllText(SessionFile));

        // A second Initialize stands for a restart and must restore the user, the token and the
        // device key from the stored file.
        AuthService.Initialize(_dir);

        Assert.Equal("u1", AuthService.CurrentUserId);
        Assert.Equal(token, AuthService.SyncToken);
        Assert.True(BlobCrypto.DeviceKeyAvailable);
    }

    [Fact]
    public void TokensForAnotherUserTamperedOrExpiredAreRefused()
    {
        var p = Token("u1", 3600).Split('.');
        // Keeps the real header and signature but puts in another payload, so only the signature
        // check can refuse it. The other refusals are a valid u2 token offered as u1 and an
        // expired u1 token.
        var tampered = p[0] + "." + Base64Url.EncodeToString("{\"sub\":\"u1\",\"exp\":4102444800}"u8) + "." + p[2];
        foreach (var (token, user) in new[] { (Token("u2", 3600), "u1"), (tampered, "u1"), (Token("u1", -10), "u1") })
            Assert.Throws<InvalidOperationException>(() => AuthService.AcceptCloudSession(token, user, "", "", null));
        Assert.Null(AuthService.CurrentUserId);
        Assert.False(File.Exists(SessionFile));
    }

    [Fact]
    public void RefreshExtendsTheSessionAndTokenExpiredLogsOut()
    {
        StartRefreshPeer();
        Accept("u1", 60);
        AuthService.RefreshSessionInBackground();
        // A 60-second token can only reach an expiry more than 30 minutes ahead through the peer's
        // one-hour replacement.
        Until(() => AuthService.SessionExpiresAt > DateTime.UtcNow.AddMinutes(30));

        Accept("u1", 1);
        // After 1.5 s the one-second token has expired, so the peer answers token_expired.
        Thread.Sleep(1500);
        AuthService.RefreshSessionInBackground();
        // Logout clears the user id before it deletes the file, so both are awaited.
        Until(() => AuthService.CurrentUserId == null && !File.Exists(SessionFile));
    }

    [Fact]
    public void LogoutWhileARefreshIsOutStaysSignedOut()
    {
        StartRefreshPeer();
        Accept("u1");
        AuthService.RefreshSessionInBackground();
        // Waiting until the peer holds the request puts the Logout inside its 300 ms delay.
        Until(() => _asked > 0);
        AuthService.Logout();
        // Gives the late answer time to arrive; the sync token must still be null, so a refresh
        // that finishes after Logout does not sign the user back in.
        Thread.Sleep(1000);
        Assert.Null(AuthService.SyncToken);
    }

    [Fact]
    public void RememberedPasswordIsEncryptedAndForgotten()
    {
        AuthService.RememberPassword("ann@example.org", "s3cret-pass");
        var cred = Path.Combine(_dir, "auth.cred");
        var cipher = (string)JsonNode.Parse(File.ReadAllText(cred))!["Cipher"]!;
        Assert.Equal("s3cret-pass", AesGcmFileStore.Decrypt(cipher, ProtectedKey.Read()!, "lkt.auth.cred"u8.ToArray()));

        AuthService.ForgetPassword();
        Assert.False(AuthService.KeepLoggedIn);
        Assert.False(File.Exists(cred));
        Assert.All(ProtectedKey.Read()!, b => Assert.Equal(0, b));
    }

    [Fact]
    public void LogoutRemovesTheSessionFile()
    {
        Accept("u1");
        AuthService.Logout();
        Assert.False(File.Exists(SessionFile));
        AuthService.Initialize(_dir);
        Assert.Null(AuthService.CurrentUserId);
    }

    [Fact]
    public void ClearLocalAccountDataDropsTheIdentityFiles()
    {
        Accept("u1");
        AuthService.ClearLocalAccountData();
        Assert.Null(AuthService.CurrentUserId);
        Assert.Empty(Directory.GetFiles(Path.Combine(_dir, "users", "local")));
    }

    [Fact]
    public void EnvelopeRefusesAChangedFile()
    {
        var path = Path.Combine(_dir, "env.bin");
        MultiUserPaths.AuthenticatedEnvelope.WritePrefixed(path, "{\"a\":1}", AesGcmFileStore.AadAuthSession);
        var text = File.ReadAllText(path);
        // Swaps the sixth character from the end for A, or for B if it already was A, keeping the
        // length the same so that only the content changes.
        File.WriteAllText(path, text[..^6] + (text[^6] == 'A' ? 'B' : 'A') + text[^5..]);
        Assert.ThrowsAny<CryptographicException>(() => MultiUserPaths.AuthenticatedEnvelope.ReadPrefixed(path, AesGcmFileStore.AadAuthSession));
        Assert.True(SharedState.Bruteforced);
    }

    [Fact]
    public void ExpiredSessionIsNotRestored()
    {
        var token = Token("u1", 3600);
        AuthService.AcceptCloudSession(token, "u1", "Ann", "", null);
        // The stored ExpiresAt is a minute in the past while the token stays valid for an hour, so
        // only the stored expiry can block the restore.
        var stale = new { UserId = "u1", Token = token, ExpiresAt = DateTime.UtcNow.AddMinutes(-1) };
        MultiUserPaths.AuthenticatedEnvelope.WritePrefixed(SessionFile, JsonSerializer.Serialize(stale), AesGcmFileStore.AadAuthSession);

        AuthService.Initialize(_dir);

        Assert.Null(AuthService.CurrentUserId);
    }

    [Fact]
    public void ClaimLegacyItemsMovesOnlyLocalHistoryAndItsChildren()
    {
        Accept("u1");
        // local::historyx shares the prefix without the :: separator, so it must stay where it is,
        // as must local::notes. The expected list also keeps the input order.
        var sources = new[] { "local::history", "local::history::a", "local::historyx", "local::notes" };
        WorkspaceStore.WriteItems("u1", sources.Select(s => new ImportedItem { Source = s }).ToList());

        AuthService.ClaimLegacyItems();

        Assert.Equal(new[] { "u1::history", "u1::history::a", "local::historyx", "local::notes" },
            WorkspaceStore.ListItems("u1").Select(i => i.Source));
    }

    [Fact]
    public void MigrateHistoryToItemsLeavesExactlyOneSeed()
    {
        Accept("u1");
        var seed = new ImportedItem { Source = "u1::history", MigratedBy = "u1::seed" };
        WorkspaceStore.WriteItems("u1", [seed, seed, new ImportedItem { Source = "other" }]);

        AuthService.MigrateVectorWorkspace(_dir);
        AuthService.MigrateVectorWorkspace(_dir);

        var items = WorkspaceStore.ListItems("u1");
        // Two identical seeds go in and the migration runs twice, yet exactly one seed may remain,
        // its summary longer than 2000 characters, and the unrelated item survives.
        Assert.Single(items, i => i.MigratedBy == "u1::seed");
        Assert.True(items.Single(i => i.MigratedBy == "u1::seed").MessageSummary!.Length > 2000);
        Assert.Contains(items, i => i.Source == "other");
    }
}
