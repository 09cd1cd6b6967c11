using Torveto.Models;

namespace Torveto.Services.Collector;

public class WeChatMacSource : MessageSourceBase, IMessageSource
{
    public string Name => "WeChat";

    public Task<IEnumerable<CollectedMessage>> FetchNewAsync(CancellationToken ct = default) =>
        throw new NotImplementedException("issue 8");
}
