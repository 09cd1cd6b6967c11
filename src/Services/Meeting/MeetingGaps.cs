namespace Torveto.Services.Meeting;

public sealed partial class IosAudioRecorder
{
    public Task StartAsync(CancellationToken cancellationToken = default) => throw new NotImplementedException("issue 6");

    public Task<AudioSegment> StopAsync() => throw new NotImplementedException("issue 6");

    private static void WriteWav(byte[] wav, byte[] pcm, int rate) => throw new NotImplementedException("issue 6");
}

/// <summary>会记日志。</summary>
internal static class MeetingLog
{
    public static void W(string message) => throw new NotImplementedException("issue 6");
}

public partial class ApiSpeechToTextService
{
    public Task<string> TranscribeAsync(byte[] wavAudio, string language, CancellationToken cancellationToken = default) =>
        throw new NotImplementedException("issue 6");
}

public sealed partial class ApiStreamingSpeechToText
{
    /// <summary>实时识别所需的设置是否齐全。</summary>
    public static bool IsConfigured => throw new NotImplementedException("issue 6");

    public Task StartAsync(string language, CancellationToken cancellationToken = default) => throw new NotImplementedException("issue 6");

    public Task StopAsync(CancellationToken cancellationToken = default) => throw new NotImplementedException("issue 6");

    public ValueTask DisposeAsync() => throw new NotImplementedException("issue 6");
}

public static partial class TranscriptFormatter
{
    private static bool LooksLikeSpeakerText(string text) => throw new NotImplementedException("issue 6");
}

public sealed partial class RotatingStreamingSpeechToText
{
    public Task StartAsync(string language, CancellationToken cancellationToken = default) => throw new NotImplementedException("issue 6");

    public Task StopAsync(CancellationToken cancellationToken = default) => throw new NotImplementedException("issue 6");

    public ValueTask DisposeAsync() => throw new NotImplementedException("issue 6");
}

public sealed partial class RecordingHost
{
    /// <summary>麦克风尚未授权时为 true：宿主拿到授权后会再发一次开始。</summary>
    public bool RecordingPermissionPending { get; private set; }

    /// <summary>页面消息入口：host:recording-start / host:recording-stop 转成录音命令。</summary>
    public void Handle(string type, string json, Action<string, object> post)
    {
        switch (type)
        {
            case "host:recording-start": HandleCommand("start-recording"); break;
            case "host:recording-stop": HandleCommand("stop-recording"); break;
        }
    }
}
