using System.Runtime.CompilerServices;

namespace Torveto.Services.Meeting;

/// <summary>
/// 按会议时长把一段 ASR 会话<b>轮换</b>成新的一段，对外呈现为一段
/// 不间断的 <see cref="IStreamingSpeechToText"/>。
/// </summary>
public sealed partial class RotatingStreamingSpeechToText : IStreamingSpeechToText, IAsyncDisposable
{
    private readonly AppConfig _config;
    private readonly string _model;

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

    [MethodImpl(MethodImplOptions.NoInlining)]
    public RotatingStreamingSpeechToText(AppConfig config, string model = "", TimeSpan? rotateAfter = null)
    {
        _config = config;
        _model = model;
        _pending = new Queue<byte[]>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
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
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnInnerPartial(string text) => PartialText?.Invoke(text);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnInnerSentence(TranscriptSegment seg) => SentenceFinalized?.Invoke(seg);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnInnerError(Exception ex) => Error?.Invoke(ex);

    /// <summary>
    /// The set covers both full-width and ASCII punctuation, plus whitespace and quotes.
    /// </summary>
    private static readonly char[] BoundaryPunctuation =
        "。！？!?.，,,、~ \t\r\n\"'`（）()[]｛｝{}/".ToCharArray();
}
