/*
 * Tests the meeting pipeline: the microphone recorder, segment speech-to-text, rotating streaming
 * speech-to-text, the notes session, RecordingHost end to end, and the transcript formatter.
 * SpeechPeer is a local WebSocket server that answers a run-task message with task-started or
 * task-failed. It answers each binary audio frame with an interim sentence giving the running byte
 * count, and any other text message with a final sentence and task-finished. Setup gives each test
 * a new data directory, config and MemoryService, and sets an 8 kHz rate with 1 s segments.
 */
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using AVFoundation;
using Microsoft.Data.Sqlite;
using Torveto.Services;
using Torveto.Services.Meeting;
using Xunit;

namespace Torveto.Tests;

/// <summary>A Dashscope-style peer: interim "N" per audio frame, "共N字节" (or <see cref="Final"/>) at finish-task.</summary>
internal sealed class SpeechPeer : IDisposable
{
    private readonly HttpListener _listener = new();
    /// <summary>
    /// Every run-task message received, across all connections, in arrival order.
    /// </summary>
    public readonly List<JsonNode> RunTasks = new();
    public readonly string Url;
    /// <summary>
    /// How many coming run-tasks get task-failed; it is post-decremented, so a value of 1 fails the
    /// first only.
    /// </summary>
    public int Failures;
    /// <summary>
    /// When set, replaces "共N字节" as the final sentence's text.
    /// </summary>
    public string? Final;

    public SpeechPeer()
    {
        Url = $"ws://127.0.0.1:{ShellFixture.FreePort()}/";
        _listener.Prefixes.Add("http" + Url[2..]);
        _listener.Start();
        // Accepts connections in the background and serves each one without awaiting it, so
        // several sessions can be open at once.
        _ = Task.Run(async () => { while (true) _ = Serve((await (await _listener.GetContextAsync()).AcceptWebSocketAsync(null)).WebSocket); });
    }

    private async Task Serve(WebSocket ws)
    {
        // bytes counts the audio received on this connection only; a new connection starts again
        // at 0.
        var (buffer, bytes) = (new byte[65536], 0);
        // Each receive is treated as one whole message of at most 64 KiB.
        while (await ws.ReceiveAsync(buffer, default) is { MessageType: not WebSocketMessageType.Close } r)
        {
            // After frames of 1000 and then 2000 bytes, the interim texts are "1000" and then
            // "3000".
            if (r.MessageType == WebSocketMessageType.Binary) { await Send(ws, "result-generated", Sentence($"{bytes += r.Count}", false)); continue; }
            var message = JsonNode.Parse(buffer.AsSpan(0, r.Count))!;
            // Any text message other than run-task is taken as finish-task.
            if ((string?)message["header"]!["action"] != "run-task") { await Send(ws, "result-generated", Sentence(Final ?? $"共{bytes}字节", true)); await Send(ws, "task-finished"); continue; }
            RunTasks.Add(message);
            await Send(ws, Failures-- > 0 ? "task-failed" : "task-started");
        }
    }

    private static JsonObject Sentence(string text, bool end) =>
        new() { ["output"] = new JsonObject { ["sentence"] = new JsonObject { ["text"] = text, ["sentence_end"] = end } } };

    /// <summary>
    /// Wraps the payload as {"header":{"event":name},"payload":...}; payload is null when none is
    /// given.
    /// </summary>
    private static Task Send(WebSocket ws, string name, JsonObject? payload = null) => ws.SendAsync(Encoding.UTF8.GetBytes(
        new JsonObject { ["header"] = new JsonObject { ["event"] = name }, ["payload"] = payload }.ToJsonString()), WebSocketMessageType.Text, true, default);

    public void Dispose() => _listener.Stop();
}

