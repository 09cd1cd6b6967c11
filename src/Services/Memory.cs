/*
 * Wraps a list of memory items with lookups, and holds small record types for saved meetings and
 * item events.
 */
using System.Text.Json.Nodes;
using Torveto.Models;
using Torveto.Services.Meeting;

namespace Torveto.Services;

/// <summary>
/// 记忆快照：MemoryService.Load() 读出的当前条目，以及记忆层共用的小类型。
/// </summary>
public partial class Memory
{
    /// <summary>
    /// The list passed in is kept by reference, not copied, so later changes to it show through.
    /// </summary>
    private readonly List<Item> _items;

    public Memory(List<Item> items) => _items = items;

    /// <summary>Items that are neither done nor deleted.</summary>
    public IEnumerable<Item> ActiveItems() => _items.Where(i => !i.Done && !i.Deleted);

    /// <summary>
    /// Returns the first match, including done or deleted items. Gives null when no id matches.
    /// </summary>
    public Item? GetItem(string id) => _items.FirstOrDefault(i => i.Id == id);

    /// <summary>一场会记落盘所需的全部内容。</summary>
    public sealed class SavedMeeting
    {
        public DateTimeOffset StartTime { get; init; }
        public DateTimeOffset EndTime { get; init; }
        public MeetingSummary? Summary { get; init; }
        public string RawTranscript { get; init; } = "";
    }

    /// <summary>条目事件日志的一行。</summary>
    public sealed record ItemEvent(string ItemId, string Kind, string? Tone, DateTime At);
}
