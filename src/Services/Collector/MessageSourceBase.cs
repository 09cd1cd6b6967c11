using System.Security.Cryptography;
using System.Text;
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
}
