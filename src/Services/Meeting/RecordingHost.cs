using System.Collections.Concurrent;
using System.Text;

namespace Torveto.Services.Meeting;

/// <summary>
/// 录音管道宿主：接收前端录音栏的命令，驱动 MeetingNotesSession，
/// 再把状态 / 数据打包成 JSON 字符串推给前端（window.reply(msgStr)）。
///
/// 前端契约（errorMessage 为纯字符串）：
///   推送:  {type:"meeting-status", kind, elapsed, ...}
///   命令:  'start-recording' / 'stop-recording'
/// </summary>
public sealed partial class RecordingHost : IAsyncDisposable
{
    private readonly Action<string> _pushJson;     // 推到 JS：window.reply(json)
    private MeetingNotesSession? _session;
    private DateTimeOffset _startedAt;
    private bool _busy;
    private readonly StringBuilder _transcript = new();
    private int _lastLineStart;
    private volatile string _live = "";
    /// <summary>
    /// 0 means no push is pending and 1 means one is already queued on the main thread. Events
    /// arriving in between are covered by that pending push, because Push reads the latest fields
    /// when it runs.
    /// </summary>
    private int _pushGate;
    private string? _summary;
    private string? _status;
    private string? _saved;      // 转写已落盘，供 JS 复盘
    private string? _error;
    private int _segments;
    private static readonly System.Text.Json.JsonSerializerOptions JsonOpts =
        new() { DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull };

    public RecordingHost(Action<string> pushJson) => _pushJson = pushJson;

    public bool IsRecording => _session?.State == RecordingState.Recording;

    /// <summary>麦克风尚未授权时为 true：宿主拿到授权后会再发一次开始。</summary>
    public bool RecordingPermissionPending =>
        AVFoundation.AVAudioSession.SharedInstance().RecordPermission != AVFoundation.AVAudioSessionRecordPermission.Granted;

    /// <summary>页面消息入口：host:recording-start / host:recording-stop 转成录音命令。</summary>
    public void Handle(string type, string json, Action<string, object> post)
    {
        switch (type)
        {
            // 未授权时不开始：宿主先请求麦克风权限，拿到授权后再发一次开始。
            case "host:recording-start": if (!RecordingPermissionPending) HandleCommand("start-recording"); break;
            case "host:recording-stop": HandleCommand("stop-recording"); break;
        }
    }

    /// <summary>处理一条来自前端录音栏的命令（start-recording / stop-recording）。</summary>
    public void HandleCommand(string type)
    {
        switch (type)
        {
            case "start-recording": _ = StartAsync(); break;
            case "stop-recording": _ = StopAsync(); break;
        }
    }

    // TUER 事件：转写句子 / 纪要更新
    private void OnTranscript(object? sender, TranscriptSegment seg)
    {
        // Events arrive on the transcription threads while Push reads on the main thread.
        lock (_transcript)
        {
            // A merge keeps the last index and replaces that segment's line instead of adding one.
            if (seg.Index < _segments) _transcript.Length = _lastLineStart;
            _lastLineStart = _transcript.Length;
            _transcript.AppendLine($"[{seg.Timestamp:mm:ss}] {seg.Text}");
            // Streaming merges keep the last index, so the count shows segments rather than events.
            _segments = seg.Index + 1;
        }
        PushThrottled();
    }

    // 实时字幕：流式 partial → 字幕区。
    // 高频事件 → 送上主线程再构 JSON 推送，且用门控限制并发推送不打爆 bridge。
    private void OnLiveTranscript(object? sender, string text)
    {
        _live = text;
        PushThrottled();
    }

    private void PushThrottled()
    {
        // Exchange takes the gate atomically, so only one caller per pending push posts to the
        // main thread.
        if (Interlocked.Exchange(ref _pushGate, 1) != 0) return;
        // 后台线程直接 evaluateJavaScript 可能被 macOS/WebKit 静默丢弃 → 先送主线程再构 JSON 推送
        MainActor.Post(() => { try { Push(); } finally { Interlocked.Exchange(ref _pushGate, 0); } });
    }

