/*
 * Streams PCM audio to a speech recognition service over a WebSocket and raises events with
 * interim text and finished sentences; TranscriptFormatter joins transcript text. StartAsync opens
 * the socket and waits for task-started. It then runs a send loop that drains the bounded queue
 * filled by Push, and a receive loop that handles result-generated events until task-finished.
 * StopAsync completes the queue so the send loop flushes and sends finish-task, then waits up to
 * 15 seconds for the receive loop. DisposeAsync cancels both loops and releases the socket.
 * Interim texts are keyed by begin time, so the partial text is their concatenation in time order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace Torveto.Services.Meeting;

/// <summary>
/// 阿里云 Qwen 实时语音识别（WebSocket 流式）。
/// </summary>
public sealed partial class ApiStreamingSpeechToText : IStreamingSpeechToText
{
    private readonly AppConfig _config;
    private readonly string _model;
    /// <summary>
    /// With FullMode Wait, TryWrite in Push returns false while 24 chunks are waiting, so such a
    /// chunk is not queued but is still counted in _pushed.
    /// </summary>
    private readonly Channel<byte[]> _queue = Channel.CreateBounded<byte[]>(
        new BoundedChannelOptions(24) { FullMode = BoundedChannelFullMode.Wait });
    private readonly object _gate = new();
    /// <summary>
    /// Interim text per sentence, keyed by begin time in ms; sorted keys make the join
    /// time-ordered, e.g. 0 → "你好" and 1200 → "今天" give "你好今天".
    /// </summary>
    private readonly SortedDictionary<int, string> _partial = new();

    private ClientWebSocket? _ws;
    private CancellationTokenSource? _cts;
    private Task? _sendTask;
    private Task? _receiveTask;
    /// <summary>
    /// 32 hex characters per StartAsync, sent in every command header and copied into each
    /// finalized segment.
    /// </summary>
    private string? _taskId;
    private DateTimeOffset _startedAt;
    private int _sentenceIndex;

    private long _pushed;
    private long _sent;
    private long _results;
    /// <summary>
    /// Set only once OpenAsync succeeds and cleared by the first StopAsync, so a second call, such
    /// as the one in DisposeAsync, returns at once.
    /// </summary>
    private volatile bool _started;

    public event Action<string>? PartialText;
    public event Action<TranscriptSegment>? SentenceFinalized;
    public event Action<Exception>? Error;

    public ApiStreamingSpeechToText(AppConfig config, string model = "")
    {
        _config = config;
        // 模型名为空或不是 realtime 系列时，用默认的实时模型——
        // 不从配置取，配置里可能残留着别的模型名。
        _model = string.IsNullOrWhiteSpace(model) ? Constants.QwenRealtimeModel : model;
        if (!_model.Contains("realtime", StringComparison.OrdinalIgnoreCase))
            _model = Constants.QwenRealtimeModel;
    }

    /// <summary>实时识别所需的设置是否齐全。</summary>
    public static bool IsConfigured =>
        !string.IsNullOrEmpty(App.Config?.ApiKey) && !string.IsNullOrEmpty(App.Config?.SpeechBaseUrl);

    /// <summary>连上识别服务、开始任务，然后起发送循环与接收循环。</summary>
    public async Task StartAsync(string language, CancellationToken cancellationToken = default)
    {
        // Cancelling either the caller's token or _cts stops both loops and any pending socket
        // call.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _taskId = Guid.NewGuid().ToString("N");
        _ws = new ClientWebSocket();
        // The service is told the audio is raw "pcm" at the meeting settings' sample rate, so
        // chunks given to Push are read in that format.
        await OpenAsync(_ws, _config, _model, _taskId, "pcm", MeetingSettings.Load(out _).SampleRate, language, _cts.Token);
        _started = true;
        _startedAt = DateTimeOffset.Now;
        // Both loops start without being awaited; StopAsync and DisposeAsync are what wait for
        // them.
        _sendTask = SendLoopAsync(_cts.Token);
        _receiveTask = ReceiveLoopAsync(_cts.Token);
        MeetingLog.W($"实时识别已开始 task={_taskId} model={_model}");
    }

    /// <summary>
    /// Closes the queue: the send loop sends what is left and finish-task, and the receive loop ends
    /// at task-finished, so the last sentences arrive before this returns.
    /// </summary>
    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        if (!_started) return;
        _started = false;
        // Completing the writer lets ReadAllAsync return the chunks still queued and then end,
        // which is what triggers finish-task.
        _queue.Writer.TryComplete();
        // A timeout is reported through Error instead of thrown; cancelling the given token still
        // throws to the caller.
        try { await _receiveTask!.WaitAsync(TimeSpan.FromSeconds(15), cancellationToken); }
        catch (TimeoutException ex) { RaiseError(ex); }
        MeetingLog.W($"实时识别结束 pushed={_pushed} sent={_sent} results={_results}");
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync();
        // Cancel after stopping so a send loop still blocked on the socket ends; the loop swallows
        // the cancellation, so awaiting it does not throw.
        _cts?.Cancel();
        if (_sendTask is not null) await _sendTask;
        _ws?.Dispose();
        _cts?.Dispose();
    }

    private async Task SendLoopAsync(CancellationToken ct)
    {
        try
        {
            await foreach (var pcm in _queue.Reader.ReadAllAsync(ct))
            {
                // Each chunk goes as one complete binary frame.
                await _ws!.SendAsync(pcm, WebSocketMessageType.Binary, true, ct);
                _sent++;
            }
            // Reached only when the queue completes normally; on cancellation finish-task is not
            // sent.
            await SendCommandAsync(_ws!, "finish-task", _taskId!, new { input = new { } }, ct);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { RaiseError(ex); }
    }

    private async Task ReceiveLoopAsync(CancellationToken ct)
    {
        try
        {
            // Ends on null (server closed) or task-finished; task-failed throws inside
            // ReceiveEventAsync and reaches Error; events other than result-generated are skipped.
            while (await ReceiveEventAsync(_ws!, ct) is { } e && e.Event != "task-finished")
            {
                if (e.Event != "result-generated") continue;
                _results++;
                HandleResult(e.Payload);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { RaiseError(ex); }
    }

    // ---------- 协议（Dashscope 实时语音识别 WebSocket）----------

    /// <summary>连接、发 run-task，等到 task-started 才返回（之后才可发音频）。</summary>
    internal static async Task OpenAsync(ClientWebSocket ws, AppConfig config, string model, string taskId,
        string format, int sampleRate, string language, CancellationToken ct)
    {
        // Request headers have to be set before ConnectAsync; the API key travels as a Bearer
        // token.
        ws.Options.SetRequestHeader("Authorization", $"Bearer {config.ApiKey}");
        ws.Options.CollectHttpResponseDetails = true;
        await ws.ConnectAsync(new Uri(config.SpeechBaseUrl), ct);
        await SendCommandAsync(ws, "run-task", taskId, new
        {
            task_group = "audio", task = "asr", function = "recognition", model,
            parameters = new { format, sample_rate = sampleRate, language_hints = new[] { language } },
            input = new { },
        }, ct);
        // The first event must be task-started; a closed connection yields null and the "连接已关闭"
        // text in the exception.
        var started = await ReceiveEventAsync(ws, ct);
        if (started?.Event != "task-started")
            throw new WebSocketException($"识别任务未开始: {started?.Event ?? "连接已关闭"}");
    }

    /// <summary>
    /// Sends {"header":{"action","task_id","streaming":"duplex"},"payload":…} as one text frame,
    /// with the anonymous-type property names used unchanged.
    /// </summary>
    internal static Task SendCommandAsync(ClientWebSocket ws, string action, string taskId, object payload, CancellationToken ct) =>
        ws.SendAsync(JsonSerializer.SerializeToUtf8Bytes(new { header = new { action, task_id = taskId, streaming = "duplex" }, payload }),
            WebSocketMessageType.Text, true, ct);

    /// <summary>One server event (its name and payload); null once the server closes; task-failed throws.</summary>
    internal static async Task<(string Event, JsonElement Payload)?> ReceiveEventAsync(ClientWebSocket ws, CancellationToken ct)
    {
        // Frames are read in 8 KB pieces and collected until EndOfMessage, so an event split
        // across frames is parsed whole.
        var buffer = new byte[8192];
        using var message = new System.IO.MemoryStream();
        ValueWebSocketReceiveResult r;
        do
        {
            r = await ws.ReceiveAsync(buffer.AsMemory(), ct);
            // A close frame returns null even when part of a message was already read.
            if (r.MessageType == WebSocketMessageType.Close) return null;
            message.Write(buffer, 0, r.Count);
        } while (!r.EndOfMessage);
        var root = JsonSerializer.Deserialize<JsonElement>(message.ToArray());
        var header = root.GetProperty("header");
        var name = header.GetProperty("event").GetString() ?? "";
        if (name == "task-failed") throw new WebSocketException($"识别任务失败: {header}");
        // A missing payload yields default(JsonElement), whose ValueKind is Undefined.
        return (name, root.TryGetProperty("payload", out var payload) ? payload : default);
    }

    public void Push(byte[] pcm)
    {
        _pushed++;
        _queue.Writer.TryWrite(pcm);
    }

    // ---------- 事件处理 ----------

    private void HandleResult(JsonElement root)
    {
        // 中间结果有时没有 text 字段，取不到时按空串处理。
        static string Text(JsonElement r) =>
            r.TryGetProperty("text", out var t) && t.ValueKind == JsonValueKind.String
                ? t.GetString() ?? "" : "";

        // Results without output.sentence change nothing and raise no event.
        if (!root.TryGetProperty("output", out var output)) return;
        if (!output.TryGetProperty("sentence", out var sentence)) return;

        // Times are ms from the task start and default to 0; e.g. begin_time 3500 gives a
        // Timestamp 3.5 s after _startedAt.
        var begin = sentence.TryGetProperty("begin_time", out var bt) ? bt.GetInt32() : 0;
        var end = sentence.TryGetProperty("end_time", out var et) ? et.GetInt32() : 0;
        var text = Text(sentence).Trim();

        // A missing sentence_end flag counts as an interim result.
        var isEnd = sentence.TryGetProperty("sentence_end", out var ep) && ep.GetBoolean();
        if (!isEnd)
        {
            // A later interim for the same begin time replaces the earlier text.
            lock (_gate) _partial[begin] = text;
            PartialText?.Invoke(string.Join("", _partial.Values));
            return;
        }

        // Dropping the finished sentence's interim entry means the PartialText raised below shows
        // only sentences still in progress.
        lock (_gate) _partial.Remove(begin);

        // Indexes run 0, 1, 2… in the order final results arrive.
        var idx = _sentenceIndex++;
        SentenceFinalized?.Invoke(new TranscriptSegment { TaskId = _taskId ?? "", Index = idx,
            BeginMs = begin, EndMs = end, Timestamp = _startedAt.AddMilliseconds(begin),
            Text = text });
        PartialText?.Invoke(string.Join("", _partial.Values));
    }

    private void RaiseError(Exception ex)
    {
        // Exceptions from Error handlers are swallowed so they cannot escape the loops.
        try { Error?.Invoke(ex); } catch { }
    }
}
/// <summary>转写文本拼接：清除跨句空格、说话人断行。</summary>
public static partial class TranscriptFormatter
{
    private static readonly Regex Spaces = new(@"\s+");
    /// <summary>
    /// Matches a leading label such as "Speaker 2:" or "说话人1：", ASCII or full-width colon,
    /// case-insensitive.
    /// </summary>
    private static readonly Regex Speaker = new(@"^(说话人|发言人|Speaker)\s*\d+\s*[:：]", RegexOptions.IgnoreCase);

    private static bool LooksLikeSpeakerText(string text) => Speaker.IsMatch(text);

    /// <summary>
    /// Whitespace runs collapse to one space; e.g. builder "你好 " plus "world" drops the trailing
    /// space and adds one, giving "你好 world", and speaker-labelled text always starts a new line,
    /// even in an empty builder.
    /// </summary>
    public static void Append(StringBuilder builder, string text)
    {
        var normalized = Spaces.Replace(text ?? "", " ").Trim();
        if (normalized.Length == 0) return;
        if (LooksLikeSpeakerText(normalized)) { builder.Append('\n'); builder.Append(normalized); return; }

        var hasSpace = builder.Length > 0 && builder[^1] == ' ';
        if (builder.Length == 0 || builder[^1] is '\n') { builder.Append(normalized); return; }
        if (hasSpace) builder.Remove(builder.Length - 1, 1);
        builder.Append(' ');
        builder.Append(normalized);
    }
}
