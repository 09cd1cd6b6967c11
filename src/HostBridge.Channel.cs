/*
 * Carries messages both ways between the page and the host. The injected script posts page
 * messages to the "torveto" handler as strings, and ParseObject, ParseBool and GetStringOrNull
 * read them. Host messages go from Post, which builds a {type, ...payload} object, through
 * PushJson to window.reply, run on the main thread.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Foundation;
using WebKit;

namespace Torveto;

/// <summary>Native → JS 通道：把宿主消息交给页面，并解析页面发来的 JSON。</summary>
public sealed partial class HostBridge
{
    /// <summary>页面用 window.webkit.messageHandlers.torveto.postMessage 发消息。</summary>
    public const string HandlerName = "torveto";

    /// <summary>
    /// 注入页面的通道脚本：window.torvetoHost.post(msg) 把消息交给宿主；宿主用 window.reply(json)
    /// 回话，页面没有自己的 reply 时改派一个 torveto-host 事件。
    /// </summary>
    public const string ChannelJs = "(function () {\n  window.torvetoHost = {\n    post: function (msg) {\n      window.webkit.messageHandlers.torveto.postMessage(typeof msg === 'string' ? msg : JSON.stringify(msg));\n    }\n  };\n  if (typeof window.reply !== 'function') {\n    window.reply = function (json) {\n      var msg = typeof json === 'string' ? JSON.parse(json) : json;\n      window.dispatchEvent(new CustomEvent('torveto-host', { detail: msg }));\n    };\n  }\n})();";

    /// <summary>云端中继的地址：设置里的 RelayBase，没设时用构建默认值。</summary>
    public static string RelayBase =>
        (string.IsNullOrWhiteSpace(App.Config?.RelayBase) ? Torveto.Services.BuildDefaults.RelayBase : App.Config.RelayBase).TrimEnd('/');

    /// <summary>页面所在的 WebView；宿主消息经它的 EvaluateJavaScript 送达。</summary>
    public WKWebView? WebView { get; set; }

    public static void Log(string message)
    {
        // Writes to standard error as well as the app log.
        Console.Error.WriteLine($"[host-bridge] {message}");
        App.LogInfo(message);
    }

    /// <summary>解析一条页面消息；不是 JSON 对象时抛出。</summary>
    public static JsonElement ParseObject(string json)
    {
        // The document's pooled memory is freed at the end of the method, so the root must be
        // cloned to outlive it.
        using var doc = JsonDocument.Parse(json);
        if (doc.RootElement.ValueKind != JsonValueKind.Object)
            throw new FormatException("host message is not a JSON object");
        return doc.RootElement.Clone();
    }

    /// <summary>读一个布尔字段；字段缺失或不是布尔值时返回 defaultValue。</summary>
    public static bool ParseBool(string json, string key, bool defaultValue)
    {
        var obj = ParseObject(json);
        // A missing key or a non-boolean value such as "true" as a string gives defaultValue;
        // input that is not a JSON object still throws from ParseObject.
        return obj.TryGetProperty(key, out var v) && v.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? v.GetBoolean()
            : defaultValue;
    }

    /// <summary>
    /// Sends {"mode": mode, "platform": "ios", "type": "host:handshake"}.
    /// </summary>
    public void Handshake(string mode) => Post("host:handshake", new { mode, platform = "ios" });

    /// <summary>把 {type, ...payload} 作为一条消息交给页面。</summary>
    public void Post(string type, object payload)
    {
        // A payload that does not serialize to an object, such as null or an array, is replaced by
        // an empty one, so only type is sent.
        var msg = JsonSerializer.SerializeToNode(payload) as JsonObject ?? new JsonObject();
        // Set after the payload, so it overwrites any type property in it.
        msg["type"] = type;
        PushJson(msg.ToJsonString());
    }

    /// <summary>把一段现成的 JSON 交给页面（window.reply）。</summary>
    public void PushJson(string json)
    {
        // Copied once so the queued lambda uses the same view; with no view, the message is
        // dropped silently.
        var web = WebView;
        if (web is null) return;
        // The JSON is serialized again as a JS string literal, so the channel script's reply
        // receives a string and parses it.
        var script = $"window.reply({JsonSerializer.Serialize(json)})";
        // WebKit must be called on the main thread; off it, the call is queued there and runs
        // later.
        if (NSThread.IsMain) web.EvaluateJavaScript(script, null);
        else NSThread.MainThread.BeginInvokeOnMainThread(() => web.EvaluateJavaScript(script, null));
    }
}

public static class HostBridgeJson
{
    /// <summary>
    /// Numbers, nulls and missing properties all give null.
    /// </summary>
    public static string? GetStringOrNull(this JsonElement element, string name) =>
        element.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
