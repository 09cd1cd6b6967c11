using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
using Torveto.Data;
using Torveto.Models;
using Torveto.Services;
using Torveto.Services.Sync;
using Xunit;

namespace Torveto.Tests;

/// <summary>SyncService against an in-test /api/sync peer on loopback, one fresh data dir a test.</summary>
[Collection("Db")]
public sealed class SyncTests : IDisposable
{
    private readonly HttpListener _server = new();
    private readonly List<(string Url, JsonObject Body)> _requests = new();
    private readonly string _base;
    private readonly MemoryService _memory;
    /// <summary>The peer's answer to the n-th request (0-based): status and JSON body.</summary>
    private Func<int, (int Status, string Json)> _answer = _ => (200, "{}");

    public SyncTests()
    {
        var dir = Path.Combine(Path.GetTempPath(), "torveto-sync-" + Guid.NewGuid().ToString("N"));
        _memory = new MemoryService(dir, new AppConfig());
        // Port 0 lets the OS pick a free loopback port. The probe listener is stopped so
        // HttpListener can bind that same port.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        _base = $"http://127.0.0.1:{((IPEndPoint)l.LocalEndpoint).Port}";
        l.Stop();
        _server.Prefixes.Add(_base + "/");
        _server.Start();
        _ = Task.Run(async () =>
        {
            while (_server.IsListening)
            {
                // Close in Dispose makes this call throw, which ends the loop.
                var ctx = await _server.GetContextAsync();
                // Every request must carry a JSON object body, or the loop stops.
                var body = JsonNode.Parse(await new StreamReader(ctx.Request.InputStream).ReadToEndAsync())!.AsObject();
                int n;
                // The loop runs on a pool thread while the test reads _requests. The count taken
                // before the Add is the 0-based index passed to _answer.
                lock (_requests) { n = _requests.Count; _requests.Add((ctx.Request.Url!.PathAndQuery, body)); }
                var (status, json) = _answer(n);
                ctx.Response.StatusCode = status;
                ctx.Response.OutputStream.Write(Encoding.UTF8.GetBytes(json));
                ctx.Response.Close();
            }
        });
    }

    public void Dispose() => _server.Close();

    private SyncService Client() => new(_memory, new SyncService.Endpoint(_base, "tok", "u1"));

    private static List<string> Rows(string sql)
    {
        using var con = Db.Open();
        using var cmd = new SqliteCommand(sql, con);
        using var r = cmd.ExecuteReader();
        var list = new List<string>();
        while (r.Read()) list.Add(string.Join("|", Enumerable.Range(0, r.FieldCount).Select(i => Convert.ToString(r.GetValue(i)))));
        return list;
    }

    /// <summary>Runs sql with args bound as @p0, @p1, …</summary>
    private static void Exec(string sql, params object[] args)
    {
        using var con = Db.Open();
        using var cmd = DataLayerTests.Command(con, sql, args);
        cmd.ExecuteNonQuery();
    }

