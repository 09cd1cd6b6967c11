namespace Torveto.Services.MultiUser;

public sealed partial class UserRepository
{
    /// <summary>Reads a user from users.enc; null when there is no such row.</summary>
    public User? GetById(string id) => throw new NotImplementedException("issue 7");

    /// <summary>Writes a user row into users.enc.</summary>
    private void Save(string id, User user) => throw new NotImplementedException("issue 7");
}
