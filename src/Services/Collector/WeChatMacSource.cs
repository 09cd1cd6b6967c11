using Torveto.Models;

namespace Torveto.Services.Collector;

public class WeChatMacSource : MessageSourceBase, IMessageSource
{
    public string Name => "WeChat";

    /// <summary>Where WeChat leaves its chat export; from the settings (WeChatFolder).</summary>
    public string? Folder { get; set; } = App.Config?.WeChatFolder;

    public Task<IEnumerable<CollectedMessage>> FetchNewAsync(CancellationToken ct = default) =>
        ReadExportAsync(Folder, Name, MessageType.WeChat, ct);
}
