// Stand-in for the iOS SDK (AVFoundation): not Apple's code; only the members this app calls.
using System.Buffers.Binary;
using System.Diagnostics;
using AudioToolbox;
using Foundation;
using ObjCRuntime;

namespace AVFoundation;

/// <summary>
/// Records 16-bit PCM into a WAV file the way iOS writes one while recording: a 44-byte header whose RIFF
/// and data sizes read 0x7FFFFFFF ("unknown"), then samples appended as real time passes. The sound
/// comes from a stand-in microphone: the WAV file named by IOS_STUB_MIC_WAV, else silence.
/// </summary>
public class AVAudioRecorder : NSObject
{
    private const int HeaderSize = 44;
    private readonly object _io = new();
    private readonly string _path;
    private readonly int _rate;
    private readonly int _channels;
    private readonly Stopwatch _clock = new();
    private Timer? _pump;
    private MicSource? _mic;
    private long _framesWritten;
    private bool _prepared;
    private float _averageDb = -160;
    private float _peakDb = -160;

    private AVAudioRecorder(NSUrl url, string path, int rate, int channels)
    {
        Url = url;
        _path = path;
        _rate = rate;
        _channels = channels;
    }

    /// <summary>A recorder for a file URL; fails (null and an error) when the URL's folder does not exist.</summary>
    public static AVAudioRecorder? Create(NSUrl url, AudioSettings settings, out NSError? error)
    {
        error = null;
        var path = url.Scheme == "file" ? url.Path : null;
        if (path is null)
        {
            error = NSError.Make("NSOSStatusErrorDomain", -50, $"not a file URL: {url.AbsoluteString}");
            return null;
        }
        var dir = Path.GetDirectoryName(path);
        if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
        {
            error = NSError.Make("NSOSStatusErrorDomain", 2003334207, $"folder does not exist: {dir}");
            return null;
        }
        if (settings.Format is { } f && f != AudioFormatType.LinearPCM
            || settings.LinearPcmFloat == true || settings.LinearPcmBitDepth is { } bits && bits != 16)
            Console.Error.WriteLine("[ios] note: the stand-in recorder always writes 16-bit integer PCM");
        var rate = (int)Math.Round(settings.SampleRate ?? 44100f);
        var channels = Math.Clamp(settings.NumberChannels ?? 1, 1, 8);
        return new AVAudioRecorder(url, path, rate > 0 ? rate : 44100, channels);
    }

    public NSUrl Url { get; }

    public bool Recording { get; private set; }

    /// <summary>Seconds recorded so far (0 when not recording).</summary>
    public double CurrentTime
    {
        get
        {
            lock (_io) return Recording ? (double)_framesWritten / _rate : 0;
        }
    }

    public bool MeteringEnabled { get; set; }

