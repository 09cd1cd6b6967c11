namespace Torveto.Services.MultiUser;

/// <summary>
/// Calls to the VeldaRel cloud service.
/// </summary>
public static class CloudApi
{
    /// <summary>Claims of a verified session JWT: subject (user id) and expiry in Unix seconds.</summary>
    public sealed record TokenCredential(string Sub, long? Exp);

    /// <summary>Outcome of a token refresh; Code names the failure when Ok is false.</summary>
    public sealed record RefreshResult(bool Ok, string? Token, DateTime? ExpiresAt, string? Code);

    /// <summary>Verifies a session JWT; null when it does not verify.</summary>
    public static TokenCredential? VerifySessionToken(string token) => throw new NotImplementedException("issue 7");

    public static Task<RefreshResult> RefreshAsync(string? token) => throw new NotImplementedException("issue 7");

    public static void ClearClosed() => throw new NotImplementedException("issue 7");
}
