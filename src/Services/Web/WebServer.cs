/*
 * Serves files from one folder over HttpListener. RunAsync starts listening and then answers
 * requests one at a time on a background task, mapping each URL path to a file inside the folder.
 * The listener binds to the given host and port plus any extra prefixes.
 */
using System.Net;

namespace Torveto.Services.Web;

/// <summary>进程内的本地 HTTP 服务器：把打包的前端静态文件提供给 WebView。</summary>
public sealed class WebServer
{
    public const int BackendPort = 5317;

    private static readonly Dictionary<string, string> ContentTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        [".html"] = "text/html; charset=utf-8",
        [".js"] = "text/javascript; charset=utf-8",
        [".css"] = "text/css; charset=utf-8",
        [".json"] = "application/json",
        [".png"] = "image/png",
        [".svg"] = "image/svg+xml",
    };

    private readonly string _filesDir;
    private readonly HttpListener _listener = new();

    public WebServer(LocalApi api, IReadOnlyList<string> prefixes, string filesDir, int port, string bindHost)
    {
        // The folder is stored as a full path so the containment check in Serve compares full
        // paths on both sides.
        _filesDir = Path.GetFullPath(filesDir);
        _listener.Prefixes.Add($"http://{bindHost}:{port}/");
        foreach (var prefix in prefixes) _listener.Prefixes.Add(prefix);
    }

    public static string OriginFor(int port) => $"http://127.0.0.1:{port}";

    /// <summary>开始监听（端口被占用时这里就抛出），之后在后台逐个应答请求。</summary>
    public Task RunAsync()
    {
        _listener.Start();
        return Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync().ConfigureAwait(false); }
                catch (Exception) when (!_listener.IsListening) { return; }
                // A failing request is logged and the loop goes on. The response is closed in
                // every case, which sends either the 404 or the written body.
                try { Serve(ctx); }
                catch (Exception ex) { App.LogInfo($"web server request failed: {ex.Message}"); }
                finally { ctx.Response.Close(); }
            }
        });
    }

    private void Serve(HttpListenerContext ctx)
    {
        // Percent escapes are decoded before joining, so /css/a%20b.css looks for "css/a b.css";
        // the root path serves index.html.
        var rel = Uri.UnescapeDataString(ctx.Request.Url?.AbsolutePath ?? "/").TrimStart('/');
        if (rel.Length == 0) rel = "index.html";
        // GetFullPath resolves .. segments before the check below, so a path that climbs out of
        // the folder gets a 404.
        var path = Path.GetFullPath(Path.Combine(_filesDir, rel));
        // Only files inside the bundled front end are served.
        if (!path.StartsWith(_filesDir + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists(path))
        {
            ctx.Response.StatusCode = 404;
            return;
        }
        var bytes = File.ReadAllBytes(path);
        // Extension lookup ignores case, so .PNG is sent as image/png; unknown extensions go out
        // as application/octet-stream.
        ctx.Response.ContentType = ContentTypes.GetValueOrDefault(Path.GetExtension(path), "application/octet-stream");
        ctx.Response.ContentLength64 = bytes.Length;
        ctx.Response.OutputStream.Write(bytes);
    }
}
