using System.Net.WebSockets;
using System.Text;

namespace Torveto.Services.Meeting;

/// <summary>
/// Cloud speech-to-text via the Dashscope API over a WebSocket.
/// </summary>
public partial class ApiSpeechToTextService : ISpeechToTextService
{
    private readonly AppConfig _config;
    private readonly string _model;
    private const int Retries = 5;

    private const double MinSeconds = 0.12;
    private const int MinPeak = 800;
    private const int RequiredSampleRate = 16000;

    public ApiSpeechToTextService(AppConfig config, string model = "")
    {
        _config = config;
        // An empty model argument falls back to the configured Dashscope ASR model, so callers can
        // pass "" to mean the default.
        _model = string.IsNullOrEmpty(model) ? _config.MeetingSttModel : model;
    }

    /// <summary>
    /// Too short or too quiet audio is not sent and gives "". A failed attempt is retried up to
    /// Retries times in all; the last failure leaves its audio in the meeting temp folder and throws.
    /// </summary>
    public async Task<string> TranscribeAsync(byte[] wavAudio, string language, CancellationToken cancellationToken = default)
    {
        Analyze(wavAudio, out var seconds, out var peak, out _, out var rate);
        if (seconds < MinSeconds || peak < MinPeak) return "";
        for (var attempt = 1; ; attempt++)
        {
            using var ws = new ClientWebSocket();
            try
            {
                return await RecognizeAsync(ws, wavAudio, rate, language, cancellationToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                MeetingLog.W($"ASR 第 {attempt}/{Retries} 次失败: {ex.Message}");
                if (attempt >= Retries)
                {
                    SaveFailureDiagnostics(wavAudio, (int)ws.HttpStatusCode, ex.Message);
                    throw;
                }
            }
            await Task.Delay(300 * attempt, cancellationToken);
        }
    }

    /// <summary>One recognition task: the WAV in binary frames of 3200 bytes, then finish-task; the final sentences joined.</summary>
    private async Task<string> RecognizeAsync(ClientWebSocket ws, byte[] wav, int rate, string language, CancellationToken ct)
    {
        var taskId = Guid.NewGuid().ToString("N");
        await ApiStreamingSpeechToText.OpenAsync(ws, _config, _model, taskId, "wav", rate, language, ct);
        for (var i = 0; i < wav.Length; i += 3200)
            await ws.SendAsync(wav.AsMemory(i, Math.Min(3200, wav.Length - i)), WebSocketMessageType.Binary, true, ct);
        await ApiStreamingSpeechToText.SendCommandAsync(ws, "finish-task", taskId, new { input = new { } }, ct);
        var text = new StringBuilder();
        while (await ApiStreamingSpeechToText.ReceiveEventAsync(ws, ct) is { } e)
        {
            if (e.Event == "task-finished") return text.ToString();
            if (e.Event == "result-generated" && e.Payload.GetProperty("output").GetProperty("sentence") is var sentence
                && sentence.TryGetProperty("sentence_end", out var end) && end.GetBoolean())
                TranscriptFormatter.Append(text, sentence.GetProperty("text").GetString() ?? "");
        }
        throw new WebSocketException("识别服务在 task-finished 之前关闭了连接");
    }

    private static void SaveFailureDiagnostics(byte[] wavAudio, int code, string body)
    {
        try
        {
            // The file name is fixed, so each failure overwrites the previous dump and only the
            // latest failed audio is kept.
            var dump = Path.Combine(AppPaths.MeetingTempDirectory, "asr-last-failed.wav");
            File.WriteAllBytes(dump, wavAudio);
            Analyze(wavAudio, out var s, out var pk, out var rs, out var sr);
            Console.WriteLine($"[ASR-Debug] HTTP {code} {s:F2}s/{sr}Hz " +
                              $"peak={pk} rms={rs} → {dump}\n{body}");
        }
        catch { /* diagnostics failure does not affect the main flow */ }
    }

    private static void Analyze(byte[] wav, out double seconds, out int peak, out int rms, out int sampleRate)
    {
        // Assumes a canonical 44-byte header with 16-bit PCM samples.
        sampleRate = 11025;
        int bps;
        if (wav.Length > 44)
        {
            // In the canonical header, offset 24 holds the sample rate and offset 34 holds the
            // bits per sample.
            sampleRate = BitConverter.ToInt32(wav, 24);
            bps = BitConverter.ToInt16(wav, 34);
        }
        else
        {
            bps = 16;
        }
        if (sampleRate <= 0) sampleRate = 11025; // header garbage → avoid divide-by-zero NaN
        // For example, 32044 bytes of 16-bit audio at 16000 Hz gives (32000 / 2) / 16000 = 1.0
        // seconds.
        seconds = ((wav.Length - 44) / (bps / 8.0)) / sampleRate;
        double sumSq = 0;
        peak = 0;
        long nSamp = 0;
        // The loop reads 16-bit samples from just after the header, and a trailing odd byte is
        // skipped.
        for (int i = 44; i + 1 < wav.Length; i += 2)
        {
            int v = Math.Abs((int)BitConverter.ToInt16(wav, i));
            if (v > peak) peak = v;
            sumSq += (double)v * v;
            nSamp++;
        }
        // With no samples after the header, rms is 0 rather than NaN.
        rms = nSamp > 0 ? (int)Math.Sqrt(sumSq / nSamp) : 0;
    }
}
