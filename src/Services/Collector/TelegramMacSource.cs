using Torveto.Models;

namespace Torveto.Services.Collector;

public class TelegramMacSource : MessageSourceBase, IMessageSource
{
    public string Name => "Telegram";

    public Task<IEnumerable<CollectedMessage>> FetchNewAsync(CancellationToken ct = default) =>
        throw new NotImplementedException("issue 8");
}
