using System.Net;
using System.Net.Http.Json;

namespace Torveto.Services.MultiUser;

/// <summary>
/// Sends transactional email (verification codes) through Resend over HTTPS.
///
/// SECURITY NOTE: the API key is supplied at runtime (environment or config) and
/// kept in memory only. It is never written to disk, logged, or embedded in the
/// source.
/// </summary>
public sealed class ResendEmailService
{
    private readonly string _apiKey;
    private readonly string _from;
    /// <summary>
    /// One static client shared by every instance, with a 20-second timeout.
    /// </summary>
    private static readonly HttpClient Http = CreateClient();

    public ResendEmailService(string apiKey,
        string from = "VeldaRel <no-reply@notify.example>")
    {
        _apiKey = apiKey;
        _from = from;
    }

    /// <summary>
    /// A blank or whitespace key disables sending, which ConfigureEmail treats as unconfigured.
    /// </summary>
    public bool Enabled => !string.IsNullOrWhiteSpace(_apiKey);

    private static HttpClient CreateClient()
    {
        var h = new HttpClientHandler
        {
            AutomaticDecompression = DecompressionMethods.Brotli | DecompressionMethods.GZip,
        };
        return new HttpClient(h) { Timeout = TimeSpan.FromSeconds(20) };
    }
}
