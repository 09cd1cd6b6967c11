// Stand-in for the OpenAI-compatible AI service (chat completions and embeddings).
// Answers are computed from each request: a prompt that ends with a JSON array gets an array of
// the same length, one answer per element derived from it (an item dismissed twice or more is not
// pinged, its state is kept as the mode, a longer title gets a longer interval), a meeting-summary
// prompt gets a summary built from the transcript it carries,
// anything else gets its question back; embeddings are one vector per input, hashed from its text.
// POST /ai/_fail?status=500&count=1 makes the next requests answer that status (for retry runs).
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

static partial class StubRoutes
{
    static readonly Queue<int> AiFailures = new();

    static partial void MapAi(WebApplication app)
    {
        app.MapPost("/ai/_fail", (int status, int? count) =>
        {
            lock (AiFailures) for (var i = 0; i < (count ?? 1); i++) AiFailures.Enqueue(status);
            return Results.Ok();
        });
        app.MapPost("/ai/chat/completions", async (HttpRequest req) =>
        {
            if (NextAiFailure() is { } status) return Results.StatusCode(status);
            var body = JsonNode.Parse(await new StreamReader(req.Body).ReadToEndAsync())!;
            var messages = body["messages"]!.AsArray();
            var system = messages.Where(m => (string?)m!["role"] == "system").Select(m => (string?)m!["content"]).FirstOrDefault() ?? "";
            var user = messages.LastOrDefault(m => (string?)m!["role"] == "user")?["content"]?.ToString() ?? "";
            var answer = system.Contains("纪要") ? Summarize(user) : AnswerArray(user) ?? $"收到：{user[..Math.Min(user.Length, 200)]}";
            return Results.Json(new { choices = new[] { new { index = 0, message = new { role = "assistant", content = answer } } } });
        });
        app.MapPost("/ai/embeddings", async (HttpRequest req) =>
        {
            if (NextAiFailure() is { } status) return Results.StatusCode(status);
            var body = JsonNode.Parse(await new StreamReader(req.Body).ReadToEndAsync())!;
            var input = body["input"] is JsonArray arr ? arr.Select(x => x!.ToString()).ToList() : [body["input"]!.ToString()];
            var dims = (int?)body["dimensions"] ?? 8;
            return Results.Json(new { data = input.Select((t, i) => new { index = i, embedding = Embed(t, dims) }) });
        });
    }

    static int? NextAiFailure()
    {
        lock (AiFailures) return AiFailures.Count > 0 ? AiFailures.Dequeue() : null;
    }

    /// <summary>A prompt ending with a JSON array gets one answer object per element.</summary>
    static string? AnswerArray(string prompt)
    {
        var start = prompt.LastIndexOf("：[", StringComparison.Ordinal);
        if (start < 0 || !prompt.TrimEnd().EndsWith(']')) return null;
        JsonArray items;
        try { items = JsonNode.Parse(prompt[(start + 1)..])!.AsArray(); } catch (JsonException) { return null; }
        var answers = new JsonArray();
        foreach (var item in items)
        {
            var o = item as JsonObject;
            var title = o is null ? item?.ToString() ?? "" : (string?)o["title"] ?? "";
            var dismissals = (int?)o?["dismissals"] ?? 0;
            answers.Add(new JsonObject
            {
                ["title"] = title, ["plan"] = title.Length > 0, ["ping"] = dismissals < 2,
                ["mode"] = (string?)o?["state"] ?? "active", ["intervalMinutes"] = Math.Clamp(title.Length * 10, 15, 120),
                ["firstAt"] = null, ["reason"] = dismissals < 2 ? $"提醒：{title}" : $"已忽略 {dismissals} 次",
            });
        }
        return answers.ToJsonString();
    }

    /// <summary>A summary in the requested sections, built from the transcript's own sentences.</summary>
    static string Summarize(string prompt)
    {
        var at = prompt.LastIndexOf("会议转写全文：", StringComparison.Ordinal);
        var transcript = at >= 0 ? prompt[(at + "会议转写全文：".Length)..] : prompt;
        var sentences = transcript.Split(['。', '！', '？', '\n', '.', '!', '?'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        string Section(IEnumerable<string> lines) => string.Concat(lines.Select(l => $"- {l}\n")) is { Length: > 0 } text ? text : "- 无\n";
        var todos = sentences.Where(s => s.Contains("要") || s.Contains("请") || s.Contains("需")).Take(5);
        var decisions = sentences.Where(s => s.Contains("决定") || s.Contains("确认") || s.Contains("同意")).Take(3);
        var open = sentences.Where(s => s.EndsWith("吗") || s.EndsWith("呢")).Take(3);
        var sb = new StringBuilder();
        sb.Append("## 会议主题\n").Append(sentences.FirstOrDefault() is { } first ? first[..Math.Min(first.Length, 20)] : "无").Append('\n');
        sb.Append("## 关键决定\n").Append(Section(decisions));
        sb.Append("## 待办事项\n").Append(Section(todos));
        sb.Append("## 讨论要点\n").Append(Section(sentences.Take(5)));
        sb.Append("## 未决问题\n").Append(Section(open));
        return sb.ToString();
    }

    /// <summary>A unit vector from the text's character bigrams, so similar texts get similar vectors.</summary>
    static float[] Embed(string text, int dims)
    {
        var v = new float[dims];
        for (var i = 0; i + 1 < text.Length; i++) v[(text[i] * 31 + text[i + 1]) % dims] += 1;
        var norm = MathF.Sqrt(v.Sum(x => x * x));
        return norm == 0 ? v : v.Select(x => x / norm).ToArray();
    }
}