[Collection("Db")]
public sealed class MeetingTests
{
    private static AppConfig Setup(SpeechPeer? speech = null, AppConfig? config = null)
    {
        // Replaces the static App data directory, config and memory, which is why the class runs
        // in the serial Db collection.
        App.DataDir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "torveto-meet-" + Guid.NewGuid())).FullName;
        App.Config = config ?? new AppConfig { ApiKey = "k" };
        (App.Config.SpeechBaseUrl, App.Config.MeetingSampleRate, App.Config.MeetingSegmentSeconds) = (speech?.Url ?? "", 8000, 1);
        App.Memory = new MemoryService(App.DataDir, App.Config);
        return App.Config;
    }

    /// <summary>A mono 16-bit WAV: a square wave.</summary>
    private static byte[] Wav(int rate, int samples, short height)
    {
        var w = new BinaryWriter(new MemoryStream());
        // The 44-byte header: RIFF size 36 + data, PCM format 1, one channel, byte rate rate*2,
        // block align 2, 16 bits.
        w.Write("RIFF"u8); w.Write(36 + samples * 2); w.Write("WAVEfmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1);
        w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16); w.Write("data"u8); w.Write(samples * 2);
        // Square wave with a period of 16 samples: 8 at +height and 8 at −height.
        for (var i = 0; i < samples; i++) w.Write((short)(i % 16 < 8 ? height : -height));
        return ((MemoryStream)w.BaseStream).ToArray();
    }

    private static async Task Until(Func<bool> done)
    {
        // Polls up to 200 times at 50 ms, about 10 s, then fails if the condition still does not
        // hold.
        for (var i = 0; i < 200 && !done(); i++) await Task.Delay(50);
        Assert.True(done());
    }

    /// <summary>A loud 4 s microphone, allowed.</summary>
    private static async Task UseMicrophone()
    {
        var path = Path.Combine(App.DataDir, "mic.wav");
        // 32000 samples at 8000 Hz is 4 s at amplitude 8000; the stub microphone reads the file
        // named by IOS_STUB_MIC_WAV.
        File.WriteAllBytes(path, Wav(8000, 32000, 8000));
        Environment.SetEnvironmentVariable("IOS_STUB_MIC_WAV", path);
        Assert.True(await AVAudioSession.SharedInstance().RequestRecordPermissionAsync());
    }

    [Fact]
    public async Task Recorder_PushesPcm_AndWritesSegmentWavs()
    {
        Setup();
        await UseMicrophone();
        var recorder = new IosAudioRecorder(MeetingSettings.Load(out _));
        var (segments, pcm) = (new List<AudioSegment>(), 0);
        recorder.SegmentReady += (_, s) => segments.Add(s);
        // Chunks may arrive on another thread, hence Interlocked.
        recorder.PcmChunkReady += chunk => Interlocked.Add(ref pcm, chunk.Length);
        await recorder.StartAsync();
        await Task.Delay(1300);
        var tail = await recorder.StopAsync();

        Assert.True(segments.Count >= 2);
        // The canonical mono 16-bit header: rate at 24, bits at 34, data size at 40.
        Assert.Equal(Wav(8000, 4000, 0)[..44], segments[0].WavBytes[..44]);
        // Each full segment holds 8000 data bytes and the tail's data is its length minus 44, so
        // all pushed PCM lands in exactly one WAV.
        Assert.Equal(pcm, segments.Count * 8000 + tail.WavBytes.Length - 44);
    }

    [Fact]
    public async Task SegmentStt_SkipsShortOrQuietAudio_RetriesAFailedTask()
    {
        using var speech = new SpeechPeer { Failures = 1 };
        var stt = new ApiSpeechToTextService(Setup(speech));
        // 2000 samples: 0.125 s at 16 kHz, 0.04 s at 48 kHz; the floor reads the header's rate.
        Assert.Equal("", await stt.TranscribeAsync(Wav(48000, 2000, 8000), "zh"));
        Assert.Equal("", await stt.TranscribeAsync(Wav(16000, 2000, 100), "zh"));
        Assert.Empty(speech.RunTasks);

        // 4044 is the whole WAV sent, 44 + 2000×2 bytes; the first run-task fails and the retry
        // succeeds, giving two run-tasks.
        Assert.Equal("共4044字节", await stt.TranscribeAsync(Wav(16000, 2000, 8000), "zh"));
        Assert.Equal(2, speech.RunTasks.Count);
        Assert.Equal(16000, (int?)speech.RunTasks[1]["payload"]!["parameters"]!["sample_rate"]);
    }

    [Fact]
    public async Task Streaming_Rotates_LastSentencesArriveBeforeStop()
    {
        using var speech = new SpeechPeer();
        // Rotation after 300 ms: the first connection finishes with its 1000 bytes, the second
        // takes the 2000 pushed later, and StopAsync still delivers its final sentence.
        await using var stream = new RotatingStreamingSpeechToText(Setup(speech), "", TimeSpan.FromMilliseconds(300));
        var (partials, sentences) = (new List<string>(), new List<string>());
        stream.PartialText += partials.Add;
        stream.SentenceFinalized += s => sentences.Add(s.Text);
        await stream.StartAsync("zh");
        stream.Push(new byte[1000]);
        await Until(() => sentences.Count == 1);
        stream.Push(new byte[2000]);
        await stream.StopAsync();
        Assert.Equal(["共1000字节", "共2000字节"], sentences);
        Assert.Equal(2, speech.RunTasks.Count);
        // "2000" rather than "3000" shows the second push went over a new connection.
        Assert.Contains("2000", partials);
    }

    /// <summary>Silent recorder, stream that says what the test says, counting summarizer.</summary>
    private sealed class Fake : IAudioRecorder, IStreamingAudioSource, IStreamingSpeechToText, IMeetingSummarizer
    {
        /// <summary>
        /// Counts GetRawAsync calls; each reply is an action-item heading with one item naming the
        /// call number.
        /// </summary>
        public int Summaries;
        public bool IsRecording => false;
        public event EventHandler<AudioSegment>? SegmentReady { add { } remove { } }
        public event EventHandler<Exception>? RecordingError { add { } remove { } }
        public event Action<byte[]>? PcmChunkReady { add { } remove { } }
        public event Action<string>? PartialText { add { } remove { } }
        public event Action<TranscriptSegment>? SentenceFinalized;
        public event Action<Exception>? Error { add { } remove { } }
        public Task StartAsync(CancellationToken ct = default) => Task.CompletedTask;
        public Task StartAsync(string language, CancellationToken ct = default) => Task.CompletedTask;
        public Task<AudioSegment> StopAsync() => Task.FromResult(new AudioSegment());
        public Task StopAsync(CancellationToken ct = default) => Task.CompletedTask;
        public void Push(byte[] pcm) { }
        public void Dispose() { }
        public ValueTask DisposeAsync() => default;
        /// <summary>
        /// Raises the only event the fake ever fires, as if a sentence had been finalized.
        /// </summary>
        public void Say(string text) => SentenceFinalized?.Invoke(new TranscriptSegment { Text = text });
        public Task<string> GetRawAsync(string transcript, string? previous, CancellationToken ct = default) =>
            Task.FromResult($"## 待办事项\n- 第{++Summaries}次\n");
    }

    [Fact]
    public async Task Session_SkipsRepeatedPrefix_MergesShort_SummarizesEveryThird()
    {
        var (stt, fake) = (new ApiSpeechToTextService(Setup()), new Fake());
        // The fake fills every role except the segment speech-to-text.
        var session = new MeetingNotesSession(MeetingSettings.Load(out _), fake, stt, fake, fake);
        await session.StartAsync(default);
        // "第一句" repeats the start of the first sentence and is dropped; "好的" is short and merged
        // into the line before, so only two sentences count so far.
        foreach (var text in new[] { "第一句话说得很长。", "第一句", "好的", "第二句话也很长。" }) fake.Say(text);
        Assert.Equal(0, fake.Summaries);
        fake.Say("第三句话同样很长。");
        // The third counted sentence triggers the first summary.
        Assert.Equal(1, fake.Summaries);

        var summary = await session.StopAsync();
        Assert.Equal("第一句话说得很长。好的第二句话也很长。第三句话同样很长。", session.FullTranscript);
        // StopAsync summarizes once more, and the items under the heading become ActionItemsText.
        Assert.Equal("- 第2次", summary!.ActionItemsText);
    }

    /// <summary>
    /// Two meetings in one app session: each is saved, and each row holds only its own sentences, a short one merged
    /// into the line before; a refresh after three sentences and the final summary each replace the summary shown.
    /// </summary>
    [Fact]
    public async Task RecordingHost_StartStop_TranscribesSummarizesSaves_TwiceInOneSession()
    {
        using var speech = new SpeechPeer();
        using var ai = new AiPeer();
        // Queues eight identical chat replies whose content is the action-item heading with one
        // item.
        for (var i = 0; i < 8; i++) ai.Reply(200, """{"choices":[{"message":{"content":"## 待办事项\n- 整理纪要"}}]}""");
        Setup(speech, ai.Config());
        await UseMicrophone();
        var pushed = new List<string>();
        // The host pushes JSON states from other threads, hence the lock around the list.
        var host = new RecordingHost(json => { lock (pushed) pushed.Add(json); });
        JsonNode Last() { lock (pushed) return JsonNode.Parse(pushed[^1])!; }
        var saved = new List<string>();
        for (var meeting = 0; meeting < 2; meeting++)
        {
            host.Handle("host:recording-start", "{}", null!);
            await Until(() => host.IsRecording);
            // With Final unset, each final sentence is a byte count; the wait ends once a summary
            // refresh appears.
            speech.Final = null;
            await Until(() => Last()["summaryText"] is not null);
            // "好的" is short, so it is merged into the line before instead of adding a line.
            speech.Final = "好的";
            await Until(() => ((string)Last()["transcript"]!).Contains("好的"));
            host.Handle("host:recording-stop", "{}", null!);
            await Until(() => (string?)Last()["savedPath"] is { } id && !saved.Contains(id));
            saved.Add((string)Last()["savedPath"]!);
            Assert.Equal("- 整理纪要", (string?)Last()["summaryText"]);
            // A short sentence merges into the line before it: one line per segment.
            Assert.Equal((int)Last()["segments"]!, ((string)Last()["transcript"]!).Split('\n', StringSplitOptions.RemoveEmptyEntries).Length);
        }

        using var con = Torveto.Data.Db.Open();
        string Transcript(string id)
        {
            using var cmd = new SqliteCommand("SELECT plain_transcript FROM meeting WHERE id = @id;", con);
            cmd.Parameters.AddWithValue("@id", id);
            return (string)cmd.ExecuteScalar()!;
        }
        var (first, second) = (Transcript(saved[0]), Transcript(saved[1]));
        // 8044 = 44 + 8000, one 1 s WAV segment at 8 kHz.
        Assert.Contains("共8044字节", first);
        Assert.Contains("共8044字节", second);
        // The second meeting's transcript does not begin with the first's, so nothing carries over
        // between meetings.
        Assert.False(second.StartsWith(first));
    }

    [Fact]
    public void Formatter_JoinsWithOneSpace_AndPutsSpeakersOnNewLines()
    {
        var text = new StringBuilder("甲 ");
        TranscriptFormatter.Append(text, "  乙\n丙 ");
        // Text is trimmed and joined with one space, while a "说话人1：" label starts a new line: "甲 乙
        // 丙\n说话人1：丁 戊".
        TranscriptFormatter.Append(text, "说话人1：丁");
        TranscriptFormatter.Append(text, "戊");
        Assert.Equal("甲 乙 丙\n说话人1：丁 戊", text.ToString());
    }
}
