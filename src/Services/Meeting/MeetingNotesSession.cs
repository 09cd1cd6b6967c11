/*
 * Records a meeting and turns its audio into a running transcript and a rolling summary. Two
 * intake paths feed one shared segment list. A streaming recogniser delivers finished sentences
 * through OnStreamingSentence. Recorder audio segments are queued by EnqueueAudio and drained one
 * at a time by a background worker through TranscribeAndStoreAsync, but they are ignored while
 * streaming is active. Both paths append to or merge into _transcriptSegments under
 * _transcribeLock, raise TranscriptUpdated, persist the text, and count new segments toward
 * MaybeSummarize. StartAsync must succeed before StopAsync does any work; StopAsync drains pending
 * audio, produces a final summary and returns the session to Idle.
 */
using System.Diagnostics;
using System.Linq;

namespace Torveto.Services.Meeting;

/// <summary>
/// 会议记录全流程编排器。
///
/// TUER 机制：
/// - Transcribe：每段音频 / 每句流式结果转写完成 → TranscriptUpdated
/// - Until：新增片段数 >= SegmentRounds(3) → 触发纪要
/// - Refresh：全文 + 旧纪要 → 调用 LLM 增量合并 → SummaryUpdated
///
/// 长期待命：AI 不可用时不阻塞录音，纪要失败只上报不中断。
/// </summary>
public class MeetingNotesSession : IAsyncDisposable
{
    private readonly MeetingSettings _settings;
    private readonly IAudioRecorder _recorder;
    private readonly ISpeechToTextService _stt;
    private readonly IMeetingSummarizer _summarizer;

    // 流式（实时）通道：麦克风 PCM → 讯飞 WebSocket → 流式 DTO（partial / sentence）
    private readonly IStreamingSpeechToText? _streaming;
    /// <summary>
    /// True only after the streaming recogniser has started. It decides whether recorder segments
    /// are ignored (true) or transcribed (false), and OnStreamingError clears it so segment
    /// transcription takes over. Callbacks on other threads read it, which is why it is volatile.
    /// </summary>
    private volatile bool _streamingActive;

    // 实时字幕日志计数（前 5 条 + 每 50 条记一条）
    private int _partialLogged = 0;

    /// <summary>
    /// Guards _segmentsSinceLastSummary, which both intake paths increment from different threads.
    /// </summary>
    private readonly object _summaryGate = new();
    /// <summary>
    /// A new source is linked to the caller's token on each start and is cancelled at the end of
    /// StopAsync.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// The queue worker that is currently running, or null once the queue is drained. It is set and
    /// cleared only under _queueLock, so at most one worker drains the queue.
    /// </summary>
    private Task? _processingTask;
    private readonly Queue<AudioSegment> _audioQueue = new();
    private readonly object _queueLock = new();

    /// <summary>
    /// A new segment's Index equals its position at the time it is added; merges replace the last
    /// element in place.
    /// </summary>
    private readonly List<TranscriptSegment> _transcriptSegments = new();
    /// <summary>
    /// Serialises every write to _transcriptSegments from the streaming callbacks and the segment
    /// worker, and the summary's read of it. The merge-into-last step reads and replaces the last element, and needs a single
    /// writer to do that.
    /// </summary>
    private readonly SemaphoreSlim _transcribeLock = new(1, 1);
    /// <summary>
    /// Lets only one summary call run at a time, so background refreshes and the final summary run
    /// in order and each builds on the _lastSummary written by the one before.
    /// </summary>
    private readonly SemaphoreSlim _summarizeLock = new(1, 1);
    private MeetingSummary? _lastSummary;
    /// <summary>
    /// Counts new (unmerged) segments since the last summary was triggered; merged fragments do not
    /// count.
    /// </summary>
    private int _segmentsSinceLastSummary;

    // 每凑齐多少个转写片段才触发一次纪要（增量更新）
    private const int SegmentRounds = 3;