    /// <summary>Creates the file with its header (an existing file is replaced).</summary>
    public bool PrepareToRecord()
    {
        lock (_io)
        {
            if (Recording) return true;
            try
            {
                File.WriteAllBytes(_path, Header(0x7FFFFFFF, 0x7FFFFFFF));
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"[ios] recorder cannot create {_path}: {ex.Message}");
                return false;
            }
            _framesWritten = 0;
            _prepared = true;
            return true;
        }
    }

    /// <summary>Starts appending microphone audio to the file; false when the session cannot record.</summary>
    public bool Record()
    {
        var session = AVAudioSession.SharedInstance();
        if (session.Category is not (AVAudioSessionCategory.Record or AVAudioSessionCategory.PlayAndRecord))
        {
            Host.Say($"recording refused: the audio session category is {session.Category}, which cannot record");
            return false;
        }
        var granted = session.MicrophoneGranted;
        lock (_io)
        {
            if (Recording) return true;
            if (!_prepared && !PrepareToRecord()) return false;
            _prepared = false;
            _mic = MicSource.Open(_rate, _channels, granted, out var source);
            Recording = true;
            _clock.Restart();
            _pump = new Timer(_ => Pump(), null, TimeSpan.FromMilliseconds(100), TimeSpan.FromMilliseconds(100));
            Host.Say($"recording started: {_path} ({_rate} Hz, {_channels} ch; microphone: {source})");
            return true;
        }
    }

    /// <summary>Stops appending; the header then states the real sizes.</summary>
    public void Stop()
    {
        lock (_io)
        {
            if (!Recording) return;
            Pump();
            Recording = false;
            _pump?.Dispose();
            _pump = null;
            _mic?.Dispose();
            _mic = null;
            try
            {
                var dataBytes = _framesWritten * _channels * 2;
                using var fs = new FileStream(_path, FileMode.Open, FileAccess.Write, FileShare.ReadWrite);
                fs.Write(Header((uint)Math.Min(uint.MaxValue, dataBytes + 36), (uint)Math.Min(uint.MaxValue, dataBytes)));
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"[ios] recorder cannot finish {_path}: {ex.Message}");
            }
            Host.Say($"recording stopped: {_path} ({(double)_framesWritten / _rate:0.0} s)");
        }
    }

    public void UpdateMeters()
    {
    }

    /// <summary>Average level of the latest audio, in dBFS (-160 when metering is off).</summary>
    public float AveragePower(nuint channelNumber)
    {
        lock (_io) return MeteringEnabled ? _averageDb : -160;
    }

    /// <summary>Peak level of the latest audio, in dBFS (-160 when metering is off).</summary>
    public float PeakPower(nuint channelNumber)
    {
        lock (_io) return MeteringEnabled ? _peakDb : -160;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) Stop();
        base.Dispose(disposing);
    }

    /// <summary>Appends the audio due since the last call, so the file grows in real time.</summary>
    private void Pump()
    {
        if (!Monitor.TryEnter(_io)) return;
        try
        {
            if (!Recording || _mic is null) return;
            var due = (long)(_clock.Elapsed.TotalSeconds * _rate) - _framesWritten;
            if (due <= 0) return;
            var samples = new short[due * _channels];
            _mic.Read(samples, due);
            var bytes = new byte[samples.Length * 2];
            for (int i = 0; i < samples.Length; i++)
                BinaryPrimitives.WriteInt16LittleEndian(bytes.AsSpan(i * 2), samples[i]);
            using (var fs = new FileStream(_path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                fs.Write(bytes);
            _framesWritten += due;
            Meter(samples);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[ios] recorder write failed: {ex.Message}");
        }
        finally
        {
            Monitor.Exit(_io);
        }
    }

    private void Meter(short[] samples)
    {
        double sum = 0, peak = 0;
        foreach (var s in samples)
        {
            var v = Math.Abs(s / 32768.0);
            sum += v * v;
            if (v > peak) peak = v;
        }
        var rms = samples.Length > 0 ? Math.Sqrt(sum / samples.Length) : 0;
        _averageDb = rms > 0 ? (float)Math.Max(-160, 20 * Math.Log10(rms)) : -160;
        _peakDb = peak > 0 ? (float)Math.Max(-160, 20 * Math.Log10(peak)) : -160;
    }

    private byte[] Header(uint riffSize, uint dataSize)
    {
        var h = new byte[HeaderSize];
        var s = h.AsSpan();
        "RIFF"u8.CopyTo(s);
        BinaryPrimitives.WriteUInt32LittleEndian(s[4..], riffSize);
        "WAVE"u8.CopyTo(s[8..]);
        "fmt "u8.CopyTo(s[12..]);
        BinaryPrimitives.WriteUInt32LittleEndian(s[16..], 16);
        BinaryPrimitives.WriteUInt16LittleEndian(s[20..], 1);
        BinaryPrimitives.WriteUInt16LittleEndian(s[22..], (ushort)_channels);
        BinaryPrimitives.WriteUInt32LittleEndian(s[24..], (uint)_rate);
        BinaryPrimitives.WriteUInt32LittleEndian(s[28..], (uint)(_rate * _channels * 2));
        BinaryPrimitives.WriteUInt16LittleEndian(s[32..], (ushort)(_channels * 2));
        BinaryPrimitives.WriteUInt16LittleEndian(s[34..], 16);
        "data"u8.CopyTo(s[36..]);
        BinaryPrimitives.WriteUInt32LittleEndian(s[40..], dataSize);
        return h;
    }
}
