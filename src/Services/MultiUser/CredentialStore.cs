using System.Security.Cryptography;
using System.Text.Json;
using Torveto.Services;

namespace Torveto.Services.MultiUser;

/// <summary>
/// Keeps the optional VeldaRel login between app launches.
///
/// The key lives in the non-extractable key store: usable on this device only,
/// never exportable in raw form. <c>LYT_KEYSTORE=test</c> substitutes a
/// file-backed store with no biometric prompt so tests run unattended.
/// Unlocking is silent; a missing, corrupt, disabled or foreign-device key
/// simply falls back to the login form.
/// </summary>
public static partial class CredentialStore
{
    /// <summary>
    /// Both stay null until Initialize; Save and Clear return early while _path is null.
    /// </summary>
    private static string? _path, _keyPath;

    // Key provider / storage primitive. Defaults to the macOS Keychain seam; a test may
    // inject in-memory implementations so the unlock flow can run unattended.
    public static Func<byte[]?> KeyProvider { private get; set; } = ProtectedKey.Read;
    /// <summary>
    /// Clear overwrites the stored key with 32 zero bytes through this setter.
    /// </summary>
    public static Action<byte[]> KeyStore { private get; set; } = ProtectedKey.Write;

    private sealed class Record
    {
        public string? Account { get; set; }
        public string? Cipher { get; set; }
    }

    public static void Initialize(string dataDir)
    {
        _path = Path.Combine(dataDir, "auth.cred");
        // Test-only escape hatch: a key file instead of the biometric keychain,
        // still cleared on logout. Only honoured while the test harness is active,
        // so a user-settable variable alone never moves credentials off the Keychain.
        if (AuthHarness.Active)
        {
            var kf = Environment.GetEnvironmentVariable("LYT_KEYFILE");
            // Takes effect only while the harness is active and the variable is non-empty.
            if (!string.IsNullOrEmpty(kf)) _keyPath = kf;
        }
    }

    /// <summary>Stores the login for silent restart unlock.</summary>
    public static void Save(string account, string password)
    {
        var path = _path;
        if (path == null) return;
        byte[]? key = null;
        try
        {
            // A fresh random key is made on every save, so older ciphertext no longer matches.
            key = Protect(RandomNumberGenerator.GetBytes(32));
            var cipher = AesGcmFileStore.Encrypt(password, key!,
                System.Text.Encoding.UTF8.GetBytes("lkt.auth.cred"));
            var blob = new Record { Account = account, Cipher = cipher };
            var json = JsonSerializer.Serialize(blob);
            File.WriteAllText(path, json);
        }
        catch { }
        finally { key = null; }
    }

    public static void Clear()
    {
        var path = _path;
        if (path == null) return;
        try { if (File.Exists(path)) File.Delete(path); } catch { }
        // A test key file is deleted in place of the keystore overwrite.
        if (_keyPath != null) { try { File.Delete(_keyPath); } catch { } return; }
        try { KeyStore(new byte[32]); } catch { }
    }
}