    public DateTimeOffset SessionStart { get; private set; }
    public RecordingState State { get; private set; } = RecordingState.Idle;
    /// <summary>
    /// Segments are joined with no separator. SummarizeAsync takes _transcribeLock before reading
    /// this.
    /// </summary>
    public string FullTranscript =>
        string.Join("", _transcriptSegments.Select(s => s.Text));
    public MeetingSummary? LatestSummary => _lastSummary;

    public event EventHandler<TranscriptSegment>? TranscriptUpdated;
    public event EventHandler<MeetingSummary>? SummaryUpdated;
    public event EventHandler<Exception>? Error;
    // 实时字幕：流式 partial 文本（给 UI 显示正在说的话）
    public event EventHandler<string>? LiveTranscriptUpdated;

    /// <summary>
    /// Uses the shared App.Recorder, an API-based transcriber when none is passed, and a
    /// MeetingSummarizer over the given AiService. Whether streaming is used is left to the
    /// settings check in the other constructor.
    /// </summary>
    public MeetingNotesSession(
        MeetingSettings settings,
        AiService ai,
        ISpeechToTextService? stt = null)
        : this(settings,
               App.Recorder, // 静态属性：通用 IAudioRecorder
               stt ?? new ApiSpeechToTextService(ai.Config),
               new MeetingSummarizer(ai)) { }

    public MeetingNotesSession(
        MeetingSettings settings,
        IAudioRecorder recorder,
        ISpeechToTextService speechToText,
        IMeetingSummarizer summarizer,
        IStreamingSpeechToText? streaming = null)
    {
        _settings   = settings;
        _recorder   = recorder;
        _stt        = speechToText;
        _summarizer = summarizer;
        // 流式通道：开启 + 工厂可用时才创建
        _streaming  = streaming ?? (settings.UseStreaming && ApiStreamingSpeechToText.IsConfigured
            ? App.MakeStreamingStt() : null);

        // Set once per session object and passed with every persisted transcript line to group
        // them under this meeting.
        SessionStart = DateTimeOffset.Now;
        // Recorder segments are subscribed for the whole lifetime of the object and are filtered
        // later by _streamingActive.
        _recorder.SegmentReady += OnSegmentReady;
        if (_streaming != null)
        {
            _streaming.PartialText       += OnStreamingPartial;
            _streaming.SentenceFinalized += OnStreamingSentence;
            _streaming.Error             += OnStreamingError;
        }
    }

    #region 进入 / 退出

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // Only an Idle session can start; Preparing or Recording throws.
        if (State != RecordingState.Idle)
            throw new InvalidOperationException($"当前状态 {State}，无法重复启动");

        _cts?.Dispose();
        _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        State = RecordingState.Preparing;

        // 优先流式（实时字幕）：启动讯飞 WebSocket，把麦克风 PCM 实时喂过去。
        // 录音器不支持 PCM 回调 / 连接失败 → 回退分段转写。
        if (_streaming != null && _recorder is IStreamingAudioSource pcmSource)
        {
            // If the streaming recogniser fails to start, the PCM handler is removed and streaming
            // is marked inactive, so recorder segments carry the transcription instead.
            try
            {
                // PCM 回调先挂上
                pcmSource.PcmChunkReady += OnPcmChunk;
                // 启动实时流式 WebSocket
                await _streaming.StartAsync(_settings.Language, _cts.Token);
                // Set only after the recogniser has connected; from here on, recorder segments are
                // skipped.
                _streamingActive = true;
            }
            catch (Exception ex)
            {
                pcmSource.PcmChunkReady -= OnPcmChunk;
                OnStreamingError(ex);
            }
        }

