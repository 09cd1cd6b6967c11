using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Torveto.Models;

namespace Torveto.Services.Collector;

public interface IMessageSource
{
    string Name { get; }
    MessageType Type { get; }
    /// <summary>
    /// A null time means no previous collection, so the source collects without a lower bound.
    /// </summary>
    Task<IEnumerable<CollectedMessage>> CollectAsync(DateTimeOffset? lastCollectionTime, CancellationToken ct = default);
    Task<bool> TestConnectionAsync(CancellationToken ct = default);
}
