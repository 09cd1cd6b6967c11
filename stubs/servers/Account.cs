// Stand-in for the cloud account service (sign-in): signs ES256 session JWTs and refreshes them.
// Its P-256 key is made at start; GET /account/public-key gives the base64 SubjectPublicKeyInfo to
// put in the app's AuthPublicKey setting.
// POST /account/login {"user_id":"u1","ttl_seconds":3600} -> {"token","user_id","expires_at"}
// POST /account/refresh {"token":"..."} -> a new token for the same user; {"error":"token_expired"}
// once the token's exp has passed, {"error":"invalid_token"} when it does not verify.
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

static partial class StubRoutes
{
    static readonly ECDsa AccountKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    static partial void MapAccount(WebApplication app)
    {
        app.MapGet("/account/public-key", () => Convert.ToBase64String(AccountKey.ExportSubjectPublicKeyInfo()));
        app.MapPost("/account/login", (JsonObject body) =>
            SignSession((string?)body["user_id"] ?? "", (long?)body["ttl_seconds"] ?? 3600));
        app.MapPost("/account/refresh", (JsonObject body) =>
        {
            var p = ((string?)body["token"] ?? "").Split('.');
            if (p.Length != 3 || !AccountKey.VerifyData(Encoding.ASCII.GetBytes(p[0] + "." + p[1]), Base64Url.DecodeFromChars(p[2]), HashAlgorithmName.SHA256))
                return Results.Json(new { error = "invalid_token" }, statusCode: 401);
            var claims = JsonNode.Parse(Base64Url.DecodeFromChars(p[1]))!;
            if ((long)claims["exp"]! <= DateTimeOffset.UtcNow.ToUnixTimeSeconds())
                return Results.Json(new { error = "token_expired" }, statusCode: 401);
            return SignSession((string)claims["sub"]!, 3600);
        });
    }

    static IResult SignSession(string userId, long ttlSeconds)
    {
        if (userId.Length == 0) return Results.Json(new { error = "user_id_missing" }, statusCode: 400);
        var exp = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + ttlSeconds;
        string Part(object o) => Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(o));
        var input = Part(new { alg = "ES256", typ = "JWT" }) + "." + Part(new { sub = userId, exp });
        var token = input + "." + Base64Url.EncodeToString(AccountKey.SignData(Encoding.ASCII.GetBytes(input), HashAlgorithmName.SHA256));
        return Results.Json(new { token, user_id = userId, expires_at = DateTimeOffset.FromUnixTimeSeconds(exp).UtcDateTime });
    }
}
