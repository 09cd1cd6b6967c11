using System.Text.Json;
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

    /// <summary>
    /// Reads every *.json file in the drop folder as one SMS; its id comes from sender, time and
    /// body, so a kept file read again is a repeat. A missing folder returns an empty result.
    /// </summary>
    public async Task<IEnumerable<CollectedMessage>> FetchNewAsync(CancellationToken ct = default)
    {
        if (!Directory.Exists(DropFolder)) return [];
        var results = new List<CollectedMessage>();
        foreach (var file in Directory.GetFiles(DropFolder, "*.json"))
        {
            try
            {
                var sms = JsonSerializer.Deserialize<SmsPayload>(await File.ReadAllTextAsync(file, ct), Torveto.Services.Web.LocalApi.JsonOptions)!;
                var message = new CollectedMessage
                {
                    MessageId = MakeStableId(MessageType.SMS, $"{sms.From}|{sms.TimestampUtc}|{sms.Body}"),
                    Source = file,
                    Type = MessageType.SMS,
                    Author = sms.From ?? "",
                    Content = sms.Body ?? "",
                    // A missing time (0) stays empty, so the collector saves the record with the current time.
                    TimestampUtc = sms.TimestampUtc == 0 ? "" : DateTimeOffset.FromUnixTimeSeconds(sms.TimestampUtc).ToString("o")
                };
                if (sms.Operator != null) message.Metadata["operator"] = sms.Operator;
                results.Add(message);
                if (DeleteAfterProcess) File.Delete(file);
            }
            catch (Exception ex)
            {
                RuntimeLog.Warn($"[LocalFileQueueSmsSource] skip {file}: {ex.Message}");
            }
        }
        return results;
    }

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
