/*
 * Serves as the local endpoint the WebView talks to, holding an access token, a SyncStore on the
 * app database and shared HTTP clients. The token comes from TorvetoCore when that core is active
 * and is freshly generated otherwise. Static helpers apply a native session payload to the cloud
 * capture store and the stored API base, and open only http/https links through the main
 * controller. StartHousekeeping removes duplicate rows from the mems table. SaveChatMessage writes
 * truncated chat rows, and any failure in these helpers is logged to stderr rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Torveto.Data;
using Torveto.Models;
using Torveto.Services;
using Torveto.Services.Reminder;
using Microsoft.Data.Sqlite;

namespace Torveto.Services.Web;

/// <summary>
/// 本地小 HTTP 服务器。把 WebView 的请求转给 MemoryService/FTS/AI。
/// </summary>
public sealed class LocalApi
{
    /// <summary>
    /// Property names match regardless of case, and relaxed escaping leaves non-ASCII text such as
    /// Chinese unescaped in the JSON output.
    /// </summary>
    public static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>
    /// 累计回顾页的整份数据。
    /// count/chars 是把后台记录全部读完才有的统计，不能作列表的 Count 用。
    /// </summary>
    private sealed record ReviewData(
        int Count, int Chars,
        List<object> Items, List<OpenTodo> Open, List<DoneTodo> Done,
        string MoodLabel, string MoodNote, string Summary);
    private sealed record OpenTodo(string Id, string Title, string Todo, string Category, bool Habit);
    private sealed record DoneTodo(string Id, string Text, DateTime DoneAt, string How);

    /// <summary>
    /// Reads App.Relations on every access instead of keeping a reference captured at construction.
    /// </summary>
    private Torveto.Data.RelationRepository Relations => App.Relations;
    private readonly MemoryService _memory;
    private readonly SearchService _search;
    private readonly ItemRepository _repo;
    private readonly SyncStore _sync;
    private string? _lastProactiveItemId;
    private Torveto.Services.Sync.SyncService? _syncObj;
    /// <summary>
    /// Write-only property, so the sync service can be attached after construction.
    /// </summary>
    public Torveto.Services.Sync.SyncService? Sync { set => _syncObj = value; }
    private readonly string _token;
    public string LocalToken => _token;
    private string? _origin;
    public string? Origin { set => _origin = value; }

    public LocalApi(MemoryService memory, SearchService search, ItemRepository repo)
    {
        _memory = memory; _search = search; _repo = repo;
        // Without an active core, 24 random bytes are hex-encoded and lowercased, giving a
        // 48-character token that is new on each construction.
        _token = Torveto.Services.Core.TorvetoCore.IsActive ? Torveto.Services.Core.TorvetoCore.LocalToken : Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
        _sync = new SyncStore(App.DatabasePath);
        LoadStaticFiles();
    }

    private static void ApplyNativeSession(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        try
        {
            // A payload that parses to a non-object, such as an array, yields null, so every
            // lookup below finds nothing; malformed JSON is caught by the outer catch.
            var n = JsonNode.Parse(text) as JsonObject;
            // Authorization is preferred over X-Torveto-Session, and either is preferred over a
            // top-level token field; an empty or whitespace value leaves the stored session
            // unchanged.
            var token = n?["headers"]?["Authorization"]?.ToString() ?? n?["headers"]?["X-Torveto-Session"]?.ToString() ?? n?["token"]?.ToString();
            if (!string.IsNullOrWhiteSpace(token)) CloudCapture.Store.Session = token;
            // Keys are tried in this order and the first valid one wins; a URL with a path is
            // stored as scheme, host and port only.
            foreach (var key in new[] { "baseUrl", "base_url", "url" })
            {
                // Non-string values fail TryGetValue and are skipped, and surrounding whitespace
                // is trimmed before parsing.
                if (n?[key] is JsonValue v && v.TryGetValue<string>(out var url) && Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri) && (uri.Scheme == "http" || uri.Scheme == "https"))
                { App.Relations.SetKv("torveto_api_base", uri.GetLeftPart(UriPartial.Authority)); return; }
            }
        } catch (Exception ex) { Console.Error.WriteLine("[native-session] " + ex.Message); }
    }

    private static void OpenExternal(string? url)
    {
        // A null URL becomes an empty string and fails TryCreate; any scheme other than http or
        // https is dropped without a message.
        if (!Uri.TryCreate(url?.Trim() ?? "", UriKind.Absolute, out var uri)
            || uri.Scheme is not ("http" or "https")) return;
        App.MainController?.PresentExternalUrl(uri, "auto");
    }

    // ==================== 启动 ====================

    public void StartHousekeeping()
    {
        try
        {
            var vals = new[] { "ok", "missing_endpoint", "missing_key", "request_failed" };
            foreach (var v in vals)
            {
                // Within one category, rows sharing a note are reduced to the one with the
                // smallest id; for example, ids 3, 7 and 9 with the same note leave only 3.
                var sql = "DELETE FROM mems WHERE cat=@cat AND id NOT IN (SELECT MIN(id) FROM mems WHERE cat=@cat GROUP BY note)";
                using var cmd = new SqliteCommand(sql, App.Memory.Db);
                cmd.Parameters.AddWithValue("@cat", v);
                cmd.ExecuteNonQuery();
            }
        }
        catch (Exception ex) { Console.Error.WriteLine("[self-review purge] " + ex.Message); }
    }

    // ==================== 主调度 ====================

    private static readonly System.Net.Http.HttpClient AutoCuaAiHttp = new() { Timeout = TimeSpan.FromSeconds(120) };
    private static readonly System.Net.Http.HttpClient MailHttp = new();
    private static readonly System.Net.Http.HttpClient NativeHttp = new();
    private static readonly System.Net.Http.HttpClient AutoCuaHttp = new();
    private static System.Diagnostics.Process? _autoCuaSidecar;

    private static void SaveChatMessage(SyncStore store, string content, string role, string? question = null)
    {
        try
        {
            var db = store.AcquireDb();
            // Ids are "m_" followed by the first 16 hex digits of a GUID, 18 characters in all.
            var msgId = "m_" + Guid.NewGuid().ToString("N").Substring(0, 16);
            var now = DateTimeOffset.Now.ToUnixTimeSeconds();
            using var cmd = new SqliteCommand("INSERT INTO chats (id, role, content, created_at, question) VALUES (@id, @role, @content, @ts, @q)", db);
            cmd.Parameters.AddWithValue("@id", msgId);
            cmd.Parameters.AddWithValue("@role", role);
            // Content is cut to its first 2000 characters and the question to its first 1000; a
            // missing question is stored as SQL NULL.
            cmd.Parameters.AddWithValue("@content", content[..Math.Min(content.Length, 2000)]);
            cmd.Parameters.AddWithValue("@ts", now);
            cmd.Parameters.AddWithValue("@q", question is null ? DBNull.Value : question[..Math.Min(question.Length, 1000)]);
            cmd.ExecuteNonQuery();
        }
        catch (Exception ex) { Console.Error.WriteLine("[chat-save] " + ex.Message); }
    }

    // static files
    private void LoadStaticFiles()
    {
        // Only logs when the core is inactive; nothing is loaded here.
        if (!Torveto.Services.Core.TorvetoCore.IsActive) { Console.Error.WriteLine("[torveto-static] 内容引擎未初始化"); }
    }
}
