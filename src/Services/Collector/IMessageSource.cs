/*
 * Contract for a message source a collector polls: whether it is enabled, its plugin id and name,
 * fetching new messages, and marking that a poll happened.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Torveto.Models;

namespace Torveto.Services.Collector;

public interface IMessageSource
{
    bool IsEnabled { get; }
    string PluginId { get; }
    string Name { get; }
    Task<IEnumerable<CollectedMessage>> FetchNewAsync(CancellationToken ct = default);
    void MarkPolled();
}
