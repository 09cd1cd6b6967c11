using System.Text.Json;
using System.Text.RegularExpressions;

using Torveto.Services;

namespace Torveto.Services.MultiUser;

/// <summary>
/// v0.5.1 deprecated the SQLite rosters (users/sessions/session_events); the schema
/// is gone. The store file <c>users.enc</c> survives — it now holds the local-account
/// ledger and the cloud user record.
/// </summary>
public sealed partial class UserRepository
{
    public void Initialize()
    {
        // The SQLite roster + session log were deprecated in v0.5.1; the login
        // store is now users.enc. This stays a no-op so callers that still
        // invoke it compile and behave unchanged.
    }

    private static void TryAddColumn(Microsoft.Data.Sqlite.SqliteConnection con, string column, string ddl)
    {
        // The column must be a plain identifier and the DDL may hold no semicolon, since both go
        // into the SQL text unparameterised.
        if (!Regex.IsMatch(column ?? "", "^[A-Za-z_][A-Za-z0-9_]*$") || (ddl ?? "").Contains(';')) return;
        try
        {
            using var cmd = con.CreateCommand();
            cmd.CommandText = $"ALTER TABLE users ADD COLUMN {column} {ddl}";
            cmd.ExecuteNonQuery();
        }
        catch { /* duplicate column: nothing to do */ }
    }
    /// <summary>
    /// Persists a changed profile. Never creates rows — the local account has no
    /// permanent storage of its own, so its id is skipped.
    /// </summary>
    public void UpdateProfile(string id, string username, string email)
    {
        // The literal "local" matches AuthService.LocalUserId; unknown ids are skipped, so no row
        // is ever created.
        try { User? u = id == "local" ? null : GetById(id); if (u == null) return; u.Username = username; u.Email = email; Save(id, u); }
        catch { }
    }

    /// <summary>
    /// Writes a cloud user into users.enc before the session file exists.
    /// RestoreSession resolves the user through GetById, and after a fresh login
    /// there is no row yet — the session would then resolve to nothing and the
    /// login would revert on the next launch. Local users are skipped.
    /// </summary>
    public void UpsertCloudUser(User user)
    {
        if (user.IsLocal) return;
        try
        {
            // Hash and salt are blanked before saving, even on the caller's object.
            user.PasswordHash = "";
            user.Salt = "";
            Save(user.Id, user);
        }
        catch { }
    }
}
