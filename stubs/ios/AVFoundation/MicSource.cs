// Stand-in for the iOS SDK (AVFoundation): not Apple's code; the stand-in's microphone, read from a WAV file.
using System.Buffers.Binary;

namespace AVFoundation;

/// <summary>
/// The stand-in microphone: plays the PCM of the WAV file named by IOS_STUB_MIC_WAV (converted to the
/// recorder's rate and channel count by picking the nearest sample), then silence.
/// </summary>
internal sealed class MicSource : IDisposable
{
    private readonly int _dstRate;
    private readonly int _dstChannels;
    private readonly Stream? _stream;
    private readonly int _srcRate;
    private readonly int _srcChannels;
    private readonly int _bytesPerSample;
    private readonly bool _float;
    private readonly long _dataEnd;
    private readonly float[] _frame;
    private readonly byte[] _raw;
    private long _srcIndex = -1;
    private long _dstIndex;
    private bool _ended;

    private MicSource(int dstRate, int dstChannels, Stream? stream, int srcRate, int srcChannels, int bits, bool isFloat, long dataEnd)
    {
        _dstRate = dstRate;
        _dstChannels = dstChannels;
        _stream = stream;
        _srcRate = srcRate;
        _srcChannels = Math.Max(1, srcChannels);
        _bytesPerSample = Math.Max(1, bits / 8);
        _float = isFloat;
        _dataEnd = dataEnd;
        _frame = new float[_srcChannels];
        _raw = new byte[_bytesPerSample * _srcChannels];
        _ended = stream is null;
    }

    /// <summary>Opens the microphone; <paramref name="source"/> says what it plays.</summary>
    public static MicSource Open(int rate, int channels, bool permitted, out string source)
    {
        Silence(rate, channels, out var silent);
        if (!permitted)
        {
            source = "silence (microphone permission denied)";
            return silent;
        }
        var path = Environment.GetEnvironmentVariable("IOS_STUB_MIC_WAV");
        if (string.IsNullOrWhiteSpace(path))
        {
            source = "silence (IOS_STUB_MIC_WAV not set)";
            return silent;
        }
        try
        {
            var stream = new BufferedStream(File.OpenRead(path), 64 * 1024);
            var mic = FromWav(stream, rate, channels);
            if (mic is null)
            {
                stream.Dispose();
                source = $"silence ({path} is not a PCM WAV file)";
                return silent;
            }
            source = $"{path} ({mic._srcRate} Hz, {mic._srcChannels} ch, {mic._bytesPerSample * 8}-bit)";
            return mic;
        }
        catch (Exception ex)
        {
            source = $"silence ({path}: {ex.Message})";
            return silent;
        }
    }

    private static void Silence(int rate, int channels, out MicSource mic) =>
        mic = new MicSource(rate, channels, null, rate, channels, 16, false, 0);

    private static MicSource? FromWav(Stream s, int rate, int channels)
    {
        Span<byte> head = stackalloc byte[12];
        if (s.ReadAtLeast(head, 12, throwOnEndOfStream: false) != 12 || !head[..4].SequenceEqual("RIFF"u8) || !head[8..12].SequenceEqual("WAVE"u8))
            return null;
        int format = 0, srcChannels = 0, srcRate = 0, bits = 0;
        Span<byte> chunk = stackalloc byte[8];
        while (s.ReadAtLeast(chunk, 8, throwOnEndOfStream: false) == 8)
        {
            var size = BinaryPrimitives.ReadUInt32LittleEndian(chunk[4..]);
            if (chunk[..4].SequenceEqual("fmt "u8))
            {
                var fmt = new byte[size];
                if (size < 16 || s.ReadAtLeast(fmt, fmt.Length, throwOnEndOfStream: false) != size) return null;
                format = BinaryPrimitives.ReadUInt16LittleEndian(fmt);
                srcChannels = BinaryPrimitives.ReadUInt16LittleEndian(fmt.AsSpan(2));
                srcRate = (int)BinaryPrimitives.ReadUInt32LittleEndian(fmt.AsSpan(4));
                bits = BinaryPrimitives.ReadUInt16LittleEndian(fmt.AsSpan(14));
                if (format == 0xFFFE && size >= 26) format = BinaryPrimitives.ReadUInt16LittleEndian(fmt.AsSpan(24));
                if (size % 2 == 1) s.ReadByte();
            }
            else if (chunk[..4].SequenceEqual("data"u8))
            {
                var isFloat = format == 3 && bits == 32;
                if (!(format == 1 && bits is 8 or 16 or 24 or 32) && !isFloat) return null;
                if (srcRate <= 0 || srcChannels <= 0) return null;
                // A size of 0x7FFFFFFF / 0xFFFFFFFF (still being written) means "to the end of the file".
                long end = size is 0x7FFFFFFF or 0xFFFFFFFF ? long.MaxValue : s.Position + size;
                return new MicSource(rate, channels, s, srcRate, srcChannels, bits, isFloat, end);
            }
            else
            {
                s.Seek(size + (size % 2), SeekOrigin.Current);
            }
        }
        return null;
    }

    /// <summary>Fills <paramref name="frames"/> interleaved frames of 16-bit samples.</summary>
    public void Read(short[] into, long frames)
    {
        for (long i = 0; i < frames; i++, _dstIndex++)
        {
            // Picks the source frame at or before this output time with no filtering, unlike a
            // real rate converter; e.g. 44100 Hz into 16000 Hz, output frame 3 takes source frame
            // 3*44100/16000 = 8.
            var src = _dstIndex * _srcRate / _dstRate;
            while (!_ended && _srcIndex < src) NextFrame();
            for (int c = 0; c < _dstChannels; c++)
            {
                float v;
                // Once the file's data is used up, every later sample is zero rather than live
                // input.
                if (_ended) v = 0;
                else if (_dstChannels == 1 && _srcChannels > 1) v = _frame.Average();
                else v = _frame[Math.Min(c, _srcChannels - 1)];
                into[i * _dstChannels + c] = (short)Math.Clamp(Math.Round(v * 32767.0), short.MinValue, short.MaxValue);
            }
        }
    }

    private void NextFrame()
    {
        if (_stream is null || _stream.Position + _raw.Length > _dataEnd || ReadFully(_raw) < _raw.Length)
        {
            _ended = true;
            return;
        }
        _srcIndex++;
        for (int c = 0; c < _srcChannels; c++)
        {
            var b = _raw.AsSpan(c * _bytesPerSample, _bytesPerSample);
            _frame[c] = _bytesPerSample switch
            {
                1 => (b[0] - 128) / 128f,
                2 => BinaryPrimitives.ReadInt16LittleEndian(b) / 32768f,
                3 => ((b[2] << 24) | (b[1] << 16) | (b[0] << 8)) / 2147483648f,
                _ => _float ? BinaryPrimitives.ReadSingleLittleEndian(b) : BinaryPrimitives.ReadInt32LittleEndian(b) / 2147483648f,
            };
        }
    }

    private int ReadFully(byte[] buffer)
    {
        int got = 0;
        while (got < buffer.Length)
        {
            var n = _stream!.Read(buffer, got, buffer.Length - got);
            if (n == 0) break;
            got += n;
        }
        return got;
    }

    public void Dispose() => _stream?.Dispose();
}
