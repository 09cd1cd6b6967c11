/*
 * Syncs local data with a server through POST requests to {base}/api/sync, using the Wire* types
 * as the JSON contract. SyncService turns local rows into wire objects (ItemsJson, ChatJson,
 * FilesJson, RelationsJson) and turns incoming ones back into local rows (ApplyChat,
 * ApplyRelations, ApplyProfile). Start queues a first sync and can run a periodic loop, and
 * RequestSync merges bursts of calls into one delayed SyncNowAsync. PostSyncAsync sends one
 * request and reports failures through LastError and a null result instead of throwing; only
 * cancellation propagates. Endpoint settings come from an injected Endpoint first, then from the
 * SyncStore settings.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Torveto.Data;
using Torveto.Models;

namespace Torveto.Services.Sync;

/// <summary>
/// One record relation in wire form; the id fields default to an empty string, not null, when
/// missing from the JSON.
/// </summary>
public sealed class WireRelation
{
    [JsonPropertyName("relation_id")] public string RelationId { get; set; } = "";
    [JsonPropertyName("from_record_id")] public string FromRecordId { get; set; } = "";
    [JsonPropertyName("to_record_id")] public string ToRecordId { get; set; } = "";
    /// <summary>
    /// A null or blank value becomes "explicit" when applied locally; any other value must pass
    /// RecordRelations.Normalize.
    /// </summary>
    [JsonPropertyName("relation_type")] public string? RelationType { get; set; }
    [JsonPropertyName("project_id")] public string? ProjectId { get; set; }
    [JsonPropertyName("event_id")] public string? EventId { get; set; }
    [JsonPropertyName("created_at")] public DateTime? CreatedAt { get; set; }
    [JsonPropertyName("updated_at")] public DateTime? UpdatedAt { get; set; }
    [JsonPropertyName("deleted")] public bool Deleted { get; set; }
    [JsonPropertyName("deleted_at")] public DateTime? DeletedAt { get; set; }
}

/// <summary>
/// Mac-side wire DTOs — the JSON contract with /api/sync. Keep field names
/// identical to the PWA's newRequestBody()/applyResponse() in app.js.
/// </summary>
public sealed class WireRequest
{
    /// <summary>
    /// Per-table cursors sent to the server; each starts at 0 unless set, and all are sent even
    /// when zero because they are not nullable.
    /// </summary>
    [JsonPropertyName("since_seq_items")] public long SinceSeqItems { get; set; } = 0;
    [JsonPropertyName("since_seq_chat")] public long SinceSeqChat { get; set; } = 0;
    [JsonPropertyName("since_seq_files")] public long SinceSeqFiles { get; set; } = 0;
    [JsonPropertyName("since_seq_profile")] public long SinceSeqProfile { get; set; } = 0;
    [JsonPropertyName("items")] public List<WireItem>? Items { get; set; }
    [JsonPropertyName("chat")] public List<WireChat>? Chat { get; set; }
    [JsonPropertyName("files")] public List<WireFile>? Files { get; set; }
    [JsonPropertyName("profile")] public WireProfile? Profile { get; set; }
    [JsonPropertyName("since_seq_relations")] public long SinceSeqRelations { get; set; } = 0;
    [JsonPropertyName("relations")] public List<WireRelation>? Relations { get; set; }
    /// <summary>
    /// Looks only at outgoing rows and the profile and ignores the cursors, so a request that
    /// carries only since_seq values counts as empty.
    /// </summary>
    public bool IsEmpty => (Items is null || Items.Count == 0)
        && (Chat is null || Chat.Count == 0)
        && (Files is null || Files.Count == 0)
        && Profile is null
        && (Relations is null || Relations.Count == 0);
}

/// <summary>
/// Cursors are nullable so a field the server left out can be told apart from an explicit 0.
/// </summary>
public sealed class WireResponse
{
    [JsonPropertyName("since_seq_items")] public long? SinceSeqItems { get; set; }
    [JsonPropertyName("since_seq_chat")] public long? SinceSeqChat { get; set; }
    [JsonPropertyName("since_seq_files")] public long? SinceSeqFiles { get; set; }
    [JsonPropertyName("since_seq_profile")] public long? SinceSeqProfile { get; set; }
    [JsonPropertyName("items")] public List<WireItem>? Items { get; set; }
    [JsonPropertyName("chat")] public List<WireChat>? Chat { get; set; }
    [JsonPropertyName("files")] public List<WireFile>? Files { get; set; }
    [JsonPropertyName("profile")] public WireProfile? Profile { get; set; }
    [JsonPropertyName("since_seq_relations")] public long? SinceSeqRelations { get; set; }
    [JsonPropertyName("relations")] public List<WireRelation>? Relations { get; set; }
    /// <summary>
    /// Deserializes to false when the field is absent.
    /// </summary>
    [JsonPropertyName("more")] public bool More { get; set; }
}

/// <summary>
/// Mac sync engine — ports app.js from the PWA: same wire format against
/// /api/sync, same per-table high-water marks, same debounce + 5‑min loop.
/// Files budget 24 MB / 12 MB per file per POST.
/// </summary>
public sealed partial class SyncService
{
    /// <summary>
    /// When supplied, BaseUrl and Token take these values instead of the stored settings.
    /// </summary>
    public sealed record Endpoint(string BaseUrl, string Token, string UserId);

    /// <summary>
    /// 24 * 1024 * 1024 = 25,165,824 bytes; the per-file limit below is half of that, 12,582,912
    /// bytes.
    /// </summary>
    private const int FileBudget = 24 * 1024 * 1024;
    private const int MaxFileBytes = 12 * 1024 * 1024;
    private const int MaxRoundsPerSync = 30;
    /// <summary>
    /// Null properties are left out of outgoing JSON, so a null Items, Chat, Files, Relations or
    /// Profile is not sent at all.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly MemoryService _memory;
    private readonly SyncStore _store;
    private readonly HttpClient _http;
    /// <summary>
    /// Admits one holder at a time.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Guards the swap of _debounce, because RequestSync can be called from several threads at
    /// once.
    /// </summary>
    private readonly object _debounceLock = new();
    private readonly Endpoint? _endpoint;
    private CancellationTokenSource? _debounce;
    private CancellationTokenSource? _loopCts;

    public event Action? StateChanged;
    /// <summary>
    /// Checks the normalized BaseUrl, so a setting of just "/api/sync" normalizes to "" and leaves
    /// sync disabled.
    /// </summary>
    public bool Enabled => !string.IsNullOrWhiteSpace(Token) && !string.IsNullOrWhiteSpace(BaseUrl);
    public string Token => _endpoint?.Token ?? _store.GetSetting("sync_token") ?? "";
    public string BaseUrl
    {
        get
        {
            var baseUrl = (_endpoint?.BaseUrl ?? _store.GetSetting("backend_base_url") ?? "").TrimEnd('/');
            if (baseUrl.EndsWith("/api/sync", StringComparison.OrdinalIgnoreCase))
                baseUrl = baseUrl[..^"/api/sync".Length];
            if (baseUrl.EndsWith("/", StringComparison.Ordinal))
                baseUrl = baseUrl[..^1];
            return baseUrl;
        }
    }
    public DateTime? LastSyncUtc { get; private set; }
    public string? LastError { get; private set; }
    public bool IsSyncing { get; private set; }
    public int LastPushed { get; private set; }
    public int LastPulled { get; private set; }
    /// <summary>Background-loop period in minutes; 0 disables it (manual sync only).</summary>
    public int IntervalMinutes { get; set; } = 5;

    /// <summary>
    /// With no endpoint, BaseUrl and Token read the store settings on every access, so changed
    /// settings apply to the next request.
    /// </summary>
    public SyncService(MemoryService memory) : this(memory, null) { }

    public SyncService(MemoryService memory, Endpoint? endpoint)
    {
        _endpoint = endpoint;
        _memory = memory;
        _store = memory.Sync;
        _http = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(30),
        };
        _http.DefaultRequestHeaders.Add("X-Client", "torveto-mac");
        _http.DefaultRequestHeaders.ConnectionClose = false;
    }

    /// <summary>
    /// Cancels any earlier loop before it starts a new one, so repeated calls do not stack timers;
    /// with IntervalMinutes at 0 the old loop stops and no new one starts.
    /// </summary>
    public void Start()
    {
        if (!Enabled) return;
        RequestSync(400);
        _loopCts?.Cancel();
        if (IntervalMinutes <= 0) return;
        _loopCts = new CancellationTokenSource();
        var ct = _loopCts.Token;
        _ = Task.Run(async () =>
        {
            // The interval is read once here; a later change to IntervalMinutes only takes effect
            // after another Start. Cancelling ct makes WaitForNextTickAsync throw, which ends this
            // task.
            using var timer = new PeriodicTimer(TimeSpan.FromMinutes(IntervalMinutes));
            while (await timer.WaitForNextTickAsync(ct))
            {
                // Enabled is checked again on every tick because the stored token or URL may have
                // been cleared.
                if (Enabled) try { await SyncNowAsync(ct); } catch { /* logged in SyncNowAsync */ }
            }
        }, ct);
    }

    public void Stop()
    {
        _debounce?.Cancel();
        _loopCts?.Cancel();
    }

    /// <summary>Debounced sync — called after every local mutation.</summary>
    public void RequestSync(int delayMs = 2500)
    {
        if (!Enabled) return;
        CancellationToken ct;
        // Each call cancels the previous token, so only the last call in a burst gets past
        // Task.Delay; for example, three calls one second apart with the default 2500 ms run one
        // sync 2.5 s after the third call.
        lock (_debounceLock)
        {
            _debounce?.Cancel();
            _debounce = new CancellationTokenSource();
            ct = _debounce.Token;
        }
        _ = Task.Run(async () =>
        {
            try
            {
                // A newer call or Stop cancels the delay, which throws and is swallowed below.
                await Task.Delay(delayMs, ct);
                await SyncNowAsync(ct);
            }
            catch { /* debounced away, or errors logged in SyncNowAsync */ }
        });
    }

    // MARK: - API

    /// <summary>
    /// One request to /api/sync. On failure LastError is set and null is returned.
    /// </summary>
    private async Task<WireResponse?> PostSyncAsync(WireRequest body, CancellationToken ct)
    {
        // The properties take an injected endpoint before the stored settings, and trim a trailing
        // "/api/sync" from either.
        var (baseUrl, token) = (BaseUrl, Token);
        try
        {
            // The token goes in the query string and is URL-encoded, so characters such as '&' or
            // '+' survive.
            using var req = new HttpRequestMessage(HttpMethod.Post,
                $"{baseUrl.TrimEnd('/')}/api/sync?token={WebUtility.UrlEncode(token)}");
            req.Content = JsonContent.Create(body, options: JsonOpts);
            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            var raw = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (resp.IsSuccessStatusCode)
            {
                LastError = null;
                // A JSON body of null yields a null response; malformed JSON throws JsonException,
                // which the general catch records as a "network" error.
                return JsonSerializer.Deserialize<WireResponse>(raw, JsonOpts);
            }
            // A 401 is classed as "token_missing" and any other non-success status as "http". At
            // most the first 160 characters of the body are appended, so a 400-character error
            // body is cut to 160.
            LastError = BuildTorvetoError(resp.StatusCode == HttpStatusCode.Unauthorized ? "token_missing" : "http", $"http_{(int)resp.StatusCode}") + " · " + raw[..Math.Min(raw.Length, 160)];
            return null;
        }
        catch (OperationCanceledException)
        {
            // Rethrown so callers can tell cancellation apart from failure; the HttpClient timeout
            // also lands here as a TaskCanceledException.
            throw;
        }
        catch (Exception ex)
        {
            LastError = BuildTorvetoError("network", ex.Message);
            return null;
        }
    }

    // MARK: - Profile

    private void ApplyProfile(WireProfile p)
    {
        // Applies only a strictly newer profile; an equal UpdatedAtSeq is ignored, so re-receiving
        // the same profile does nothing.
        var local = _memory.GetProfile();
        if (p.UpdatedAtSeq <= local.UpdatedAtSeq) return;
        var setting = p.Setting ?? new JsonObject();
        // The separate timezone field fills in only when the setting object lacks its own
        // timezoneOffset; the setting's value wins when both are present.
        if (!setting.ContainsKey("timezoneOffset") && p.TimezoneOffset.HasValue)
            setting["timezoneOffset"] = p.TimezoneOffset.Value;
        local.Setting = setting;
        local.TzOffset = Memory.ParseTimezoneOffset(setting["timezoneOffset"]);
        // A blank incoming letter keeps the local one.
        if (!string.IsNullOrWhiteSpace(p.UserLetter)) local.UserLetter = p.UserLetter;
        local.UpdatedAtSeq = p.UpdatedAtSeq;
        // Null counts as "[]". The test compares raw text, so "[ ]" still takes the merge path.
        if ((p.LearnedPatternsJson ?? "[]") != "[]")
        {
            // The incoming setting and letter are saved first, so the merge below keeps them.
            _memory.SaveProfile(local);
            _memory.ApplyLearnPatterns(p.LearnedPatternsJson);
            var merged = _memory.GetProfile();
            // Keeps the higher of the incoming seq and whatever the merge saved, so the seq never
            // drops below what was just applied.
            merged.UpdatedAtSeq = Math.Max(local.UpdatedAtSeq, merged.UpdatedAtSeq);
            _memory.SaveProfile(merged);
            return;
        }
        _memory.SaveProfile(local);
    }

    // MARK: - Record relations

    private static List<WireRelation> RelationsJson(List<RecordRelation> rows) => rows.Select(r => new WireRelation
    {
        RelationId = r.Id,
        FromRecordId = r.FromRecordId,
        ToRecordId = r.ToRecordId,
        RelationType = r.Kind,
        ProjectId = r.ProjectId,
        EventId = r.EventId,
        CreatedAt = ToWireTime(r.CreatedAt),
        UpdatedAt = ToWireTime(r.UpdatedAt),
        Deleted = r.Deleted,
        DeletedAt = ToWireTime(r.DeletedAt),
    }).ToList();

    /// <summary>
    /// ToList runs eagerly, so one unrecognised relation_type throws before any relation is
    /// returned and the whole batch fails. A DeletedAt is dropped unless Deleted is true.
    /// </summary>
    private static List<RecordRelation> ApplyRelations(List<WireRelation> relations) => relations.Select(rel => new RecordRelation
    {
        Id = rel.RelationId,
        FromRecordId = rel.FromRecordId,
        ToRecordId = rel.ToRecordId,
        Kind = string.IsNullOrWhiteSpace(rel.RelationType) ? "explicit"
            : RecordRelations.Normalize(rel.RelationType) ?? throw new InvalidOperationException($"invalid relation_type '{rel.RelationType}'"),
        ProjectId = NullIfBlank(rel.ProjectId),
        EventId = NullIfBlank(rel.EventId),
        CreatedAt = FromWireTime(rel.CreatedAt),
        UpdatedAt = FromWireTime(rel.UpdatedAt),
        Deleted = rel.Deleted,
        DeletedAt = rel.Deleted ? FromWireTime(rel.DeletedAt) : null,
    }).ToList();

    // MARK: - Wire shape (same JSON as the PWA and Worker)

    private static List<WireChat> ChatJson(List<ChatRow> rows) => rows.Select(r =>
    {
        // The bubble fields come from SyncBlobSupport rather than straight from ChatRow
        // properties.
        var (mode, tap, alert) = SyncBlobSupport.ExtractChat(r);
        return new WireChat
        {
            Id = r.Id, Role = r.Role, Content = r.Content, ClientMsg = r.ClientMsg,
            CreatedAt = ToWireTime(r.CreatedAt), UpdatedAt = ToWireTime(r.UpdatedAt),
            Deleted = r.Deleted, DeletedAt = ToWireTime(r.DeletedAt), Seq = r.Seq,
            BubbleMode = mode, BubbleTap = tap, BubbleAlert = alert,
        };
    }).ToList();

    /// <summary>
    /// Renames local fields for the wire: Title goes to Label, Content to Notes and ProjectName to
    /// ProjectId. A blank project becomes null and is left out of the JSON.
    /// </summary>
    private static List<WireItem> ItemsJson(List<Item> rows) => rows.Select(i => new WireItem
    {
        Id = i.Id, AppleEventid = i.AppleEventid, AppleCalendarId = i.AppleCalendarId, Category = i.Category,
        Label = i.Title, Time = i.Time, Until = i.Until, Location = i.Location, Notes = i.Content,
        Recurrence = i.Recurrence, CreatedAt = ToWireTime(i.CreatedAt), UpdatedAt = ToWireTime(i.UpdatedAt),
        Deleted = i.Deleted, DeletedAt = ToWireTime(i.DeletedAt), Done = i.Done,
        Starred = i.Starred, P2p = i.P2p, Seq = i.Seq, Reminded = i.RemindedJson,
        ProjectId = NullIfBlank(i.ProjectName), ChecklistJson = i.ChecklistJson, LinksJson = i.Links,
        AttachmentsJson = AttachmentSync.ToSync(i.AttachmentsJson),
    }).ToList();

    /// <summary>
    /// A field-for-field copy, except that SpecialName is sent as Special.
    /// </summary>
    private static List<WireFile> FilesJson(List<FileRow> rows) => rows.Select(f => new WireFile
    {
        Id = f.Id, Name = f.Name, Mime = f.Mime, DataB64 = f.DataB64, BlobPath = f.BlobPath,
        BlobSha256 = f.BlobSha256, BlobSize = f.BlobSize,
        Ext = f.Ext, Size = f.Size, CreatedAt = ToWireTime(f.CreatedAt), UpdatedAt = ToWireTime(f.UpdatedAt),
        Deleted = f.Deleted, DeletedAt = ToWireTime(f.DeletedAt), Seq = f.Seq, Special = f.SpecialName,
    }).ToList();

    /// <summary>
    /// Hands each message to MemoryService.ReceiveChat one at a time, in list order; a DeletedAt is
    /// kept only on deleted messages.
    /// </summary>
    private void ApplyChat(List<WireChat> chat)
    {
        foreach (var msg in chat)
        {
            var c = new ChatRow
            {
                Id = msg.Id, Role = msg.Role, Content = msg.Content, ClientMsg = msg.ClientMsg,
                CreatedAt = FromWireTime(msg.CreatedAt), UpdatedAt = FromWireTime(msg.UpdatedAt),
                Deleted = msg.Deleted, DeletedAt = msg.Deleted ? FromWireTime(msg.DeletedAt) : null, Seq = msg.Seq,
            };
            // Passed by ref so the bubble values land on c before it is handed over.
            SyncBlobSupport.ApplyChat(ref c, msg.BubbleMode, msg.BubbleTap, msg.BubbleAlert);
            _memory.ReceiveChat(c);
        }
    }

    /// <summary>
    /// Treats whitespace-only text as missing, so "  " becomes null while " a " is kept as it is.
    /// </summary>
    static string? NullIfBlank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s;
}
