using System.Security.Cryptography;
using Torveto.Data;
using Torveto.Models;
using Torveto.Services.Collector;

namespace Torveto.Services.Sync;

public sealed partial class SyncService
{
    private byte[]? _key;

    public EventBus? EventBus { get; set; }
    public CollectorService? Collector { get; set; }

    /// <summary>
    /// The end-to-end key is held in memory once unlocked. It is kept in the keychain, one per
    /// user (e2e_key.&lt;user&gt;), and made on the first unlock.
    /// </summary>
    public bool IsLocked() => _key is null;

    public void Unlock() => _key = Convert.FromBase64String(IosKeychain.GetOrCreate(
        "e2e_key." + SyncStore.WorkspaceId, () => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))));

    public byte[]? GetKey() => _key;

    /// <summary>
    /// One sync: each round pushes what changed since the push watermarks and applies what the
    /// server sends back; rounds go on while the server says more or files wait for the next
    /// budget, at most MaxRoundsPerSync.
    /// </summary>
    public async Task SyncNowAsync(CancellationToken ct = default)
    {
        if (!Enabled) return;
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        IsSyncing = true;
        StateChanged?.Invoke();
        AppEvents.RaiseSyncState(true);
        int pushed = 0, pulled = 0, rounds = 0;
        try
        {
            while (rounds < MaxRoundsPerSync)
            {
                rounds++;
                // Rows written from here on are newer than the watermark and go in a later round.
                var now = DateTime.UtcNow;
                var (req, fileMark, tombstones) = Gather();
                var resp = await PostSyncAsync(req, ct).ConfigureAwait(false);
                if (resp is null) break;
                foreach (var kind in new[] { "item", "chat", "relation" }) _store.SetPushTs(kind, now);
                _store.SetPushTs("file", fileMark ?? now);
                _store.ClearTombstones(tombstones);
                pushed += req.Items!.Count + req.Chat!.Count + req.Files!.Count + req.Relations!.Count + (req.Profile is null ? 0 : 1);
                pulled += Apply(resp);
                if (!resp.More && fileMark is null) break;
            }
            if (LastError is null) LastSyncUtc = DateTime.UtcNow;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            LastError = BuildTorvetoError("apply", ex.Message);
        }
        finally
        {
            (IsSyncing, LastPushed, LastPulled) = (false, pushed, pulled);
            _gate.Release();
            App.LogInfo($"sync rounds={rounds} pushed={pushed} pulled={pulled}" + (LastError is null ? "" : $" error={LastError}"));
            StateChanged?.Invoke();
            AppEvents.RaiseSyncState(false, LastError ?? $"pushed={pushed} pulled={pulled}");
        }
    }

    private (WireRequest Req, DateTime? FileMark, List<string> Tombstones) Gather()
    {
        var cursor = new[] { "item", "chat", "file", "profile", "relation" }.ToDictionary(k => k, _store.GetCursor);
        var items = ItemsJson(_store.ItemIdsSince(cursor["item"].PushTs).Select(_memory.Repo.Get).OfType<Item>().ToList());
        var tombstones = _store.Tombstones();
        items.AddRange(tombstones.Select(t => new WireItem { Id = t.Id, Deleted = true, DeletedAt = ToWireTime(t.DeletedAt) }));
        // Files go oldest first while they fit the budget; the watermark then stops at the last one
        // sent, so the rest go in the next round. A file above MaxFileBytes is never sent.
        var files = new List<FileRow>();
        long used = 0;
        DateTime? fileMark = null;
        foreach (var (row, stored) in _store.FilesSince(cursor["file"].PushTs))
        {
            if (row.Size > MaxFileBytes) continue;
            if (used + row.Size > FileBudget) { fileMark = files[^1].CreatedAt; break; }
            row.DataB64 = Convert.ToBase64String(File.ReadAllBytes(Path.Combine(_memory.UploadsDir, stored)));
            used += row.Size;
            files.Add(row);
        }
        // A profile without a server seq was made on this device and is not on the server yet.
        var profile = _memory.GetProfile();
        var req = new WireRequest
        {
            SinceSeqItems = cursor["item"].Seq, SinceSeqChat = cursor["chat"].Seq,
            SinceSeqFiles = cursor["file"].Seq, SinceSeqProfile = cursor["profile"].Seq,
            SinceSeqRelations = cursor["relation"].Seq,
            Items = items, Chat = ChatJson(_store.ChatSince(cursor["chat"].PushTs)), Files = FilesJson(files),
            Relations = RelationsJson(_store.RelationsSince(cursor["relation"].PushTs)),
            Profile = profile.UpdatedAtSeq == 0 && profile.Setting is not null
                ? new WireProfile { Setting = profile.Setting, TimezoneOffset = profile.TzOffset, UserLetter = profile.UserLetter } : null,
        };
        return (req, fileMark, tombstones.Select(t => t.Id).ToList());
    }

    /// <summary>Applies one response and moves the pull cursors past it; gives the rows applied.</summary>
    private int Apply(WireResponse resp)
    {
        if (resp.Chat is { } chat) ApplyChat(chat);
        if (resp.Profile is { } profile) ApplyProfile(profile);
        foreach (var rel in ApplyRelations(resp.Relations ?? new())) _store.WriteRelation(rel);
        foreach (var w in resp.Items ?? new())
        {
            if (w.Deleted) _memory.ApplyRemoteDelete(w.Id);
            else ApplyItem(w);
        }
        if (resp.Items is { Count: > 0 }) App.Search?.InvalidateCache();
        foreach (var f in resp.Files ?? new()) ApplyFile(f);
        foreach (var (kind, seq) in new[] { ("item", resp.SinceSeqItems), ("chat", resp.SinceSeqChat), ("file", resp.SinceSeqFiles),
                     ("profile", resp.SinceSeqProfile), ("relation", resp.SinceSeqRelations) })
            if (seq is { } s) _store.SetSeqCursor(kind, s);
        return (resp.Items?.Count ?? 0) + (resp.Chat?.Count ?? 0) + (resp.Files?.Count ?? 0)
            + (resp.Relations?.Count ?? 0) + (resp.Profile is null ? 0 : 1);
    }

    /// <summary>
    /// The reverse of ItemsJson. The row keeps the server's updated_at, so it is not pushed back as
    /// a local change.
    /// </summary>
    private void ApplyItem(WireItem w)
    {
        var item = _memory.Repo.Get(w.Id);
        var isNew = item is null;
        item ??= new Item { Id = w.Id, Type = "note", CreatedAt = FromWireTime(w.CreatedAt) };
        item.Title = w.Label;
        item.Content = w.Notes ?? w.Label ?? "";
        item.AppleEventid = w.AppleEventid; item.AppleCalendarId = w.AppleCalendarId; item.Category = w.Category;
        item.Time = w.Time; item.Until = w.Until; item.Location = w.Location; item.Recurrence = w.Recurrence;
        item.Done = w.Done; item.Starred = w.Starred; item.P2p = w.P2p; item.Seq = w.Seq; item.RemindedJson = w.Reminded;
        item.ProjectName = w.ProjectId; item.ChecklistJson = w.ChecklistJson; item.Links = w.LinksJson;
        item.AttachmentsJson = w.AttachmentsJson;
        if (isNew) _memory.Repo.Insert(item);
        else _memory.Repo.Update(item);
        _store.StampItem(w.Id, w.Done, FromWireTime(w.UpdatedAt ?? w.CreatedAt));
    }

    /// <summary>A file replaces the local one of the same id: its content goes to uploads/&lt;id&gt;.&lt;ext&gt;.</summary>
    private void ApplyFile(WireFile f)
    {
        if (_store.DeleteFile(f.Id) is { } old) File.Delete(Path.Combine(_memory.UploadsDir, old));
        if (f.Deleted) return;
        var stored = string.IsNullOrEmpty(f.Ext) ? f.Id : $"{f.Id}.{f.Ext}";
        if (f.DataB64 is not null) File.WriteAllBytes(Path.Combine(_memory.UploadsDir, stored), Convert.FromBase64String(f.DataB64));
        _store.InsertFile(new FileRow
        {
            Id = f.Id, Name = f.Name ?? stored, Mime = f.Mime, Size = f.Size, CreatedAt = FromWireTime(f.CreatedAt),
        }, stored);
    }

    /// <summary>A model's time as the wire's UTC time; a zero time counts as absent.</summary>
    private static DateTime? ToWireTime(DateTime? value) => value is { } v && v != default ? AsUtc(v) : null;

    /// <summary>A wire time as a model's UTC time; an absent one is now.</summary>
    private static DateTime FromWireTime(DateTime? value) => value is { } v ? AsUtc(v) : DateTime.UtcNow;

    private static DateTime AsUtc(DateTime v) =>
        v.Kind == DateTimeKind.Local ? v.ToUniversalTime() : DateTime.SpecifyKind(v, DateTimeKind.Utc);

    private static string BuildTorvetoError(string code, string detail) => $"torveto sync [{code}] {detail}";
}

public static class SyncBlobSupport
{
    /// <summary>The chats table has no bubble columns: a local message carries none.</summary>
    public static (string? BubbleMode, string? BubbleTap, string? BubbleAlert) ExtractChat(ChatRow row) => (null, null, null);

    /// <summary>The chats table has no bubble columns, so the row is stored without them.</summary>
    public static void ApplyChat(ref ChatRow row, string? bubbleMode, string? bubbleTap, string? bubbleAlert) { }
}

public static class AttachmentSync
{
    /// <summary>An empty attachment list is left off the wire.</summary>
    public static string? ToSync(string? attachmentsJson) =>
        string.IsNullOrWhiteSpace(attachmentsJson) || attachmentsJson.Trim() == "[]" ? null : attachmentsJson;
}

public static class RecordRelations
{
    /// <summary>
    /// A known relation type in its stored form ("Related-To" → "related_to"), "explicit" (what a
    /// relation without a type becomes), or null for anything else.
    /// </summary>
    public static string? Normalize(string relationType)
    {
        var t = relationType.Trim().ToLowerInvariant().Replace('-', '_').Replace(' ', '_');
        return t == "explicit" || RelationTypes.All.Contains(t) ? t : null;
    }
}