    [Fact]
    public async Task SyncNow_PushesLocalChanges_AppliesTheServerRows_AndFollowsMore()
    {
        _memory.Repo.Insert(new Item { Id = "local1", Title = "买牛奶", Content = "下班买牛奶", Type = "note" });
        // Deleting through MemoryService leaves a tombstone, so "gone" is pushed with
        // deleted=true.
        _memory.Repo.Insert(new Item { Id = "gone", Title = "旧", Content = "旧", Type = "note" });
        _memory.Delete(_memory.Repo.Get("gone")!);
        // This item is still live locally, so it is pushed as live, and then the pulled tombstone
        // removes it.
        _memory.Repo.Insert(new Item { Id = "remote-dead", Title = "x", Content = "x", Type = "note" });
        Exec("INSERT INTO chats(id, role, content, created_at) VALUES('c1', 'user', '你好', @p0)", DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 60);
        Exec("INSERT INTO item_relation(user_id, id, source_id, target_id, relation_type, created_at) VALUES('', 'rel1', 'local1', 'gone', 'related_to', @p0)", Timestamp.Now());
        _answer = n => (200, n == 0 ? """
            {"items":[{"id":"r1","label":"周会","notes":"周一十点","done":true,"updated_at":"2025-01-02T03:04:05Z"},{"id":"remote-dead","deleted":true}],
             "chat":[{"id":"c9","role":"assistant","content":"好的","created_at":"2025-01-02T03:04:05Z"}],
             "files":[{"id":"f1","name":"a.txt","ext":"txt","data_b64":"YWJj","size":3,"created_at":"2025-01-02T03:04:05Z"}],
             "relations":[{"relation_id":"rel9","from_record_id":"r1","to_record_id":"local1","relation_type":"Belongs-To","created_at":"2025-01-02T03:04:05Z"}],
             "since_seq_items":7,"since_seq_chat":3,"since_seq_files":4,"since_seq_relations":5,"more":true}
            """ : """{"since_seq_items":9,"more":false}""");
        var states = new List<bool>();
        AppEvents.SyncStateChanged += (on, _) => states.Add(on);
        var sync = Client();

        await sync.SyncNowAsync();

        Assert.Null(sync.LastError);
        Assert.Equal(2, _requests.Count);
        var first = _requests[0].Body;
        // Ids are sorted because the push order is not part of the contract.
        Assert.Equal(["gone|true", "local1|false", "remote-dead|false"],
            first["items"]!.AsArray().Select(i => $"{i!["id"]}|{i["deleted"]}").Order());
        Assert.Equal("买牛奶|下班买牛奶", first["items"]!.AsArray().Select(i => $"{i!["label"]}|{i["notes"]}").First());
        Assert.Equal("你好", (string?)first["chat"]![0]!["content"]);
        Assert.Equal("related_to", (string?)first["relations"]![0]!["relation_type"]);
        // The second round asks past the first answer and carries nothing already pushed or pulled.
        Assert.Equal(7, (long)_requests[1].Body["since_seq_items"]!);
        Assert.Empty(_requests[1].Body["items"]!.AsArray());
        Assert.Empty(_requests[1].Body["chat"]!.AsArray());
        Assert.Equal("周会|周一十点|1", Rows("SELECT title, content, done FROM item WHERE id = 'r1'").Single());
        Assert.Null(_memory.Repo.Get("remote-dead"));
        Assert.Contains("assistant|好的", Rows("SELECT role, content FROM chats"));
        Assert.Equal("abc", File.ReadAllText(Path.Combine(_memory.UploadsDir, "f1.txt")));
        // The incoming "Belongs-To" is stored lower-cased with an underscore.
        Assert.Equal("r1|local1|belongs_to", Rows("SELECT source_id, target_id, relation_type FROM item_relation WHERE id = 'rel9'").Single());
        // The item cursor comes from the second answer (9). The other kinds keep the first
        // answer's values, because the second answer omits them.
        Assert.Equal(["chat|3", "file|4", "item|9", "relation|5"], Rows("SELECT kind, seq FROM sync_cursor WHERE seq > 0 ORDER BY kind"));
        Assert.Empty(_memory.Sync.Tombstones());
        // Pushed 3 items + 1 chat + 1 relation = 5. Pulled 2 items + 1 chat + 1 file + 1 relation
        // = 5.
        Assert.Equal((5, 5), (sync.LastPushed, sync.LastPulled));
        Assert.NotNull(sync.LastSyncUtc);
        // The state goes on once at the start and off once at the end, even across two rounds.
        Assert.Equal([true, false], states);
    }

    [Fact]
    public async Task Start_RunsTheFirstSyncSoon_WhenTokenAndBaseUrlAreStored()
    {
        _memory.Sync.SetMeta("sync_token", "tok");
        _memory.Sync.SetMeta("backend_base_url", _base);
        var sync = new SyncService(_memory) { IntervalMinutes = 0 };

        sync.Start();
        // The test waits at most 50 × 100 ms = 5 s for the first background sync.
        for (var i = 0; i < 50 && sync.LastSyncUtc is null; i++) await Task.Delay(100);

        Assert.NotNull(sync.LastSyncUtc);
        // The token travels in the query string.
        Assert.Equal("/api/sync?token=tok", _requests.Single().Url);
    }

    [Fact]
    public void EncryptionKeyResolver_UnlocksTheKeptKey()
    {
        var bus = new EventBus();
        var sync = new SyncService(_memory) { EventBus = bus };
        bus.EncryptionKeyResolver = () =>
        {
            if (sync.IsLocked()) sync.Unlock();
            return sync.GetKey() ?? throw new InvalidOperationException();
        };

        var key = bus.EncryptionKeyResolver();

        Assert.Equal(32, key.Length);
        // A second service on the same data dir gets the same key, so the key is kept in storage
        // and not only in memory.
        var again = new SyncService(_memory);
        again.Unlock();
        Assert.Equal(key, again.GetKey());
    }

