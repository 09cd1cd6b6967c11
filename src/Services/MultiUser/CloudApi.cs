using System.Buffers.Text;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Torveto.Services.MultiUser;

/// <summary>
/// Calls to the cloud account service. Session JWTs are ES256, signed by the account service and
/// verified here with its public key pinned in the AuthPublicKey setting.
/// </summary>
public static class CloudApi
{
    /// <summary>Claims of a verified session JWT: subject (user id) and expiry in Unix seconds.</summary>
    public sealed record TokenCredential(string Sub, long? Exp)
    {
        public DateTime? ExpiresAt => Exp is long e ? DateTimeOffset.FromUnixTimeSeconds(e).UtcDateTime : null;
    }

    /// <summary>Outcome of a token refresh; Code names the failure when Ok is false.</summary>
    public sealed record RefreshResult(bool Ok, string? Token, DateTime? ExpiresAt, string? Code);

    /// <summary>The pinned public key, imported on first use; ClearClosed drops it.</summary>
    private static ECDsa? _key;

    /// <summary>Verifies a session JWT; null when it does not verify.</summary>
    public static TokenCredential? VerifySessionToken(string token)
    {
        try
        {
            var p = token.Split('.');
            if (p.Length != 3) return null;
            if (_key == null)
            {
                var k = ECDsa.Create();
                k.ImportSubjectPublicKeyInfo(Convert.FromBase64String(App.Config.AuthPublicKey), out _);
                _key = k;
            }
            // JWS ES256: the signature is r||s over "header.payload".
            if (!_key.VerifyData(Encoding.ASCII.GetBytes(p[0] + "." + p[1]), Base64Url.DecodeFromChars(p[2]), HashAlgorithmName.SHA256))
                return null;
            var claims = JsonNode.Parse(Base64Url.DecodeFromChars(p[1]));
            var sub = (string?)claims?["sub"];
            var exp = (long?)claims?["exp"];
            if (string.IsNullOrEmpty(sub) || exp <= DateTimeOffset.UtcNow.ToUnixTimeSeconds()) return null;
            return new(sub, exp);
        }
        catch { return null; }
    }

    /// <summary>
    /// Trades the token for a fresh one at {AuthServerUrl}/account/refresh. The service's error
    /// (e.g. token_expired) becomes Code; a new token that does not verify is refused.
    /// </summary>
    public static async Task<RefreshResult> RefreshAsync(string? token)
    {
        try
        {
            using var resp = await AuthService.CloudHttp.PostAsJsonAsync(
                App.Config.AuthServerUrl.TrimEnd('/') + "/account/refresh", new { token });
            var body = JsonNode.Parse(await resp.Content.ReadAsStringAsync());
            if ((string?)body?["error"] is { } code) return new(false, null, null, code);
            var fresh = (string?)body?["token"];
            if (fresh == null || VerifySessionToken(fresh) is not { } cred) return new(false, null, null, "invalid_token");
            return new(true, fresh, cred.ExpiresAt, null);
        }
        catch (Exception ex) { return new(false, null, null, ex.Message); }
    }

    /// <summary>Drops the imported key, so the next check reads the pinned key from settings again.</summary>
    public static void ClearClosed() => _key = null;
}
