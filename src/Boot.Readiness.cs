/*
 * Reports the app's boot state: the boot error, a short diagnostics text, the data directory, and
 * a wait that starts the backend and then waits for readiness or a timeout. It also holds three
 * small helpers. DataDirectory makes the app's own folder under a root. AppEnv finds the user's
 * Documents folder. MimeTable turns a data: URL header into a share file name.
 */
using System.Text;
using Torveto.Services.Web;

namespace Torveto;

public static partial class BootiOS {
    private static Exception? _bootError;
    /// <summary>
    /// Continuations of awaits on this task run asynchronously, not inline on the thread that
    /// completes it.
    /// </summary>
    private static readonly TaskCompletionSource _ready = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>启动失败时的异常；壳据此显示错误而不是重试面板。</summary>
    public static Exception? Error => _bootError;

    /// <summary>启动状态的几行诊断：数据目录、来源、是否就绪、最后的错误。</summary>
    public static string? Diagnostics {
        get {
            var sb = new StringBuilder();
            // A null data directory prints as "-".
            sb.Append("dataDir=").Append(DataDir ?? "-").Append('\n');
            sb.Append("origin=").Append(Origin).Append('\n');
            // Three lines normally; a fourth error line is added only when LastError is non-empty.
            sb.Append("ready=").Append(Ready);
            if (!string.IsNullOrEmpty(LastError)) sb.Append('\n').Append("error=").Append(LastError);
            return sb.ToString();
        }
    }

    public static string? DataDir => App.DataDir;

    /// <summary>第一次需要后端时启动它，然后最多等 timeout 让它就绪（或失败）。</summary>
    public static async Task WaitReadyAsync(TimeSpan timeout) {
        Start();
        // Returns without throwing whether the task completed, faulted or the timeout elapsed, so
        // callers must check Error or Ready afterwards; the delay is not cancelled.
        await Task.WhenAny(_ready.Task, Task.Delay(timeout)).ConfigureAwait(false);
    }

    /// <summary>随 app 打包的前端（Content/index.html）。</summary>
    private static string BackendFilesDir() => Path.Combine(AppContext.BaseDirectory, "Content");
}

public static class DataDirectory {
    /// <summary>数据根目录下 app 自己的数据目录（不存在时创建）。</summary>
    public static string DataDirFor(string root) {
        var dir = Path.Combine(root, "Torveto");
        // Does nothing when the folder already exists.
        Directory.CreateDirectory(dir);
        return dir;
    }
}

public static class AppEnv {
    public static class IosPlatform {
        /// <summary>app 的文档目录（这里是用户的 Documents，不存在时创建）。</summary>
        public static string ResolveDataRoot() =>
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.Create);
    }
}

/// <summary>分享文件的文件名：按 data: URL 头里的 MIME 类型取扩展名。</summary>
public static class MimeTable {
    /// <summary>
    /// Lookups ignore case, so "Image/PNG" matches "image/png".
    /// </summary>
    private static readonly Dictionary<string, string> Extensions = new(StringComparer.OrdinalIgnoreCase) {
        ["text/plain"] = "txt",
        ["text/markdown"] = "md",
        ["text/csv"] = "csv",
        ["text/html"] = "html",
        ["application/json"] = "json",
        ["application/pdf"] = "pdf",
        ["image/png"] = "png",
        ["image/jpeg"] = "jpg",
    };

    /// <summary>"data:text/plain;base64" 加 "torveto-export" 得 "torveto-export.txt"；未知类型用 .bin。</summary>
    public static string ResolveShareFileName(string header, string baseName) {
        // For "DATA:Image/PNG", the prefix check ignores case and strips it to "Image/PNG", which
        // has no ';' and maps to png; a header without "data:" is looked up as it is, and
        // "application/zip" gives .bin.
        var mime = header.StartsWith("data:", StringComparison.OrdinalIgnoreCase) ? header[5..] : header;
        var semi = mime.IndexOf(';');
        if (semi >= 0) mime = mime[..semi];
        return $"{baseName}.{(Extensions.TryGetValue(mime.Trim(), out var ext) ? ext : "bin")}";
    }
}
