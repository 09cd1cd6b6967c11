/*
 * Turns text files in a local folder into meeting-note messages. Each fetch runs on a worker
 * thread, lists files matching FilePattern under WatchFolder (subfolders too when Recursive),
 * keeps only those written after LastPolled, and reads each into a CollectedMessage. A missing
 * folder yields an empty result, and a file that fails to read is logged and skipped so the rest
 * still come through.
 */
using Torveto.Models;

namespace Torveto.Services.Collector;

/// <summary>
/// A demo/default message source that scans a local folder for recently modified
/// .md or .txt files and treats each as a MeetingNote.
/// </summary>
public partial class LocalFileMeetingSource : MessageSourceBase, IMessageSource
{
    public string WatchFolder { get; }
    public string FilePattern { get; }
    public bool Recursive { get; }

    /// <summary>
    /// By default every *.txt file in the whole folder tree is scanned; other extensions need an
    /// explicit pattern.
    /// </summary>
    public LocalFileMeetingSource(string watchFolder, string filePattern = "*.txt", bool recursive = true)
    {
        WatchFolder = watchFolder;
        FilePattern = filePattern;
        Recursive = recursive;
    }

    public string Name => "本地文件夹（文本/Markdown）";
    public MessageType Type => MessageType.MeetingNote;

    public Task<IEnumerable<CollectedMessage>> FetchNewAsync(CancellationToken ct = default)
    {
        // The scan runs on a worker thread; files are read asynchronously inside it.
        return Task.Run<IEnumerable<CollectedMessage>>(async () =>
        {
            if (!Directory.Exists(WatchFolder)) return Enumerable.Empty<CollectedMessage>();

                var results = new List<CollectedMessage>();
                var searchOption = Recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
                var files = Directory.GetFiles(WatchFolder, FilePattern, searchOption);

                foreach (var file in files)
                {
                    // Cancellation stops the scan between files and returns whatever was already
                    // collected.
                    if (ct.IsCancellationRequested) break;

                    var info = new FileInfo(file);
                    // The strict comparison skips a file whose last write equals LastPolled, as
                    // well as older ones.
                    if (info.LastWriteTimeUtc <= LastPolled) continue;

                    try
                    {
                        var content = await File.ReadAllTextAsync(file, ct);
                        if (string.IsNullOrWhiteSpace(content)) continue;

                        // The id is built from the type and full path, not the content. Content is
                        // capped at 8000 characters, so a 10,000-character file keeps its first
                        // 8000.
                        results.Add(new CollectedMessage
                        {
                            MessageId = MakeStableId(MessageType.MeetingNote, info.FullName),
                            Source = info.FullName,
                            Type = MessageType.MeetingNote,
                            TimestampUtc = info.LastWriteTimeUtc.ToString("o"),
                            Subject = info.Name,
                            Content = content.Length > 8000 ? content[..8000] : content
                        });
                    }
                    catch (Exception ex)
                    {
                        RuntimeLog.Warn($"[LocalFileMeetingSource] skip {info.FullName}: {ex.Message}");
                    }
                }

                return results;
        });
    }
}
