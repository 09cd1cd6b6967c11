using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Torveto.Models;
using Torveto.Services;
using Torveto.Services.Analyzers;
using Torveto.Services.Collector;
using Torveto.Services.MultiUser;
using Xunit;

namespace Torveto.Tests;

/// <summary>
/// Message collection: CollectorService over the sources as App registers them, and the
/// rule-based analyser's patterns.
/// </summary>
[Collection("Db")]
public sealed class CollectorTests
{
    private static string NewDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "torveto-collector-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>Signs u1 in through the account service's path, with a cloud session signed by a new key.</summary>
    internal static void SignIn(string dir)
    {
        var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        App.Config.AuthPublicKey = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
        AuthService.Initialize(dir);
        AuthService.Logout(); // drops the key pinned by an earlier sign-in
        string Part(object o) => Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(o));
        var input = Part(new { alg = "ES256", typ = "JWT" }) + "." + Part(new { sub = "u1", exp = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 3600 });
        AuthService.AcceptCloudSession(input + "." + Base64Url.EncodeToString(key.SignData(Encoding.ASCII.GetBytes(input), HashAlgorithmName.SHA256)), "u1", "Ann", "", null);
    }

    /// <summary>
    /// Signed in through the account service's path, two meeting notes, an SMS drop without a time
    /// and a WeChat export line with a malformed one: the first cycle saves, analyses and makes
    /// memories of all four; the second skips the export line it reads again; signed out, a cycle
    /// is skipped.
    /// </summary>
    [Fact]
    public async Task Cycle_SavesEachRecordOnceAnalysedAndMadeIntoMemories()
    {
        var dir = NewDir();
        Environment.SetEnvironmentVariable("IOS_STUB_HOME", Path.Combine(dir, "stub"));
        App.Config = new AppConfig();
        SignIn(dir);

        string Folder(string name, string file, string text)
        {
            var path = Directory.CreateDirectory(Path.Combine(dir, name)).FullName;
            File.WriteAllText(Path.Combine(path, file), text);
            return path;
        }
        var meetings = Folder("meetings", "a.md", "周会：下周二 10:30 评审");
        File.WriteAllText(Path.Combine(meetings, "b.md"), "文档见 https://docs.example/b");
        var sms = Folder("sms", "drop.json", """{"From": "+60123", "Body": "Your TAC: 884213", "Operator": "Maxis"}""");
        var chat = Folder("wechat", "export.jsonl", """{"from": "张三", "text": "晚上见", "time": "yesterday-ish"}""" + "\n");

        var memory = new MemoryService(dir, App.Config);
        var collector = new CollectorService(memory);
        var log = new List<string>();
        collector.Log += log.Add;
        var ingested = new List<string>();
        AppEvents.ItemIngested += (_, id) => ingested.Add(id);
        collector.SetSources([new WeChatMacSource { Folder = chat }, new LocalFileMeetingSource(meetings, "*.md"), new LocalFileQueueSmsSource(sms, true)]);

        Assert.Equal(4, await collector.RunCycleAsync());
        Assert.Equal((4, 4), ObservationPipeline.CountsDiagnostics());
        Assert.Equal(4, ingested.Distinct().Count());
        Assert.False(File.Exists(Path.Combine(sms, "drop.json")));
        Assert.Equal(4, memory.DebugCountState());
        var items = memory.Repo.All();
        Assert.Equal(4, items.Count);
        // Both records without a usable time are saved with the current one.
        Assert.All(items.Where(i => i.Content is "Your TAC: 884213" or "晚上见"), i => Assert.True(DateTime.UtcNow - i.CreatedAt < TimeSpan.FromMinutes(1)));

        Assert.Equal(0, await collector.RunCycleAsync());
        Assert.Contains("[Collector] WeChat 保存了 0 条消息，去重跳过 1 条 [4 已采集 / 4 已分析]", log);

        AuthService.Logout();
        Assert.Equal(0, await collector.RunCycleAsync());
        Assert.Equal("[Collector] 未登录，采集周期已跳过", log[^1]);
    }

    private static CollectedMessage Message(string body) => new() { MessageId = "m1", Content = body };

    [Fact]
    public void Analyze_FindsUrlMoneyTimeCodeAndTracking()
    {
        var m = Message("Your OTP: 483920. Pay RM 25.50 by 10:30 pm at https://pay.example/x (ref). Parcel EX123456789MY");
        var r = new RuleBasedAnalyzer().Analyze(m);

        Assert.Equal(["https://pay.example/x"], r.Entities["url"]);
        Assert.Equal(["RM 25.50"], r.Entities["money"]);
        Assert.Equal(["10:30 pm"], r.Entities["time"]);
        Assert.Equal(["483920"], r.Entities["code"]);
        Assert.Equal(["EX123456789MY"], r.Entities["tracking"]);
        // A code outranks the rest; the message itself carries the outcome.
        Assert.Equal(MessageCategory.Verification, m.Category);
        Assert.Equal(["url", "money", "time", "code", "tracking"], m.Tags);
        Assert.Equal("analyzed", m.AnalysisStatus);
    }

    [Fact]
    public void Analyze_DropsBlankAndRepeatedValues()
    {
        var m = Message("see https://a.example/x and https://a.example/x - your code   ");
        var r = new RuleBasedAnalyzer().Analyze(m);

        Assert.Equal(["https://a.example/x"], r.Entities["url"]);
        Assert.False(r.Entities.ContainsKey("code"));
        Assert.Equal(MessageCategory.Info, m.Category);

        var none = Message("nothing to see");
        new RuleBasedAnalyzer().Analyze(none);
        Assert.Equal(MessageCategory.Uncategorized, none.Category);
        Assert.Empty(none.Tags);
    }
}
