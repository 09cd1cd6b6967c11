/*
 * Keeps the synced profile and the learned patterns as JSON under sync_meta keys, and passes chat
 * rows on to Sync.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Torveto.Data;

namespace Torveto.Services;

public partial class MemoryService
{
    /// <summary>同步过来的用户画像，存在 sync_meta 的 profile 键里；没有时是空画像（seq 0）。</summary>
    public Memory.Profile GetProfile() =>
        Sync.GetSetting("profile") is { } json ? JsonSerializer.Deserialize<Memory.Profile>(json)! : new Memory.Profile();

    public void SaveProfile(Memory.Profile profile) => Sync.SetMeta("profile", JsonSerializer.Serialize(profile));

    /// <summary>学到的模式（JSON 数组）并入本地列表（sync_meta 的 learned_patterns），相同的只留一份。</summary>
    public void ApplyLearnPatterns(string? patternsJson)
    {
        // When no list is stored, merging starts from an empty array. Stored or incoming text that
        // is not a JSON array throws.
        var merged = JsonNode.Parse(Sync.GetSetting("learned_patterns") ?? "[]")!.AsArray();
        // Patterns are compared by their serialized JSON text, so the same object with its keys in
        // another order counts as different.
        var seen = merged.Select(p => p?.ToJsonString()).ToHashSet();
        foreach (var p in JsonNode.Parse(patternsJson ?? "[]")!.AsArray())
            if (seen.Add(p?.ToJsonString())) merged.Add(p?.DeepClone());
        Sync.SetMeta("learned_patterns", merged.ToJsonString());
    }

    /// <summary>同步来的聊天消息写入 chats 表；已删除的消息从表里删掉。</summary>
    public void ReceiveChat(ChatRow row) => Sync.WriteChat(row);
}
