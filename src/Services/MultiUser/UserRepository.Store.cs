using System.Text.Json;

namespace Torveto.Services.MultiUser;

public sealed partial class UserRepository
{
    private static readonly byte[] Aad = "lkt.users"u8.ToArray();
    private static string StorePath => Path.Combine(SyncAppSettings.UserRoot(AuthService.LocalUserId), "users.enc");

    /// <summary>All rows of users.enc (an authenticated envelope of id → user); empty when there is no file.</summary>
    private static Dictionary<string, User> Load() => File.Exists(StorePath)
        ? JsonSerializer.Deserialize<Dictionary<string, User>>(MultiUserPaths.AuthenticatedEnvelope.ReadPrefixed(StorePath, Aad))!
        : new();

    /// <summary>Reads a user from users.enc; null when there is no such row.</summary>
    public User? GetById(string id) => Load().GetValueOrDefault(id);

    /// <summary>Writes a user row into users.enc.</summary>
    private void Save(string id, User user)
    {
        var all = Load();
        all[id] = user;
        MultiUserPaths.AuthenticatedEnvelope.WritePrefixed(StorePath, JsonSerializer.Serialize(all), Aad);
    }
}
