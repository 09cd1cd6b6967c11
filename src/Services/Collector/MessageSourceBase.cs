using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Torveto.Models;

namespace Torveto.Services.Collector;

/// <summary>
/// The poll bookkeeping shared by the sources; each source adds its Name and FetchNewAsync.
/// </summary>
public abstract class MessageSourceBase
{
    public bool IsEnabled { get; set; } = true;
    public string PluginId => GetType().Name;

    /// <summary>
    /// A null time means no previous collection, so the source collects without a lower bound.
    /// </summary>
    public DateTimeOffset? LastPolled { get; private set; }

    public void MarkPolled() => LastPolled = DateTimeOffset.UtcNow;

    /// <summary>
    /// The same type and key always give the same id.
    /// </summary>
    public static string MakeStableId(MessageType type, string key) =>
        $"{type}-{Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(key)))}";

    /// <summary>
    /// A chat app's export as it leaves it in folder: *.jsonl files, one message a line
    /// ({"from": …, "text": …, "time": ISO 8601}). The id comes from the line, so a line read again
    /// is a repeat; a line that is not such JSON is skipped.
    /// </summary>
    protected static async Task<IEnumerable<CollectedMessage>> ReadExportAsync(string? folder, string source, MessageType type, CancellationToken ct)
    {
        if (!Directory.Exists(folder)) return [];
        var results = new List<CollectedMessage>();
        foreach (var file in Directory.GetFiles(folder, "*.jsonl"))
            foreach (var line in await File.ReadAllLinesAsync(file, ct))
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                try
                {
                    var m = JsonSerializer.Deserialize<ChatLine>(line, Torveto.Services.Web.LocalApi.JsonOptions)!;
                    results.Add(new CollectedMessage
                    {
                        MessageId = MakeStableId(type, source + line), Source = source, Type = type,
                        Author = m.From ?? "", Content = m.Text ?? "", TimestampUtc = m.Time ?? ""
                    });
                }
                catch (JsonException ex) { RuntimeLog.Warn($"[{source}] skip line in {file}: {ex.Message}"); }
            }
        return results;
    }

    private sealed record ChatLine(string? From, string? Text, string? Time);
}