    [Fact]
    public async Task BadToken_GivesTheErrorText_AndChangesNothing()
    {
        _memory.Repo.Insert(new Item { Id = "a", Title = "a", Content = "a", Type = "note" });
        _memory.Delete(_memory.Repo.Get("a")!);
        _answer = _ => (401, """{"error":"invalid sync token"}""");
        var sync = Client();

        await sync.SyncNowAsync();

        Assert.Contains("http_401", sync.LastError);
        Assert.Contains("invalid sync token", sync.LastError);
        Assert.Null(sync.LastSyncUtc);
        // The tombstone survives a failed push, and no cursor or push time moves.
        Assert.Single(_memory.Sync.Tombstones());
        Assert.Empty(Rows("SELECT kind FROM sync_cursor WHERE seq > 0 OR push_ts IS NOT NULL"));
    }

    [Fact]
    public async Task Files_AreSplitByThe24MbBudget_AndAbove12MbNeverSent()
    {
        foreach (var (id, mb) in new[] { ("f1", 10), ("f2", 10), ("f3", 10), ("big", 13) })
        {
            // mb << 20 is mb MiB, so 10 gives 10,485,760 bytes. f1 and f2 make 20 MiB and fit one
            // request. f3 would exceed 24 MiB, so it goes in a second request. "big" is over 12
            // MiB and is never sent.
            File.WriteAllBytes(Path.Combine(_memory.UploadsDir, id), new byte[mb << 20]);
            Exec("INSERT INTO file(user_id, id, original_filename, stored_filename, size, created_at) VALUES('', @p0, @p0, @p0, @p1, @p2)", id, mb << 20, Timestamp.Now());
        }

        await Client().SyncNowAsync();

        Assert.Equal(["f1,f2", "f3"], _requests.Select(r => string.Join(",", r.Body["files"]!.AsArray().Select(f => (string?)f!["id"]))));
    }

    [Fact]
    public async Task Profile_WithAnOlderSeq_IsIgnored()
    {
        // The local seq is 5. Answer 0 (seq 3) must be ignored, and answer 1 (seq 6) applied.
        _memory.SaveProfile(new Memory.Profile { UpdatedAtSeq = 5, UserLetter = "A" });
        _answer = n => (200, n switch
        {
            0 => """{"profile":{"updated_at_seq":3,"user_letter":"B","setting":{"timezoneOffset":"+08:00"}}}""",
            1 => """{"profile":{"updated_at_seq":6,"user_letter":"C","setting":{"timezoneOffset":"+08:00"}}}""",
            _ => """{"profile":{"updated_at_seq":7,"user_letter":"D","setting":{"timezoneOffset":"+09:00"},"learned_patterns_json":"[\"p\"]"}}""",
        });

        // Each client makes one request here, and the peer's counter spans clients, so the three
        // syncs get answers 0, 1 and 2.
        await Client().SyncNowAsync();
        Assert.Equal("A", _memory.GetProfile().UserLetter);
        await Client().SyncNowAsync();

        var profile = _memory.GetProfile();
        // TzOffset is in minutes: +08:00 is 480 and +09:00 is 540.
        Assert.Equal(("C", 6L, 480), (profile.UserLetter, profile.UpdatedAtSeq, profile.TzOffset));
        // With learned patterns the incoming letter and timezone are kept too.
        await Client().SyncNowAsync();
        profile = _memory.GetProfile();
        Assert.Equal(("D", 7L, 540), (profile.UserLetter, profile.UpdatedAtSeq, profile.TzOffset));
    }

    [Fact]
    public async Task UnknownRelationType_IsRefused()
    {
        _answer = _ => (200, """
            {"relations":[{"relation_id":"r","from_record_id":"a","to_record_id":"b","relation_type":"likes"}],"since_seq_relations":4}
            """);
        var sync = Client();

        await sync.SyncNowAsync();

        Assert.Contains("invalid relation_type 'likes'", sync.LastError);
        Assert.Empty(Rows("SELECT id FROM item_relation"));
        // A refused relation leaves the relation cursor unmoved.
        Assert.Equal(0, _memory.Sync.GetCursor("relation").Seq);
    }

    [Fact]
    public void WireRequest_IsEmpty_IgnoresTheSeqMarks()
    {
        // Seq marks alone do not count as content.
        Assert.True(new WireRequest { SinceSeqItems = 9, Items = [], Chat = [] }.IsEmpty);
        Assert.False(new WireRequest { Profile = new WireProfile() }.IsEmpty);
        Assert.False(new WireRequest { Relations = [new WireRelation()] }.IsEmpty);
    }

    [Fact]
    public async Task BaseUrl_EndingInApiSync_IsTrimmed()
    {
        _memory.Sync.SetMeta("sync_token", "tok");
        _memory.Sync.SetMeta("backend_base_url", _base + "/api/sync/");
        var sync = new SyncService(_memory);

        await sync.SyncNowAsync();

        Assert.Equal(_base, sync.BaseUrl);
        Assert.Equal("/api/sync?token=tok", _requests.Single().Url);
    }
}