        // 音频录制：每录满 SegmentDurationSeconds 秒 OnSegmentReady 收到一段；
        // 流式模式下若讯飞没连上，仍用分段音频兜底。
        try
        {
            // If this throws, the catch below undoes the PCM hook and the streaming start before
            // rethrowing to the caller.
            await _recorder.StartAsync(_cts.Token);
        }
        catch
        {
            // A recorder that cannot start leaves the session idle, with the stream closed, so it
            // can be started again.
            if (_recorder is IStreamingAudioSource source) source.PcmChunkReady -= OnPcmChunk;
            if (_streamingActive) { _streamingActive = false; await _streaming!.StopAsync(); }
            State = RecordingState.Idle;
            throw;
        }
        State = RecordingState.Recording;
    }

    public async Task<MeetingSummary?> StopAsync()
    {
        // A session that never started, or that has already stopped, just returns the last
        // summary.
        if (State == RecordingState.Idle) return _lastSummary;

        // 先停录音：最后一段不满时长的尾音也要转写
        var tail = await _recorder.StopAsync();
        // 流式收尾：最后几句经 SentenceFinalized 进字幕，再出最终纪要
        if (_streamingActive) await _streaming!.StopAsync();
        // The final partial segment is transcribed only when streaming is not running, because
        // streaming has already covered that audio.
        if (tail != null && !_streamingActive)
            EnqueueAudio(tail);

        // 等队列里的音频都转写完，再出最终纪要
        if (_processingTask is { } pending)
            await pending;

        // From here on, partial text is ignored, and any late recorder segment would be queued
        // rather than skipped.
        _streamingActive = false;

        MeetingSummary? summary = null;
        try
        {
            // The token is still live here because it is only cancelled in the finally block
            // below.
            summary = await SummarizeAsync(_cts?.Token ?? CancellationToken.None, isFinal: true);
        }
        catch (Exception ex)
        {
            // Failures are reported through Error instead of being thrown, and the caller gets the
            // last good summary.
            Error?.Invoke(this, new Exception("最终纪要生成失败", ex));
        }
        finally
        {
            // Cancelling ends any background refresh or queue worker that is still waiting on this
            // token.
            _cts?.Cancel();
            State = RecordingState.Idle;
        }

        return summary ?? _lastSummary;
    }

    #endregion

    #region 队列处理

    private void OnSegmentReady(object? sender, AudioSegment segment)
    {
        // 流式正在出字幕时分段音频不再重复转写；流式断开后由分段兜底
        if (_streamingActive) return;
        EnqueueAudio(segment);
    }

    private void OnPcmChunk(byte[] pcm)
    {
        // 把麦克风 PCM 实时喂给讯飞流式转写
        _streaming?.Push(pcm);
    }

    private void OnStreamingPartial(string text)
    {
        // Partial text that arrives after a stream error or after stop is not shown.
        if (!_streamingActive) return;

        // 实时字幕日志：前 5 条 + 每 50 条记一条
        if (Interlocked.Increment(ref _partialLogged) <= 5 || _partialLogged % 50 == 0)
            Debug.WriteLine($"[会记] PartialReceived: {text}");

        // 实时字幕 → UI 字幕区
        LiveTranscriptUpdated?.Invoke(this, text);
    }

    /// <summary>
    /// 句子完成 → 去重 / 合并 → 入字幕 → 持久化 → 触发纪要。
    /// </summary>
    private void OnStreamingSentence(TranscriptSegment segment)
    {
        Debug.WriteLine($"[会记] SentenceReceived: {segment.Text}");

        // 跳过空文本
        if (string.IsNullOrWhiteSpace(segment.Text))
            return;

        TranscriptSegment seg;
        // A blocking wait because this callback is synchronous; it waits while a recorder segment
        // is being transcribed.
        _transcribeLock.Wait();
        try
        {
            // Example: with last "hello world", a new "hello" is dropped as a repeat, while "hello
            // there" is kept.
            var last = _transcriptSegments.LastOrDefault();

            // 前缀重复检测：新文本是上一句的子集 → 跳过
            if (last != null
                && segment.Text.Length <= last.Text.Length
                && last.Text.StartsWith(segment.Text))
            {
                Debug.WriteLine($"[会记] 跳过重复句子: {segment.Text}");
                return;
            }

            // 把短句合并：小于 5 个字符且上一句存在时，合并到上一句末尾
            if (segment.Text.Length < 5 && last != null)
            {
                // Example: with last "We agreed" and a new "ok" (2 characters, below 5), the last
                // line becomes "We agreedok" and keeps its Index. Only the fragment is persisted,
                // and the summary counter does not move.
                var merged = last with { Text = last.Text + segment.Text };
                _transcriptSegments[^1] = merged;
                TranscriptUpdated?.Invoke(this, merged);
                App.Memory.AppendTranscriptSegment(
                    SessionStart, segment.Text, segment.Timestamp.ToUnixTimeSeconds());
                return;
            }

            // The recogniser's Index is replaced so that indexes follow this list's order.
            seg = segment with { Index = _transcriptSegments.Count };
            _transcriptSegments.Add(seg);
        }
        finally
        {
            _transcribeLock.Release();
        }

        // Listeners and persistence run after the lock is released, so handlers do not hold up the
        // other path.
        TranscriptUpdated?.Invoke(this, seg);

        // 持久化字幕（会复盘加载完整字幕）
        App.Memory.AppendTranscriptSegment(
            SessionStart, seg.Text, seg.Timestamp.ToUnixTimeSeconds());

        Debug.WriteLine($"[会记] 添加字幕成功: {seg.Text}");

        MaybeSummarize();
    }

    private void OnStreamingError(Exception ex)
    {
        Debug.WriteLine($"[会记] StreamingError: {ex.GetType().Name} {ex.Message}");
        // 流式断开 → 分段音频接手
        _streamingActive = false;
    }

    /// <summary>新增片段数凑齐 SegmentRounds 就触发纪要（增量更新）</summary>
    private void MaybeSummarize()
    {
        lock (_summaryGate)
        {
            // Example: the first two calls take the counter to 1 and 2 and return; the third
            // reaches 3, resets it to 0 and starts a refresh.
            if (++_segmentsSinceLastSummary < SegmentRounds)
                return;
            _segmentsSinceLastSummary = 0;
        }

        // Not awaited; RefreshSummaryAsync catches and reports its own failures.
        _ = RefreshSummaryAsync();
    }

    private void EnqueueAudio(AudioSegment segment)
    {
        lock (_queueLock)
        {
            _audioQueue.Enqueue(segment);
            // The worker clears _processingTask under this same lock when it finds the queue
            // empty, so an item enqueued as the worker is exiting still gets a new worker.
            if (_processingTask is null || _processingTask.IsCompleted)
                _processingTask = Task.Run(() => ProcessAudioQueueAsync(_cts?.Token ?? CancellationToken.None));
        }
    }

    private async Task ProcessAudioQueueAsync(CancellationToken ct)
    {
        // On cancellation, any segments still queued are left untranscribed.
        while (!ct.IsCancellationRequested)
        {
            AudioSegment? segment;
            lock (_queueLock)
            {
                if (_audioQueue.Count == 0)
                {
                    _processingTask = null;
                    return;
                }
                segment = _audioQueue.Dequeue();
            }

            try
            {
                await TranscribeAndStoreAsync(segment, ct);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                // A failed segment is reported and skipped; the worker moves on to the next one.
                Error?.Invoke(this, new Exception("片段处理失败", ex));
            }
        }
    }

    /// <summary>
    /// 一段音频的完整处理链路（与流式句子对称，两条通道都写日志 / 持久化 / 触发纪要）。
    /// </summary>
    private async Task<TranscriptSegment?> TranscribeAndStoreAsync(AudioSegment segment, CancellationToken ct)
    {
        // The lock is held across the whole speech-to-text call, so streaming sentences and
        // summary reads wait until this segment is stored.
        await _transcribeLock.WaitAsync(ct);
        try
        {
            var sw = Stopwatch.StartNew();
            var text = await _stt.TranscribeAsync(segment.WavBytes, _settings.Language, ct);
            Debug.WriteLine($"[会记] 转写耗时 {sw.ElapsedMilliseconds}ms");
            if (string.IsNullOrWhiteSpace(text))
                return null;

            var last = _transcriptSegments.LastOrDefault();

            // 把很短的句子合并（避免一长串 3-4 字的碎片）
            if (text.Length < 5 && last != null)
            {
                var merged = last with { Text = last.Text + text };
                _transcriptSegments[^1] = merged;
                TranscriptUpdated?.Invoke(this, merged);
                App.Memory.AppendTranscriptSegment(
                    SessionStart, text, segment.StartTime.ToUnixTimeSeconds());
                return merged;
            }

            // Start and end times come from the recorded audio segment, not from the moment
            // transcription finished.
            var seg = new TranscriptSegment(_transcriptSegments.Count, segment.StartTime, segment.EndTime, text);
            _transcriptSegments.Add(seg);

            Debug.WriteLine($"[会记] TranscriptUpdated 触发  sender={this.GetType().Name} text={text}");
            TranscriptUpdated?.Invoke(this, seg);

            Debug.WriteLine($"[会记] 添加字幕成功: {text}");
            Debug.WriteLine($"[会记] 准备持久化会议记忆: SessionStart={SessionStart}, Text={text}, Timestamp={segment.StartTime}");

            App.Memory.AppendTranscriptSegment(
                SessionStart, text, segment.StartTime.ToUnixTimeSeconds());

            Debug.WriteLine($"[会记] 持久化成功: {text}（用于会议记忆）");

            MaybeSummarize();
            return seg;
        }
        finally
        {
            _transcribeLock.Release();
        }
    }

    #endregion

    #region 纪要整理

    // 后台纪要刷新：失败不阻断录音——长期待命
    private async Task RefreshSummaryAsync()
    {
        try
        {
            // Background refresh: cancellation is silent, and other failures go to Error without
            // stopping recording.
            await SummarizeAsync(_cts?.Token ?? CancellationToken.None, isFinal: false);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            Debug.WriteLine($"[会记] 纪要刷新失败（非阻断）: {ex.Message}");
            Error?.Invoke(this, new Exception("纪要刷新失败", ex));
        }
    }

    // 用全文 + 旧纪要让 LLM 增量更新
    private async Task<MeetingSummary?> SummarizeAsync(CancellationToken ct, bool isFinal)
    {
        await _summarizeLock.WaitAsync(ct);
        try
        {
            // Read under the transcribe lock, since sentences are added on other threads.
            string transcript;
            // Locks are always taken in this order, summary lock then transcript lock, and the
            // transcript lock is released before the slow LLM call.
            await _transcribeLock.WaitAsync(ct);
            try { transcript = FullTranscript; }
            finally { _transcribeLock.Release(); }
            // With nothing transcribed yet, the summarizer is not called.
            if (string.IsNullOrWhiteSpace(transcript))
                return _lastSummary;

            // The previous raw summary is passed so the model can update it instead of starting
            // over.
            var raw = await _summarizer.GetRawAsync(transcript, _lastSummary?.RawText, ct);
            // An empty reply keeps the previous summary and raises no event.
            if (string.IsNullOrWhiteSpace(raw))
                return _lastSummary;

            _lastSummary = MeetingSummary.Parse(raw);

            Debug.WriteLine($"[会记] 纪要生成完成 final={isFinal} 字数={transcript.Length}");
            SummaryUpdated?.Invoke(this, _lastSummary);
            return _lastSummary;
        }
        finally
        {
            _summarizeLock.Release();
        }
    }

    #endregion

    public async ValueTask DisposeAsync()
    {
        // Stops first (this does nothing when idle), then removes the handlers and releases
        // resources so no segment arrives after disposal.
        await StopAsync();
        _recorder.SegmentReady -= OnSegmentReady;
        if (_streaming != null)
            await _streaming.DisposeAsync();
        lock (_queueLock)
            _audioQueue.Clear();
        _cts?.Dispose();
    }
}
