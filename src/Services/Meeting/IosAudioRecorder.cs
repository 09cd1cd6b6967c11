using System.Buffers.Binary;
using AVFoundation;
using Foundation;

namespace Torveto.Services.Meeting;

/// <summary>
/// iOS Meeting Mode only. AVAudioRecorder with LinearPCM at the user's meeting
/// sample rate. The recorder's file is read incrementally and each segment's
/// WAV is built from the file's own PCM data + sample rate (so we don't depend
/// on AVAudioRecorder reporting sensible Settings back).
///
/// IMPORTANT: Console.WriteLine from a .NET thread inside an iOS app inside an
/// audio session does NOT appear in `idevicesyslog` — stdout/stderr are routed
/// elsewhere. Logs from this file go through MeetingLog instead, which lands in
/// the unified logging system and shows up under process "MinoDex".
/// </summary>
public sealed partial class IosAudioRecorder : IAudioRecorder, IDisposable, IStreamingAudioSource
{
    private readonly MeetingSettings _settings;
    private AVAudioRecorder? _recorder;

    private CancellationTokenSource? _cts;
    private Task? _pump;

    // Guards the byte buffer and the read offset.
    private readonly object _bufferLock = new();
    private readonly List<byte> _buffer = new();
    private int _segmentIndex;
    private DateTimeOffset _segmentStart;
    private volatile bool _isRecording;
    private string? _recordPath;

    // How far into the data chunk we've already turned into segments, plus
    // whether we've seen the "data" marker yet. The RIFF header AVAudioRecorder
    // writes up-front carries a 0x7FFFFFFF "unknown length" placeholder, so we
    // never trust its declared chunk size — see ReadNewPcm.
    private long _readOffset;
    private bool _headerParsed;
    private long _pcmChunks;
    private long _pcmBytes;
    private readonly List<byte> _dump = new();
    private readonly bool _dumpEnabled = true;

    public event EventHandler<AudioSegment>? SegmentReady;
    public event EventHandler<Exception>? RecordingError;

    public bool IsRecording => _isRecording;

    public event Action<byte[]>? PcmChunkReady;

    public IosAudioRecorder(MeetingSettings settings)
    {
        _settings = settings;
    }

    /// <summary>
    /// Opens the audio session for recording, starts AVAudioRecorder on a mono 16-bit LinearPCM
    /// WAV in the meeting temp folder and a pump that reads the file's new PCM every 200 ms.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken = default)
    {
        var rate = _settings.SampleRate;
        var session = AVAudioSession.SharedInstance();
        session.SetCategory(AVAudioSessionCategory.PlayAndRecord);
        session.SetActive(true, out _);
        _recordPath = Path.Combine(AppPaths.MeetingTempDirectory, $"meeting-{DateTime.Now:yyyyMMdd-HHmmss}.wav");
        var format = new AudioSettings
        {
            Format = AudioToolbox.AudioFormatType.LinearPCM, SampleRate = rate, NumberChannels = 1,
            LinearPcmBitDepth = 16, LinearPcmFloat = false, LinearPcmBigEndian = false,
        };
        _recorder = AVAudioRecorder.Create(NSUrl.FromFilename(_recordPath), format, out var error)
            ?? throw new InvalidOperationException($"录音器创建失败: {error}");
        if (!_recorder.PrepareToRecord() || !_recorder.Record())
            throw new InvalidOperationException("录音启动失败");
        MeetingLog.W($"recording started: {_recordPath} ({rate} Hz)");

        _readOffset = 0;
        _headerParsed = false;
        _segmentStart = DateTimeOffset.Now;
        _isRecording = true;
        _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var ct = _cts.Token;
        _pump = Task.Run(async () =>
        {
            while (!ct.IsCancellationRequested)
            {
                try { await Task.Delay(200, ct); } catch (OperationCanceledException) { break; }
                ReadNewPcm(rate);
            }
        });
        return Task.CompletedTask;
    }