    // 纪要更新（增量刷新）
    private void OnSummary(object? sender, MeetingSummary summary)
    {
        // Each refresh is a full summary of the meeting so far, so it replaces the earlier one.
        _summary = summary.ActionItemsText;
        Push();
    }

    private void OnError(object? sender, Exception ex)
    {
        _error = ex.Message;
        Push();
    }

    private string TranscriptText { get { lock (_transcript) return _transcript.ToString(); } }

    /// <summary>
    /// Null fields are omitted by JsonOpts, so the front end sees summaryText, statusMessage,
    /// savedPath and errorMessage only once they have been set.
    /// </summary>
    private void Push() => _pushJson(System.Text.Json.JsonSerializer.Serialize(new
    {
        type = "meeting-status",
        kind = _session?.State.ToString().ToLowerInvariant() ?? "ready",
        elapsed = _session is null ? 0 : (int)(DateTimeOffset.Now - _startedAt).TotalSeconds,

        transcript = TranscriptText,
        liveText = _live,
        summaryText = _summary,
        statusMessage = _status,
        savedPath = _saved,
        errorMessage = _error,
        segments = _segments,
    }, JsonOpts));

    // ====================== 会记会话启停 ======================

    /// <summary>开始会记：录音 → ASR(STT) → LLM 纪要。</summary>
    private async Task StartAsync()
    {
        if (IsRecording || _busy) return;
        _busy = true;
        // 每场会记从空白开始：上一场的转写、纪要、落盘位置、状态和错误不带进来。
        _transcript.Clear(); _live = ""; _summary = _status = _saved = _error = null; _segments = 0;
        // Set before the session starts so elapsed time and the saved StartTime share one origin.
        _startedAt = DateTimeOffset.Now; // 在启动前定下开始时间，落盘时用作会议起点
        Push(); // 先把当前状态推到界面
        MeetingNotesSession? session = null;
        try
        {
            session = new MeetingNotesSession(App.Memory.Meeting, App.Ai);
            session.TranscriptUpdated  += (s, t) => OnTranscript(s!, t);
            session.LiveTranscriptUpdated += (s, t) => OnLiveTranscript(s!, t);
            session.SummaryUpdated     += (s, m) => OnSummary(s!, m);
            session.Error              += (s, ex) => OnError(s!, ex);

            // Stored before StartAsync so StopAsync can reach the session while it is still
            // starting. _busy still blocks a stop during that window.
            _session = session;
            await session.StartAsync(default);
            Push();
        }
        catch (Exception ex)
        {
            _error = ex.Message;
            // A session that failed to start is released, so a later start begins a fresh one.
            if (session is not null) { _session = null; await session.DisposeAsync(); }
            Push();
        }
        finally { _busy = false; }
    }

    /// <summary>停止会记：finalize 纪要 → 落盘 → 推回界面。</summary>
    private async Task StopAsync()
    {
        // A stop that arrives while a start or another stop is running is ignored, not queued.
        if (_session is not { } session || _busy) return;
        _busy = true;
        try
        {
            var summary = await session.StopAsync(); // 等待最终纪要

            _saved = App.Memory.SaveMeeting(new Torveto.Services.Memory.SavedMeeting
            {
                StartTime = _startedAt,
                EndTime = DateTimeOffset.Now,
                Summary = summary,
                RawTranscript = TranscriptText,
            });

            _status = $"会复盘已保存 {_saved},可在「会记列表」查看";
            // Only cleared on success. On failure _session is kept, though the finally block still
            // disposes it.
            _session = null;
            Push(); // 把最终纪要 / 落盘路径推回界面
        }
        catch (Exception ex) { _error = ex.Message; Push(); }
        finally
        {
            // Runs on every path, so the recorder handler is detached even when saving fails.
            // StopAsync inside DisposeAsync returns early because the state is already Idle.
            await session.DisposeAsync();
            _busy = false;
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (_session != null)
            await _session.DisposeAsync();
        _session = null;
    }
}
