using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;
using Torveto.Data;

namespace Torveto.Services;

/// <summary>OpenAI-compatible chat + embeddings client (HttpClient).</summary>
public class AiService
{
    // TorvetoProxy token provider. When set and the token is
    // non-empty, every outbound AI request carries X-Auth-Token. Desktop clients
    // have no login — they only ever send the same legacy SM_SYNC_SECRET value as
    // the iOS proxy token, or no token at all (legacy clients still accepted).
    // Read live on each request, so Settings changes take effect without restart.
    public static Func<string>? ProxyTokenProvider { get; set; }

    // No implicit 100s timeout: long generations (e.g. reasoning-model summaries) on a
    // self-hosted Ollama legitimately exceed 100s. Per-request timeouts are enforced via
    // CancellationTokenSource (SendAsync(req, ct)). ResponseHeadersRead removes the
    // keep-alive race that otherwise surfaces as HttpIOException (macOS SocketException 54).
    private static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };

    // Health + merged also use this lane (11s / 21s), not the 100s default.
    private static readonly HttpClient BigHttp = new() { Timeout = TimeSpan.FromSeconds(20) };

    private readonly AppConfig _config;

    public AiService(AppConfig config) { _config = config; }

    public AppConfig Config => _config;
    /// <summary>
    /// Needs both the switch and a key that is not blank.
    /// </summary>
    public bool Enabled => _config.AiEnabled && !string.IsNullOrWhiteSpace(_config.ApiKey);

    private string ProxyBase => (_config.AiProxyBaseUrl).TrimEnd('/');
    private string ProxyToken => ProxyTokenProvider?.Invoke()?.Trim() ?? "";

    public string VisionKey => _config.VisionApiKey;
    public string VisionBaseUrl => _config.VisionBaseUrl;
    public string VisionModelName => _config.VisionModel;
    public bool VisionEnabled => _config.VisionEnabled;

    /// <summary>Text completion. Used by Organizer (digest + exercise gen),
    /// Reminders, Relations; jsonMode adds OpenAI's json_object response_format.</summary>
    public async Task<string> ChatAsync(IEnumerable<ChatMessage> messages, bool jsonMode = false, CancellationToken ct = default)
    {
        var msgs = messages.Select(m => new { role = m.Role, content = m.Content });
        return await PostChatAsync(msgs, jsonMode, ct);
    }

    public async Task<string> ChatMultimodalAsync(object userContent, bool jsonMode = false, int? maxTokens = null, CancellationToken ct = default)
    {
        return await PostChatAsync(new[] { new { role = "user", content = userContent } }, jsonMode, ct, maxTokens);
    }

    /// <summary>会议纪要：转写全文（和已有纪要）交给 ChatAsync，返回纪要原文。</summary>
    public Task<string> RunMeetingSummaryAsync(string transcript, string? previousSummary, string systemPrompt, CancellationToken ct)
    {
        // With a previous summary the model updates it instead of starting again from the transcript.
        var user = previousSummary is null
            ? $"会议转写全文：\n{transcript}"
            : $"已有纪要：\n{previousSummary}\n\n会议转写全文：\n{transcript}";
        return ChatAsync(new[] { new ChatMessage("system", systemPrompt), new ChatMessage("user", user) }, false, ct);
    }

    /// <summary>Semantic chunk-vector version: EmbeddingModelName + Dim.</summary>
    public const int EmbeddingVersion = 1;
    private const int EmbedRetries = 2;

    /// <summary>Model tag for AiModelLog / MemSearch regression memo.</summary>
    public string EmbeddingModelName => _config.EmbeddingModel;

    public async Task<List<float[]>> EmbedBatchAsync(IReadOnlyList<string> texts, CancellationToken ct = default)
    {
        // Returns one empty vector per input and makes no request, so the count still lines up
        // with texts.
        if (!_config.EmbeddingEnabled) return texts.Select(_ => Array.Empty<float>()).ToList();
        return await PostEmbeddingsAsync(texts, ct);
    }

    private Task<string> PostChatAsync(IEnumerable<object> messages, bool jsonMode, CancellationToken ct, int? maxTokens = null)
    {
        var payload = new Dictionary<string, object?>
        {
            ["model"] = _config.Model,
            ["messages"] = messages,
            ["temperature"] = _config.AiTemperature
        };
        // Only sent when given, leaving the server default otherwise.
        if (maxTokens.HasValue) payload["max_tokens"] = maxTokens.Value;
        if (jsonMode) payload["response_format"] = new { type = "json_object" };

        return PostChatCompletionsAsync(_config.BaseUrl, _config.ApiKey, payload, Http, ct);
    }

    private async Task<List<float[]>> PostEmbeddingsAsync(IReadOnlyList<string> texts, CancellationToken ct)
    {
        var payload = new Dictionary<string, object?>
        {
            ["model"] = _config.EmbeddingModel,
            ["input"] = texts,
        };

        // Proxy path is TEXT-in/vectors-out: the AI proxies' /embeddings routes
        // ship a text-only builder (AIProxyClient.buildEmbeddingsBody — no
        // modality/dimensions), so a direct vision payload (input.text, or
        // dimensions) 400s every import upstream. Direct-embed self-hosting
        // keeps the vision payload the MLX Qwen3-VL build needs.
        var viaProxy = !string.IsNullOrEmpty(_config.AiProxyBaseUrl)
            && !_config.AiProxyBaseUrl.Contains("ai-backend.example");
        // The modality, encoding and dimensions fields are added only when requests go straight to
        // the embedding server; dimensions is left out when it is 0 or less.
        if (!viaProxy)
        {
            payload["modality"] = "text";
            payload["encoding_format"] = "float";
            if (_config.EmbeddingDimensions > 0) payload["dimensions"] = _config.EmbeddingDimensions;
        }

        // Up to EmbedRetries + 1 = 3 attempts, each with its own timeout linked to ct.
        Exception? last = null;
        for (var attempt = 0; attempt <= EmbedRetries; attempt++)
        {
            try
            {
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                cts.CancelAfter(TimeSpan.FromSeconds(_config.AiRetryPolicy.RequestTimeoutSeconds));
                using var req = new HttpRequestMessage(HttpMethod.Post, $"{_config.EmbeddingBaseUrl.TrimEnd('/')}/embeddings");
                if (!string.IsNullOrWhiteSpace(_config.ApiKey))
                    req.Headers.TryAddWithoutValidation("Authorization", $"Bearer {_config.ApiKey}");
                var token = ProxyToken;
                if (!string.IsNullOrEmpty(token))
                    req.Headers.TryAddWithoutValidation("X-Auth-Token", token);
                req.Content = new StringContent(JsonSerializer.Serialize(payload), System.Text.Encoding.UTF8, "application/json");

                using var resp = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token);
                if (!resp.IsSuccessStatusCode)
                    throw new HttpRequestException($"Embedding API {(int)resp.StatusCode}", null, resp.StatusCode);
                using var doc = await resp.Content.ReadFromJsonAsync<JsonDocument>(cts.Token);
                if (doc is null) throw new InvalidOperationException("Embedding response missing embeddings.");

                var vectors = new List<float[]>(texts.Count);
                // Dense `[[f32 x dim]]` rejected by /embed-to-bytes; keep objects for Qdrant.
                if (doc.RootElement.TryGetProperty("data", out var dataEl)) {
                    foreach (var item in dataEl.EnumerateArray())
                        if (item.TryGetProperty("embedding", out var embEl) && embEl.ValueKind == JsonValueKind.Array)
                            vectors.Add(embEl.EnumerateArray().Select(e => e.TryGetSingle(out var f) ? f : 0f).ToArray());
                } else if (doc.RootElement.TryGetProperty("embedding", out var singleEl) && singleEl.ValueKind == JsonValueKind.Array) {
                    vectors.Add(singleEl.EnumerateArray().Select(e => e.TryGetSingle(out var f) ? f : 0f).ToArray());
                } else {
                    throw new InvalidOperationException("Embedding response missing embeddings.");
                }
                // Each vector must line up with its input text, so a short or long reply is
                // treated as a failure.
                if (vectors.Count != texts.Count) throw new InvalidOperationException($"Embedding response count mismatch: {vectors.Count} != {texts.Count}");
                return vectors;
            }
            catch (Exception ex)
            {
                last = ex;
                if (!IsTransient(ex) || attempt >= EmbedRetries) break;
                // Backoff with jitter: 0.5–0.85 s after the first attempt, 1.0–1.35 s after the
                // second; cancelling ct stops the wait.
                var delay = TimeSpan.FromSeconds(0.5 + attempt * 0.5 + Random.Shared.NextDouble() * 0.35);
                await Task.Delay(delay, ct);
            }
        }
        // Throws the last error seen; the fallback message is only used if no attempt ran.
        throw last ?? new InvalidOperationException("embedding failed");
    }

    private async Task<string> PostChatCompletionsAsync(string baseUrl, string apiKey, Dictionary<string, object?> payload, HttpClient client, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, $"{baseUrl.TrimEnd('/')}/chat/completions");
        // Canonical bearer in Authorization, plus the project's X-Auth-Token
        // header when a proxy token is configured.
        if (!string.IsNullOrWhiteSpace(apiKey))
            req.Headers.TryAddWithoutValidation("Authorization", $"Bearer {apiKey}");
        var token = ProxyToken;
        if (!string.IsNullOrEmpty(token))
            req.Headers.TryAddWithoutValidation("X-Auth-Token", token);
        req.Content = new StringContent(JsonSerializer.Serialize(payload), System.Text.Encoding.UTF8, "application/json");

        // ResponseHeadersRead returns once headers arrive; the body is read from the open stream
        // below.
        using var resp = await client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        if (!resp.IsSuccessStatusCode)
            throw new InvalidOperationException($"AI API {(int)resp.StatusCode}");
        using var doc = await resp.Content.ReadFromJsonAsync<JsonDocument>(ct);
        // Returns the first choice's message content; a missing property throws, and a null
        // content gives "".
        return doc?.RootElement.GetProperty("choices").EnumerateArray().First()
            .GetProperty("message").GetProperty("content").GetString() ?? "";
    }

    private static bool IsTransientStatus(HttpStatusCode code)
    {
        var n = (int)code;
        // Rate limit, request timeout and 500/502/504 count as transient.
        return n is 429 or 502 or 504 or 408 or 500;
    }

    private static bool IsTransient(Exception ex)
    {
        // Status errors retry only on the transient codes above; 400 and 401, for example, stop at
        // once.
        if (ex is HttpRequestException hre && hre.StatusCode is HttpStatusCode code)
            return IsTransientStatus(code);
        // This includes the per-attempt timeout; caller cancellation also ends up here but stops
        // at the next delay.
        if (ex is OperationCanceledException) return true;
        for (var e = ex; e != null; e = e.InnerException)
        {
            if (e is IOException io && io.Message.Contains("SocketException", StringComparison.OrdinalIgnoreCase)) return true;
            if (e is TimeoutException) return true;
        }
        // A reply the code itself rejects (no embeddings, wrong count) fails at once.
        return ex is not InvalidOperationException;
    }
}
