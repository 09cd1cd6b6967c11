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
    /// Capacity 24 with Wait mode: when the queue is full, TryWrite in Push returns false and the
    /// chunk is dropped rather than blocking the audio thread.
    /// </summary>
    private readonly Channel<byte[]> _queue = Channel.CreateBounded<byte[]>(
        new BoundedChannelOptions(24) { FullMode = BoundedChannelFullMode.Wait });
    private readonly object _gate = new();
    private readonly SortedDictionary<int, string> _partial = new();

    private ClientWebSocket? _ws;
    private CancellationTokenSource? _cts;
    private Task? _sendTask;
    private Task? _receiveTask;
    private string? _taskId;
    private int _sentenceIndex;

    private long _pushed;
    private long _sent;
    private long _results;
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

    /// <summary>
    /// Counts every chunk offered, including ones the full queue drops, so _pushed can exceed what
    /// was actually queued.
    /// </summary>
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

        if (!root.TryGetProperty("output", out var output)) return;
        if (!output.TryGetProperty("sentence", out var sentence)) return;

        var begin = sentence.TryGetProperty("begin_time", out var bt) ? bt.GetInt32() : 0;
        var end = sentence.TryGetProperty("end_time", out var et) ? et.GetInt32() : 0;
        var text = Text(sentence).Trim();

        // A missing is_sentence_end flag counts as an interim result.
        var isEnd = sentence.TryGetProperty("is_sentence_end", out var ep) && ep.GetBoolean();
        if (!isEnd)
        {
            // Interim results are keyed by begin time, so a later update for the same sentence
            // replaces the earlier text, and the display joins them in start-time order.
            lock (_gate) _partial[begin] = text;
            // The event is raised outside the lock while reading _partial, so handlers must not
            // assume the snapshot is consistent with concurrent updates.
            PartialText?.Invoke(string.Join("", _partial.Values));
            return;
        }

        // A finalized sentence drops its interim entry, so the remaining partial text only shows
        // sentences still in progress.
        lock (_gate) _partial.Remove(begin);

        // Indexes count finalized sentences from zero in arrival order, not by begin time.
        var idx = _sentenceIndex++;
        SentenceFinalized?.Invoke(new TranscriptSegment { TaskId = _taskId ?? "", Index = idx,
            BeginMs = begin, EndMs = end,
            Text = text });
        PartialText?.Invoke(string.Join("", _partial.Values));
    }

    private void RaiseError(Exception ex)
    {
        // Handler exceptions are swallowed so a faulty subscriber cannot break the receive loop.
        try { Error?.Invoke(ex); } catch { }
    }
}
/// <summary>转写文本拼接：清除跨句空格、说话人断行。</summary>
public static partial class TranscriptFormatter
{
    private static readonly Regex Spaces = new(@"\s+");

    public static void Append(StringBuilder builder, string text)
    {
        var normalized = Spaces.Replace(text ?? "", " ").Trim();
        if (normalized.Length == 0) return;
        // Speaker-labelled text always starts on a new line, even when the builder is empty.
        if (LooksLikeSpeakerText(normalized)) { builder.Append('\n'); builder.Append(normalized); return; }

        // Collapses any trailing space into exactly one separator, e.g. "foo " + "bar" gives "foo
        // bar", not "foo  bar".
        var hasSpace = builder.Length > 0 && builder[^1] == ' ';
        if (builder.Length == 0 || builder[^1] is '\n') { builder.Append(normalized); return; }
        if (hasSpace) builder.Remove(builder.Length - 1, 1);
        else builder.Append(' ');
        builder.Append(normalized);
    }
}
