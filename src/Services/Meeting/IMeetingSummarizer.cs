/*
 * Contract for turning a full meeting transcript, optionally with the previous summary, into raw
 * summary text.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Torveto.Services.Meeting;

public interface IMeetingSummarizer
{
    Task<string> GetRawAsync(string fullTranscript, string? previousSummary, CancellationToken cancellationToken = default);
}
