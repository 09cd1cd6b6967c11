namespace Torveto.Services.Meeting;

/// <summary>
/// 按会议时长把一段 ASR 会话<b>轮换</b>成新的一段，对外呈现为一段
/// 不间断的 <see cref="IStreamingSpeechToText"/>。
/// </summary>
public sealed partial class RotatingStreamingSpeechToText : IStreamingSpeechToText, IAsyncDisposable
{
    private readonly AppConfig _config;
    private readonly string _model;
    private readonly TimeSpan _rotateAfter;

    /// <summary>
    /// This lock guards the pending queue, since Push may be called from a different thread than
    /// the one that drains it.
    /// </summary>
    private readonly object _gate = new();
    private readonly Queue<byte[]> _pending;
    private IStreamingSpeechToText? _inner;
    private CancellationTokenSource? _cts;
    private Task? _loop;
    private string _language = "";
    private string _lastFinal = "";
    private bool _started;
    private bool _rotating;

    /// <summary>增量转写，透传自当前会话。</summary>
    public event Action<string>? PartialText;

    /// <summary>一句话定稿，透传自当前会话。</summary>
    public event Action<TranscriptSegment>? SentenceFinalized;

    /// <summary>错误，透传自当前会话。</summary>
    public event Action<Exception>? Error;

    public RotatingStreamingSpeechToText(AppConfig config, string model = "", TimeSpan? rotateAfter = null)
    {
        _config = config;
        _model = model;
        _rotateAfter = rotateAfter ?? TimeSpan.FromMinutes(25);
        _pending = new Queue<byte[]>();
    }

    public async Task StartAsync(string language, CancellationToken cancellationToken = default)
    {
        _language = language;
        _inner = await StartInnerAsync(cancellationToken);
        _started = true;
        // The loop has its own token: stopping it must not cancel the inner session's finish-task.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _loop = LoopAsync(cancellationToken, _cts.Token);
    }

    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        if (!_started) return;
        _started = false;
        _cts!.Cancel();
        await _loop!;
        Drain();
        await _inner!.StopAsync(cancellationToken);
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync();
        if (_inner is not null) await _inner.DisposeAsync();
        _cts?.Dispose();
    }

    private async Task<IStreamingSpeechToText> StartInnerAsync(CancellationToken ct)
    {
        var inner = new ApiStreamingSpeechToText(_config, _model);
        inner.PartialText += OnInnerPartial;
        inner.SentenceFinalized += OnInnerSentence;
        inner.Error += OnInnerError;
        await inner.StartAsync(_language, ct);
        return inner;
    }

    /// <summary>Moves pending audio to the current session; only the loop and StopAsync call it.</summary>
    private void Drain()
    {
        while (true)
        {
            byte[] pcm;
            lock (_gate) { if (!_pending.TryDequeue(out pcm!)) return; }
            _inner!.Push(pcm);
        }
    }

    /// <summary>
    /// Every 100 ms hands pending audio on; after rotateAfter a new session is started and the old
    /// one stopped (its last sentences still arrive). Audio pushed meanwhile waits in the pending
    /// queue and goes to the new session.
    /// </summary>
    private async Task LoopAsync(CancellationToken sessionToken, CancellationToken ct)
    {
        var since = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            while (!ct.IsCancellationRequested)
            {
                Drain();
                if (since.Elapsed >= _rotateAfter)
                {
                    var old = _inner!;
                    _inner = await StartInnerAsync(sessionToken);
                    since.Restart();
                    MeetingLog.W("实时识别会话已轮换");
                    await old.StopAsync(sessionToken);
                    await old.DisposeAsync();
                }
                await Task.Delay(100, ct);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { OnInnerError(ex); }
    }

    public void Push(byte[] pcm)
    {
        // Push only enqueues under the lock and never touches the inner session, so pushing audio
        // does not depend on which session is current.
        lock (_gate) { _pending.Enqueue(pcm); }
    }

    /// <summary>
    /// Inner events are forwarded through these handlers so subscribers attach once to this wrapper
    /// and keep receiving events after sessions are replaced.
    /// </summary>
    private void OnInnerPartial(string text) => PartialText?.Invoke(text);

    private void OnInnerSentence(TranscriptSegment seg) => SentenceFinalized?.Invoke(seg);

    private void OnInnerError(Exception ex) => Error?.Invoke(ex);

    /// <summary>
    /// The set covers both full-width and ASCII punctuation, plus whitespace and quotes.
    /// </summary>
    private static readonly char[] BoundaryPunctuation =
        "。！？!?.，,,、~ \t\r\n\"'`（）()[]｛｝{}/".ToCharArray();
}
