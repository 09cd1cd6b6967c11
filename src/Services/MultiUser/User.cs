using System.Text.Json.Serialization;

namespace Torveto.Services.MultiUser;

/// <summary>
/// No IsLocal is stored; it is derived from Id.
/// </summary>
public sealed class User
{
    public string Id { get; set; } = "";
    public string Username { get; set; } = "";
    public string Email { get; set; } = "";
    public string PasswordHash { get; set; } = "";
    public string Salt { get; set; } = "";
    public DateTime CreatedAt { get; set; }

    // No separate IsLocal flag: a second source of truth could disagree with Id and
    // route a local account through the cloud path. Derived, they cannot disagree.
    public bool IsLocal => Id == AuthService.LocalUserId;
}
