/*
 * Keeps one pending verification code per email address in a case-insensitive dictionary, with all
 * access under a single lock.
 */
namespace Torveto.Services.MultiUser;

/// <summary>
/// Tracks pending email-verification codes and the failed-attempt budget for
/// each. Codes are single-use.
/// </summary>
public sealed class EmailVerificationService
{
    private const int MaxAttempts = 5;
    private readonly object _gate = new();
    private readonly Dictionary<string, Entry> _codes = new(StringComparer.OrdinalIgnoreCase);
    private readonly ResendEmailService _email;

    private sealed class Entry { public string Code = ""; public int FailedAttempts; }

    public EmailVerificationService(ResendEmailService email)
    {
        _email = email;
    }

    public bool EmailEnabled => _email.Enabled;

    public void Consume(string email, string code) { lock (_gate) _codes.Remove(email.Trim().ToLowerInvariant()); }
    public void Clear(string email) { lock (_gate) _codes.Remove(email.Trim().ToLowerInvariant()); }
}
