/*
 * Defines meeting-mode settings read from app config, the WAV segments an audio recorder hands
 * out, transcript pieces and summaries built from the model's reply. MeetingSettings.Load maps
 * config values onto the defaults set by the initializers. AudioSegment and TranscriptSegment both
 * store timing as a start plus a duration in seconds. MeetingSummary.Parse keeps the raw reply and
 * pulls out its 待办事项 section.
 */
namespace Torveto.Services.Meeting;

public sealed class MeetingSettings
{
    public int SampleRate { get; init; } = 16000;
    public int SegmentDurationSeconds { get; init; } = 30;
    public int SummarizeEverySegments { get; init; } = 4;
    public int MicrophoneDeviceNumber { get; init; } = 0;
    public string Language { get; init; } = "zh";
    public string SttModel { get; init; } = "small";
    public bool UseStreaming { get; init; }
    public string SystemPrompt { get; init; } = MeetingSummarizer.DefaultSystemPrompt;

    /// <summary>按当前设置读出会记参数；error 说明哪项设置无效而用了默认值。</summary>
    public static MeetingSettings Load(out string? error)
    {
        // 0 是未设置（取默认值）；负数无效，也取默认值，并在 error 里说明。
        string? bad = null;
        // A positive value wins. Zero or a negative value yields the fallback, but only a negative
        // one sets the message. A later bad value overwrites an earlier one, so error names only
        // the last. For example, MeetingSampleRate=-1 gives 16000 plus a message.
        int Pick(int value, int fallback, string name)
        {
            if (value < 0) bad = $"{name}={value} 无效，已用默认值 {fallback}";
            return value > 0 ? value : fallback;
        }
        var c = App.Config;
        // This instance serves only to supply the property-initializer defaults as fallbacks.
        var d = new MeetingSettings();
        // MicrophoneDeviceNumber and UseStreaming are copied unchecked. Language falls back when
        // blank or whitespace, while SttModel falls back only on null, so an empty model name is
        // kept.
        var settings = new MeetingSettings
        {
            SampleRate = Pick(c.MeetingSampleRate, d.SampleRate, nameof(c.MeetingSampleRate)),
            SegmentDurationSeconds = Pick(c.MeetingSegmentSeconds, d.SegmentDurationSeconds, nameof(c.MeetingSegmentSeconds)),
            SummarizeEverySegments = Pick(c.MeetingSummarizeEvery, d.SummarizeEverySegments, nameof(c.MeetingSummarizeEvery)),
            MicrophoneDeviceNumber = c.MicrophoneDeviceNumber,
            Language = string.IsNullOrWhiteSpace(c.MeetingLanguage) ? d.Language : c.MeetingLanguage,
            SttModel = c.MeetingSttModel ?? d.SttModel,
            UseStreaming = c.MeetingStreaming,
        };
        error = bad;
        return settings;
    }
}

public class AudioSegment
{
    public int SegmentIndex { get; set; }
    public byte[] WavBytes { get; set; } = Array.Empty<byte>();
    public double DurationSeconds { get; set; }
    public DateTimeOffset StartTime { get; set; }
    /// <summary>
    /// The end is derived from the start and duration. For example, a start of 10:00:00 with 30
    /// seconds gives 10:00:30.
    /// </summary>
    public DateTimeOffset EndTime => StartTime.AddSeconds(DurationSeconds);
}

public record TranscriptSegment
{
    public TranscriptSegment() { }

    public TranscriptSegment(int index, DateTimeOffset timestamp, DateTimeOffset endTime, string text)
    {
        Index = index;
        Timestamp = timestamp;
        // An end before the start gives a negative duration.
        DurationSeconds = (endTime - timestamp).TotalSeconds;
        Text = text;
    }

    public int Index { get; set; }
    public DateTimeOffset Timestamp { get; set; }
    public double DurationSeconds { get; set; }
    public string Text { get; set; } = "";
    public long TranscriptionLatencyMs { get; set; }
    /// <summary>流式识别的任务 id 与句子在音频里的起止毫秒。</summary>
    public string TaskId { get; set; } = "";
    public int BeginMs { get; set; }
    public int EndMs { get; set; }
}

public class MeetingSummary
{
    public DateTimeOffset GeneratedAt { get; set; }
    public int ProcessedSegments { get; set; }
    public string FullTranscript { get; set; } = "";
    public string Summary { get; set; } = "";
    public bool IsFinal { get; set; }
    /// <summary>模型返回的纪要原文，下一轮增量更新时原样交回。</summary>
    public string RawText { get; set; } = "";
    public string ActionItemsText { get; set; } = "";

    /// <summary>The model's reply as it is; ActionItemsText is its 待办事项 section.</summary>
    public static MeetingSummary Parse(string raw)
    {
        // Captures the lines after the 待办事项 heading line, lazily, up to the next line starting
        // with ## or the end of the text. Singleline lets the dot cross newlines.
        var todo = System.Text.RegularExpressions.Regex.Match(raw, @"##\s*待办事项[^\n]*\n(.*?)(?=\n##|$)",
            System.Text.RegularExpressions.RegexOptions.Singleline);
        // The summary is the whole trimmed reply. When no such section exists, ActionItemsText is
        // empty.
        return new MeetingSummary
        {
            GeneratedAt = DateTimeOffset.Now,
            Summary = raw.Trim(),
            RawText = raw,
            ActionItemsText = todo.Success ? todo.Groups[1].Value.Trim() : "",
        };
    }
}
