using Torveto.Models;

namespace Torveto.Services.Collector;

public class LocalFileQueueSmsSource : MessageSourceBase, IMessageSource
{
    public string DropFolder { get; }
    public bool DeleteAfterProcess { get; }

    public string Name => "Local-File-Queue-SMS";
    public MessageType Type => MessageType.SMS; // Treat drops as SMS for analysis

    /// <summary>
    /// When deleteAfterProcess is false, processed files are kept in dropFolder.
    /// </summary>
    public LocalFileQueueSmsSource(string dropFolder, bool deleteAfterProcess = false)
    {
        DropFolder = dropFolder;
        DeleteAfterProcess = deleteAfterProcess;
    }

    public Task<IEnumerable<CollectedMessage>> FetchNewAsync(CancellationToken ct = default) =>
        throw new NotImplementedException("issue 8");

    // Tiny JSON shape we recognize in a dropped file.
    private class SmsPayload
    {
        public string? From { get; set; }
        public string? Body { get; set; }
        /// <summary>
        /// A Unix-style numeric time in UTC. A missing value deserializes as 0.
        /// </summary>
        public long TimestampUtc { get; set; }
        public string? Operator { get; set; }
    }
}
