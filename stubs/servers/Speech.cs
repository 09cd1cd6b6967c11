// Stand-in for the Dashscope speech recognition service (realtime and per-segment ASR over one WebSocket).
// A connection runs one task: run-task → task-started; binary audio frames (16-bit mono PCM at the
// task's sample_rate, or a WAV file for format "wav"); finish-task → the last sentence, task-finished.
// The text is computed from the audio: each 200 ms of speech-level sound becomes one syllable picked by
// its zero crossings, 100 ms of quiet ends a sentence; interim results carry the sentence so far.
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

static partial class StubRoutes
{
    static partial void MapSpeech(WebApplication app)
    {
        app.UseWebSockets();
        app.Map("/speech/inference", async (HttpContext http) =>
        {
            if (!http.WebSockets.IsWebSocketRequest) { http.Response.StatusCode = 400; return; }
            // Only the "Bearer " prefix is checked, so any key is accepted here, whereas the real
            // service rejects an API key it does not accept.
            if (!http.Request.Headers.Authorization.ToString().StartsWith("Bearer ")) { http.Response.StatusCode = 401; return; }
            using var ws = await http.WebSockets.AcceptWebSocketAsync();
            await RunSpeechTask(ws);
        });
    }

    static async Task RunSpeechTask(WebSocket ws)
    {
        var run = JsonNode.Parse((await ReceiveSpeechMessage(ws))?.Data ?? "{}"u8.ToArray())!;
        var taskId = (string?)run["header"]?["task_id"] ?? "";
        if ((string?)run["header"]?["action"] != "run-task")
        {
            await SendSpeechEvent(ws, taskId, "task-failed", new JsonObject(), "InvalidParameter", "the first message must be run-task");
            return;
        }
        var parameters = run["payload"]?["parameters"];
        var sketch = new SpeechSketch((int?)parameters?["sample_rate"] ?? 16000, (string?)parameters?["format"] == "wav");
        await SendSpeechEvent(ws, taskId, "task-started", new JsonObject());
        while (await ReceiveSpeechMessage(ws) is var (message, binary))
        {
            if (binary)
            {
                foreach (var result in sketch.Feed(message)) await SendSpeechEvent(ws, taskId, "result-generated", result);
                continue;
            }
            if ((string?)JsonNode.Parse(message)?["header"]?["action"] != "finish-task") continue;
            if (sketch.Finish() is { } last) await SendSpeechEvent(ws, taskId, "result-generated", last);
            await SendSpeechEvent(ws, taskId, "task-finished", new JsonObject { ["output"] = new JsonObject() });
            await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", default);
            return;
        }
    }

    /// <summary>One whole message and whether it is binary (audio); null once the client closes.</summary>
    static async Task<(byte[] Data, bool Binary)?> ReceiveSpeechMessage(WebSocket ws)
    {
        var buffer = new byte[16384];
        using var message = new MemoryStream();
        WebSocketReceiveResult r;
        do
        {
            r = await ws.ReceiveAsync(buffer, default);
            if (r.MessageType == WebSocketMessageType.Close) return null;
            message.Write(buffer, 0, r.Count);
        } while (!r.EndOfMessage);
        return (message.ToArray(), r.MessageType == WebSocketMessageType.Binary);
    }

    static Task SendSpeechEvent(WebSocket ws, string taskId, string name, JsonObject payload, string? code = null, string? error = null)
    {
        var header = new JsonObject { ["task_id"] = taskId, ["event"] = name, ["attributes"] = new JsonObject() };
        if (code is not null) { header["error_code"] = code; header["error_message"] = error; }
        var json = new JsonObject { ["header"] = header, ["payload"] = payload }.ToJsonString();
        return ws.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, default);
    }

    /// <summary>Turns audio into sentences: loudness says where speech is, zero crossings pick the syllables.</summary>
    sealed class SpeechSketch(int rate, bool wav)
    {
        const string Syllables = "啊吧才的额发个好就看了们那哦排去人是他为小要在中";
        readonly List<byte> _bytes = new();
        readonly StringBuilder _text = new();
        bool _headerRead = !wav;
        long _samples;
        int _begin = -1, _end, _voiced, _id;

        int WindowBytes => rate / 10 * 2;
        int Ms(long samples) => (int)(samples * 1000 / rate);

        public IEnumerable<JsonObject> Feed(byte[] data)
        {
            _bytes.AddRange(data);
            if (!_headerRead && !ReadHeader()) yield break;
            while (_bytes.Count >= WindowBytes)
            {
                var window = _bytes.GetRange(0, WindowBytes).ToArray();
                _bytes.RemoveRange(0, WindowBytes);
                if (Step(window) is { } result) yield return result;
            }
        }

        public JsonObject? Finish() => _begin >= 0 ? Sentence(true) : null;

        /// <summary>A WAV's rate comes from its fmt chunk; its samples start after the "data" chunk header.</summary>
        bool ReadHeader()
        {
            var a = _bytes.ToArray();
            for (var at = 12; at + 8 <= a.Length; at += 8 + BitConverter.ToInt32(a, at + 4))
            {
                if (Encoding.ASCII.GetString(a, at, 4) != "data") continue;
                rate = BitConverter.ToInt32(a, 24);
                _bytes.RemoveRange(0, at + 8);
                return _headerRead = true;
            }
            return false;
        }

        JsonObject? Step(byte[] window)
        {
            double sum = 0;
            var crossings = 0;
            short previous = 0;
            for (var i = 0; i + 1 < window.Length; i += 2)
            {
                var s = BitConverter.ToInt16(window, i);
                sum += (double)s * s;
                if ((s ^ previous) < 0) crossings++;
                previous = s;
            }
            var at = Ms(_samples);
            _samples += window.Length / 2;
            if (Math.Sqrt(sum / (window.Length / 2)) < 300) return _begin >= 0 ? Sentence(true) : null;
            if (_begin < 0) _begin = at;
            _end = Ms(_samples);
            if (_voiced++ % 2 == 1) return null;
            _text.Append(Syllables[crossings % Syllables.Length]);
            return Sentence(false);
        }

        JsonObject Sentence(bool end)
        {
            var sentence = new JsonObject
            {
                ["begin_time"] = _begin, ["end_time"] = _end, ["text"] = _text + (end ? "。" : ""),
                ["sentence_end"] = end, ["sentence_id"] = _id + 1,
            };
            if (end) { _id++; _begin = -1; _voiced = 0; _text.Clear(); }
            return new JsonObject { ["output"] = new JsonObject { ["sentence"] = sentence } };
        }
    }
}
