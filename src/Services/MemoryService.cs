using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using Torveto.Data;
using Torveto.Models;
using Torveto.Services.Analyzers;
using Torveto.Services.Meeting;
using Torveto.Services.Reminder;

namespace Torveto.Services;

public partial class MemoryService
{
    private readonly ItemRepository _repo;
    private readonly VectorStore _vectors;
    private readonly AiService _ai;
    private readonly string _uploadsDir;
    public event Action<string>? ItemProcessed;

    public MemoryService(string dataDir, AppConfig config)
    {
        Directory.CreateDirectory(dataDir);
        _repo = new ItemRepository(Path.Combine(dataDir, "torveto.db"));
        _vectors = new VectorStore(dataDir);
        _ai = new AiService(config);
        _uploadsDir = Path.Combine(dataDir, "uploads");
        Directory.CreateDirectory(_uploadsDir);
        // The sync store opens the same database file as the repository.
        Sync = new SyncStore(Path.Combine(dataDir, "torveto.db"));
    }

    public ItemRepository Repo => _repo;
    public VectorStore Vectors => _vectors;
    public AiService Ai => _ai;
    public string UploadsDir => _uploadsDir;
    public SyncStore Sync { get; }
    public static string WorkspaceId => SyncStore.WorkspaceId;
    private static string CurrentOwnerId => MultiUser.AuthService.CurrentUserId ?? MultiUser.AuthService.LocalUserId;

    /// <summary>
    /// Drop the in-memory search cache.
    /// </summary>
    private static void InvalidateSearchCache() =>
        App.Search?.InvalidateCache();

    /// <summary>
    /// Writes locally first, then publishes to the sync store under the current owner.
    /// </summary>
    public void Update(Item item)
    {
        _repo.Update(item);
        Sync.UpsertItem(item, CurrentOwnerId);
        // Cleared after both writes so cached searches cannot return the old version.
        InvalidateSearchCache();
    }

    public void Delete(Item item)
    {
        _repo.Delete(item.Id);
        Sync.DeleteItem(item.Id, CurrentOwnerId);
        // File removal is best-effort. A missing or locked file is ignored, so the row and
        // tombstone deletions already done still stand.
        try { if (System.IO.File.Exists(item.FilePath)) System.IO.File.Delete(item.FilePath); } catch { }
        try { if (System.IO.File.Exists(item.Thumb)) System.IO.File.Delete(item.Thumb); } catch { }
        InvalidateSearchCache();
    }

    /// <summary>
    /// Apply a remote tombstone without creating another local one. Row + on-disk
    /// files only — no tombstone write, no re-publish.
    /// </summary>
    public void ApplyRemoteDelete(string id)
    {
        if (string.IsNullOrWhiteSpace(id)) return;
        // Read the row before deleting it, because its file and thumbnail paths are needed
        // afterwards. An unknown or already removed id returns early, so a repeated tombstone does
        // nothing.
        var item = _repo.Get(id);
        if (item == null) return;
        _repo.Delete(id);
        try { if (System.IO.File.Exists(item.FilePath)) System.IO.File.Delete(item.FilePath); } catch { }
        try { if (System.IO.File.Exists(item.Thumb)) System.IO.File.Delete(item.Thumb); } catch { }
        InvalidateSearchCache();
    }

    private const int FastExtractDeadlineMs = 4000;
    private const int ImageExtractDeadlineMs = 15000;
    private const int MaxExtractChars = 4000;
    /// <summary>
    /// Every tag here also appears among the type labels below.
    /// </summary>
    public static readonly string[] TagVocabulary = { "文本", "链接", "语音", "文件" };
    private static readonly Dictionary<MessageType, string> TypeLabel = new()
    {
        [MessageType.Text] = "文本",
        [MessageType.Image] = "图片",
        [MessageType.Video] = "视频",
        [MessageType.Voice] = "语音",
        [MessageType.File] = "文件",
        [MessageType.Link] = "链接",
    };
    private static readonly Dictionary<MessageCategory, string> CategoryLabel = new()
    {
        [MessageCategory.Todo] = "待办",
        [MessageCategory.Done] = "已完成",
        [MessageCategory.Info] = "信息",
    };

    private Microsoft.Data.Sqlite.SqliteConnection? _db;

    /// <summary>One open connection to the store's database, kept for the store's life.</summary>
    public Microsoft.Data.Sqlite.SqliteConnection Db => _db ??= Torveto.Data.Db.Open();

    private string StatePath => Path.Combine(Path.GetDirectoryName(_uploadsDir)!, "reminder_state.json");
    private string EventsPath => Path.Combine(Path.GetDirectoryName(_uploadsDir)!, "item_events.jsonl");
    private static readonly object FileGate = new();

    /// <summary>Boot-time: items and files left "indexing" by an earlier run become "stale".</summary>
    public void Initialize() => _repo.ResetStaleIndexing();

    /// <summary>A snapshot of the signed-in user's stored items.</summary>
    public Memory Load() => new(_repo.All());

    /// <summary>Reminder states by item id, kept in a plain file so they survive a restart.</summary>
    public Dictionary<string, ReminderService.State> GetState()
    {
        lock (FileGate)
            return File.Exists(StatePath)
                ? JsonSerializer.Deserialize<Dictionary<string, ReminderService.State>>(File.ReadAllText(StatePath)) ?? new()
                : new();
    }

    public void SaveState(Dictionary<string, ReminderService.State> states)
    {
        lock (FileGate) File.WriteAllText(StatePath, JsonSerializer.Serialize(states));
    }

    /// <summary>Appends an event about an item; the text is what RecentEvents gives back as its tone.</summary>
    public void LogItemEvent(string itemId, string kind, string text)
    {
        var line = JsonSerializer.Serialize(new Memory.ItemEvent(itemId, kind, text, DateTime.UtcNow));
        lock (FileGate) File.AppendAllText(EventsPath, line + Environment.NewLine);
    }

    /// <summary>The events of the last seven days, oldest first.</summary>
    public IReadOnlyList<Memory.ItemEvent> RecentEvents()
    {
        string[] lines;
        lock (FileGate) lines = File.Exists(EventsPath) ? File.ReadAllLines(EventsPath) : [];
        var since = DateTime.UtcNow.AddDays(-7);
        return lines.Where(l => l.Length > 0).Select(l => JsonSerializer.Deserialize<Memory.ItemEvent>(l)!)
            .Where(e => e.At >= since).ToList();
    }

    /// <summary>The newest texts logged for the item under kind (the user's replies to question).</summary>
    public IEnumerable<string> RepliesFor(string itemId, string kind, string question, int limit) =>
        RecentEvents().Where(e => e.ItemId == itemId && e.Kind == kind).Reverse().Take(limit).Select(e => e.Tone ?? "");

    public sealed record Merged(string Title, string Summary, List<string> Tags, List<string> People, string EventDate, string Todo, string ExtractedText);
}