    /// <summary>Stops the pump and the recorder, reads the last PCM and returns what no segment took.</summary>
    public async Task<AudioSegment> StopAsync()
    {
        var rate = _settings.SampleRate;
        _cts?.Cancel();
        if (_pump is not null) await _pump;
        _recorder?.Stop();
        ReadNewPcm(rate);
        byte[] rest;
        lock (_bufferLock)
        {
            rest = _buffer.ToArray();
            _buffer.Clear();
        }
        var wav = new byte[44 + rest.Length];
        WriteWav(wav, rest, rate);
        var tail = new AudioSegment
        {
            SegmentIndex = _segmentIndex++, StartTime = _segmentStart,
            DurationSeconds = rest.Length / (2.0 * rate), WavBytes = wav,
        };
        MeetingLog.W($"recording stopped: tail {rest.Length} bytes");
        Dispose();
        return tail;
    }

    /// <summary>Writes the canonical 44-byte header of mono 16-bit PCM at rate, then pcm, into wav.</summary>
    private static void WriteWav(byte[] wav, byte[] pcm, int rate)
    {
        var s = wav.AsSpan();
        "RIFF"u8.CopyTo(s);
        BinaryPrimitives.WriteInt32LittleEndian(s[4..], 36 + pcm.Length);
        "WAVEfmt "u8.CopyTo(s[8..]);
        BinaryPrimitives.WriteInt32LittleEndian(s[16..], 16);
        BinaryPrimitives.WriteInt16LittleEndian(s[20..], 1);
        BinaryPrimitives.WriteInt16LittleEndian(s[22..], 1);
        BinaryPrimitives.WriteInt32LittleEndian(s[24..], rate);
        BinaryPrimitives.WriteInt32LittleEndian(s[28..], rate * 2);
        BinaryPrimitives.WriteInt16LittleEndian(s[32..], 2);
        BinaryPrimitives.WriteInt16LittleEndian(s[34..], 16);
        "data"u8.CopyTo(s[36..]);
        BinaryPrimitives.WriteInt32LittleEndian(s[40..], pcm.Length);
        pcm.CopyTo(s[44..]);
    }

    /// <summary>
    /// Reads the whole recorder file on each call and forwards only the bytes past _readOffset.
    /// Errors are logged and swallowed, so one bad read doesn't stop later calls.
    /// </summary>
    private void ReadNewPcm(int rate)
    {
        try
        {
            string? path = _recordPath;
            if (path is null) return;
            var data = File.ReadAllBytes(path);

            // Until a "data" chunk is found, nothing is emitted and each call rescans the header
            // from the start.
            if (!_headerParsed)
            {
                // A WAV file starts with "RIFF", a 4-byte size and "WAVE", so the first chunk
                // header sits at byte 12.
                long scan = _readOffset > 0 ? _readOffset : 12;
                while (scan + 8 <= data.Length)
                {
                    string chunkId = System.Text.Encoding.ASCII.GetString(data, (int)scan, 4);
                    int chunkSize = BitConverter.ToInt32(data, (int)scan + 4);
                    if (chunkId == "data")
                    {
                        _readOffset = scan + 8;
                        _headerParsed = true;
                        MeetingLog.W($"segment {_segmentIndex}: dataOffset={_readOffset} (explicit found, chunkSize=0x{chunkSize:X8}, fileLen={data.Length})");
                        break;
                    }
                    // A negative size or one larger than the file means the header isn't fully
                    // written yet, so stop and retry on the next call.
                    if (chunkSize < 0 || chunkSize > data.Length) break;
                    scan += 8 + chunkSize;
                }
                if (!_headerParsed) return;
            }

            // AVAudioRecorder today writes the RIFF header with chunkSize=0x7FFFFFFF
            // ("unknown length") and then streams PCM to the end of the file. The
            // pump functions as the single provider here: everything from _readOffset
            // is the newest PCM, no matter how large the file declares itself to be.
            if (_readOffset >= data.Length) return;

            // For example, with _readOffset 4096 and a file of 36096 bytes, 32000 new bytes are
            // taken.
            var pcmCount = data.Length - _readOffset;
            var pcm = new byte[pcmCount];
            Array.Copy(data, _readOffset, pcm, 0, pcmCount);

            lock (_bufferLock)
            {
                // Set under the buffer lock so the offset and the buffered bytes advance together.
                _readOffset = data.Length;
                if (pcmCount > 0) LogPcm(pcm, (int)pcmCount);
            }

            PcmChunkReady?.Invoke(pcm);
            AppendPcm(pcm, (int)pcmCount, rate);
        }
        catch (Exception ex)
        {
            MeetingLog.W($"ReadNewPcm error: {ex.Message}");
        }
    }

