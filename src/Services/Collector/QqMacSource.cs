using Torveto.Models;

namespace Torveto.Services.Collector;

public class QqMacSource : MessageSourceBase, IMessageSource
{
    public string Name => "QQ";

    /// <summary>Where QQ leaves its chat export; from the settings (QqFolder).</summary>
    public string? Folder { get; set; } = App.Config?.QqFolder;

    public Task<IEnumerable<CollectedMessage>> FetchNewAsync(CancellationToken ct = default) =>
        ReadExportAsync(Folder, Name, MessageType.Text, ct);
}
