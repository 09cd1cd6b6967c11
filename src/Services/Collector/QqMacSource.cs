using Torveto.Models;

namespace Torveto.Services.Collector;

public class QqMacSource : MessageSourceBase, IMessageSource
{
    public string Name => "QQ";

    public Task<IEnumerable<CollectedMessage>> FetchNewAsync(CancellationToken ct = default) =>
        throw new NotImplementedException("issue 8");
}
