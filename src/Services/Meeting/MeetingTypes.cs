namespace Torveto.Services.Meeting;

public sealed class MeetingSettings
{
    /// <summary>
    /// The recorder buffers SampleRate × SegmentDurationSeconds bytes per segment, 480000 with
    /// these defaults.
    /// </summary>
    public int SampleRate { get; init; } = 16000;
    /// <summary>
    /// A value of zero or less turns off segment emission in the recorder.
    /// </summary>
    public int SegmentDurationSeconds { get; init; } = 30;
    public int SummarizeEverySegments { get; init; } = 4;
    public int MicrophoneDeviceNumber { get; init; } = 0;
    public string Language { get; init; } = "zh";
    public string SttModel { get; init; } = "small";
}

public class AudioSegment
{
    public int SegmentIndex { get; set; }
    public byte[] WavBytes { get; set; } = Array.Empty<byte>();
    /// <summary>
    /// Set to the configured segment length, not measured from the WAV bytes.
    /// </summary>
    public double DurationSeconds { get; set; }
    public DateTimeOffset StartTime { get; set; }
}

public class TranscriptSegment
{
    public int SegmentIndex { get; set; }
    public DateTimeOffset StartTime { get; set; }
    public double DurationSeconds { get; set; }
    public string Text { get; set; } = "";
    public long TranscriptionLatencyMs { get; set; }
}

public class MeetingSummary
{
    public DateTimeOffset GeneratedAt { get; set; }
    public int ProcessedSegments { get; set; }
    public string FullTranscript { get; set; } = "";
    public string Summary { get; set; } = "";
    public bool IsFinal { get; set; }
}
