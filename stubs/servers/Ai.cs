// Stand-in for the OpenAI-compatible AI service (chat completions and embeddings).
// Answers are computed from each request: a prompt that ends with a JSON array gets an array of
// the same length, a meeting-summary prompt gets a summary built from the transcript it carries,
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
            var title = item is JsonObject o ? (string?)o["title"] : item?.ToString();
            answers.Add(new JsonObject
            {
                ["title"] = title, ["plan"] = true, ["ping"] = true, ["mode"] = "active",
                ["intervalMinutes"] = 30, ["firstAt"] = null, ["reason"] = $"提醒：{title}",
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
        var todos = sentences.Where(s => s.Contains("要") || s.Contains("请") || s.Contains("需")).Take(5).ToList();
        var sb = new StringBuilder();
        sb.Append("## 会议主题\n").Append(sentences.FirstOrDefault() is { } first ? first[..Math.Min(first.Length, 20)] : "无").Append('\n');
        sb.Append("## 关键决定\n- 无\n");
        sb.Append("## 待办事项\n").Append(todos.Count == 0 ? "- 无\n" : string.Concat(todos.Select(t => $"- {t}\n")));
        sb.Append("## 讨论要点\n").Append(string.Concat(sentences.Take(5).Select(s => $"- {s}\n")));
        sb.Append("## 未决问题\n- 无\n");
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
