using Torveto.Models;

namespace Torveto.Services.Collector;

public class TelegramMacSource : MessageSourceBase, IMessageSource
{
    public string Name => "Telegram";

    /// <summary>Where Telegram leaves its chat export; from the settings (TelegramFolder).</summary>
    public string? Folder { get; set; } = App.Config?.TelegramFolder;

    public Task<IEnumerable<CollectedMessage>> FetchNewAsync(CancellationToken ct = default) =>
        ReadExportAsync(Folder, Name, MessageType.Text, ct);
}
