using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
using Torveto.Models;
using Torveto.Services;
using Torveto.Services.Reminder;
using Xunit;

namespace Torveto.Tests;

/// <summary>An OpenAI-compatible peer on loopback that answers each request with the next scripted reply.</summary>
internal sealed class AiPeer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Queue<(int Status, string Body)> _replies = new();
    public readonly List<JsonNode> Requests = new();
    public readonly string BaseUrl;

    public AiPeer()
    {
        var port = ShellFixture.FreePort();
        BaseUrl = $"http://127.0.0.1:{port}/v1";
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                var ctx = await _listener.GetContextAsync();
                Requests.Add(JsonNode.Parse(await new StreamReader(ctx.Request.InputStream).ReadToEndAsync())!);
                var (status, body) = _replies.Count > 0 ? _replies.Dequeue() : (404, "");
                ctx.Response.StatusCode = status;
                ctx.Response.OutputStream.Write(Encoding.UTF8.GetBytes(body));
                ctx.Response.Close();
            }
        });
    }

    public AiPeer Reply(int status, string body = "{}") { _replies.Enqueue((status, body)); return this; }

    public static string Vectors(int n) =>
        new JsonObject { ["data"] = new JsonArray(Enumerable.Range(0, n).Select(_ => (JsonNode)new JsonObject { ["embedding"] = new JsonArray(1, 0) }).ToArray()) }.ToJsonString();

    public AppConfig Config() => new()
    {
        ApiKey = "k", BaseUrl = BaseUrl, Model = "m", EmbeddingBaseUrl = BaseUrl, EmbeddingModel = "e",
        EmbeddingEnabled = true, AiEnabled = true, AiRetryPolicy = new AiRetryPolicy { RequestTimeoutSeconds = 5 },
    };

    public void Dispose() => _listener.Stop();
}

[Collection("Db")]
public sealed class MemoryAiTests
{
    private static string NewDir() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "torveto-mem-" + Guid.NewGuid().ToString("N"))).FullName;

    [Fact]
    public async Task Chat_And_MeetingSummary_RoundTrip()
    {
        using var peer = new AiPeer().Reply(200, "{\"choices\":[{\"message\":{\"content\":\"答\"}}]}")
            .Reply(200, "{\"choices\":[{\"message\":{\"content\":\"新纪要\"}}]}");
        var ai = new AiService(peer.Config());
        Assert.Equal("答", await ai.ChatAsync([new ChatMessage("user", "问")]));
        Assert.Equal("新纪要", await ai.RunMeetingSummaryAsync("今天讨论预算。", "旧纪要", "提示", default));
        var sent = peer.Requests[1]["messages"]!.AsArray();
        Assert.Equal("提示", (string?)sent[0]!["content"]);
        Assert.Contains("旧纪要", (string?)sent[1]!["content"]);
        Assert.Contains("今天讨论预算。", (string?)sent[1]!["content"]);
    }

    [Fact]
    public async Task Embeddings_RetryOnlyTransientCodes_AndCheckTheCount()
    {
        using var peer = new AiPeer().Reply(500).Reply(200, AiPeer.Vectors(2));
        var ai = new AiService(peer.Config());
        Assert.Equal(2, (await ai.EmbedBatchAsync(["a", "b"])).Count);
        Assert.Equal(2, peer.Requests.Count);

        peer.Requests.Clear();
        peer.Reply(400);
        await Assert.ThrowsAsync<HttpRequestException>(() => ai.EmbedBatchAsync(["a"]));
        Assert.Single(peer.Requests);

        peer.Reply(200, AiPeer.Vectors(1)).Reply(200, AiPeer.Vectors(1)).Reply(200, AiPeer.Vectors(1));
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => ai.EmbedBatchAsync(["a", "b"]));
        Assert.Contains("count mismatch", ex.Message);
    }

    [Fact]
    public void Store_KeepsItemsStatesAndEvents_AcrossARestart()
    {
        var dir = NewDir();
        var memory = new MemoryService(dir, new AppConfig());
        memory.Initialize();
        memory.Repo.Insert(new Item { Id = "a", Content = "买牛奶", Type = "note", Title = "买牛奶", Kind = ItemKind.Event });
        memory.Repo.Insert(new Item { Id = "b", Content = "已完成", Type = "note" });
        memory.Repo.UpdateField("b", "done", 1);
        memory.SaveState(new() { ["a"] = new ReminderService.State("a", DateTime.UtcNow, null, null, Reminders.Smart, 30, 1, "plan") });
        memory.LogItemEvent("a", ItemLogKinds.Rated, "有用");

        var again = new MemoryService(dir, new AppConfig());
        var loaded = again.Load();
        Assert.Equal(["a"], loaded.ActiveItems().Select(i => i.Id));
        Assert.Equal(ItemKind.Event, loaded.GetItem("a")!.Kind);
        Assert.Equal(30, again.GetState()["a"].IntervalMinutes);
        Assert.Equal(["有用"], again.RepliesFor("a", ItemLogKinds.Rated, "q", 2));
    }

    [Fact]
    public void Delete_LeavesATombstone_ApplyRemoteDelete_LeavesNone()
    {
        var memory = new MemoryService(NewDir(), new AppConfig());
        var file = Path.Combine(memory.UploadsDir, "f.txt");
        File.WriteAllText(file, "x");
        memory.Repo.Insert(new Item { Id = "a", Content = "x", Type = "file", FilePath = file });
        memory.Repo.Insert(new Item { Id = "b", Content = "y", Type = "note" });

        memory.Delete(memory.Repo.Get("a")!);
        memory.ApplyRemoteDelete("b");

        Assert.Null(memory.Repo.Get("a"));
        Assert.Null(memory.Repo.Get("b"));
        Assert.False(File.Exists(file));
        var db = memory.Db;
        using var cmd = new SqliteCommand("SELECT item_id FROM sync_tombstone", db);
        Assert.Equal("a", cmd.ExecuteScalar());
        using var count = new SqliteCommand("SELECT COUNT(*) FROM sync_tombstone", db);
        Assert.Equal(1L, count.ExecuteScalar());
    }
}