    private void LogPcm(byte[] data, int count)
    {
        if (!_dumpEnabled) return;
        _pcmChunks++;
        _pcmBytes += count;
        var sum = 0L;
        for (int i = 0; i < count; i++) sum += data[i];
        MeetingLog.W($"PCM chunk #{_pcmChunks}: bytes={count}, totalSoFar={_pcmBytes}, sum={sum}");
    }

    /// <summary>
    /// Buffers PCM and emits one AudioSegment per full segment's worth of bytes. Nothing is
    /// buffered or emitted when SegmentDurationSeconds is zero or negative.
    /// </summary>
    private void AppendPcm(byte[] data, int count, int rate)
    {
        // The segment size in bytes is rate × seconds, e.g. 16000 × 30 = 480000. The minimum of 1
        // keeps GetRange and RemoveRange from seeing zero.
        int segmentBytes = Math.Max(1, rate * _settings.SegmentDurationSeconds);
        if (_settings.SegmentDurationSeconds > 0)
        {
            lock (_bufferLock)
            {
                _buffer.AddRange(data);
            }

            // Loops because a single large read can fill several segments. Any leftover bytes stay
            // buffered for the next call.
            while (true)
            {
                List<byte>? toEmit = null;
                AudioSegment? seg = null;
                int oversize = 0;

                lock (_bufferLock)
                {
                    if (_buffer.Count >= segmentBytes)
                    {
                        toEmit = new List<byte>(_buffer.GetRange(0, segmentBytes));
                        _buffer.RemoveRange(0, segmentBytes);
                        oversize = _buffer.Count;
                        _segmentIndex++;
                        // The index is taken before the event fires, so segments are numbered 0,
                        // 1, 2 in emission order.
                        seg = new AudioSegment { SegmentIndex = _segmentIndex - 1 };
                        seg.StartTime = _segmentStart;
                        seg.DurationSeconds = _settings.SegmentDurationSeconds;
                        // The next segment's start is the flush time, not the time its audio was
                        // captured.
                        _segmentStart = DateTimeOffset.Now;

                        MeetingLog.W($"Flushing segment #{_segmentIndex - 1} ({segmentBytes} bytes), remainingOversize={oversize}");
                    }
                }

                if (toEmit is null || seg is null) break;

                // The recorder reports LinearPCM at the rate we configured.
                // Snap the WAV header to exactly the audio length each segment
                // so the RIFF header data-chunk claim always matches the bytes
                // we ship upstream.
                var len = 44 + toEmit.Count;
                // 44 bytes is the canonical PCM WAV header that comes before the samples.
                var wav = new byte[len];
                WriteWav(wav, toEmit.ToArray(), rate);
                seg.WavBytes = wav;
                MeetingLog.W($"segment #{seg.SegmentIndex} finalized: data.Length={toEmit.Count}, WAV total {len} bytes, matches desiredBytes");
                // Raised outside the lock so handlers can't block or re-enter the buffer lock.
                SegmentReady?.Invoke(this, seg);
            }
        }
    }

    public void Dispose()
    {
        // Clear the flag and cancel the pump before stopping the recorder, so no new read starts
        // on a disposed recorder.
        _isRecording = false;
        _cts?.Cancel();
        // Stop may throw on an already stopped recorder. Disposal still has to go on to release
        // the session.
        try { _recorder?.Stop(); } catch { }
        _recorder?.Dispose();
        _recorder = null;

        // Always pair SetActive(true,...) with SetActive(false, ...) so the
        // shared audio session is released.
        MeetingLog.W("dispose: start");
        try
        {
            AVAudioSession.SharedInstance().SetActive(false, out var nErr);
            MeetingLog.W($"AVAudioSession.SetActive(false) returned, NSError? {(nErr?.ToString() ?? "null")}");
        }
        catch (Exception ex)
        {
            MeetingLog.W($"exception during SetActive(false): {ex.GetType().FullName}: {ex.Message}");
        }
        MeetingLog.W("dispose: end");
    }
}

/// <summary>会记日志。</summary>
internal static class MeetingLog
{
    public static void W(string message) => App.LogInfo($"[会记] {message}");
}
