/*
 * Reads every row of the chats table in time order and finds the requested message. It then
 * returns either all messages or only those up to and including it, with the distinct roles as
 * mention members.
 */
using Microsoft.Data.Sqlite;

namespace Torveto;

/// <summary>
/// 会话快照：页面按消息 id 取存储的聊天（chats 表）。preferNew 时取到最新一条为止（variant "new"），
/// 否则只取到这条消息为止（variant "saved"）。
/// </summary>
public sealed record SessionSnapshot(string Id, string Variant, object? Context, object? ReceiptOverride, object Messages, object MentionMembers) {
    public sealed record Message(string Id, string Role, string Content, long CreatedAt);

    public static SessionSnapshot Build(string id, bool preferNew) {
        var db = App.Memory.Sync.AcquireDb();
        // Ties on created_at keep insertion order through rowid.
        using var cmd = new SqliteCommand("SELECT id, role, content, created_at FROM chats ORDER BY created_at, rowid", db);
        using var rdr = cmd.ExecuteReader();
        var all = new List<Message>();
        while (rdr.Read()) all.Add(new Message(rdr.GetString(0), rdr.GetString(1), rdr.GetString(2), rdr.GetInt64(3)));
        var at = all.FindIndex(m => m.Id == id);
        if (at < 0) throw new KeyNotFoundException($"no chat message {id}");
        // With five messages and the id at index 2, "saved" returns three; an unknown id throws
        // KeyNotFoundException above.
        var messages = preferNew ? all : all.Take(at + 1).ToList();
        var members = messages.Select(m => m.Role).Distinct().ToList();
        return new SessionSnapshot(id, preferNew ? "new" : "saved", null, null, messages, members);
    }
}
