/*
 * Writes finished meetings as rows in the meeting table, and appends live transcript lines to one
 * temp file per session.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Torveto.Data;
using Torveto.Services.Meeting;

namespace Torveto.Services;

public partial class MemoryService
{
    /// <summary>
    /// Loads the meeting settings afresh on every access. SaveMeeting reads it for the language
    /// hint.
    /// </summary>
    public MeetingSettings Meeting => MeetingSettings.Load(out _);

    /// <summary>Saves a finished meeting in the meeting table; returns the saved place the recorder shows.</summary>
    public string SaveMeeting(Memory.SavedMeeting meeting)
    {
        var id = Guid.NewGuid().ToString("N");
        // Blank lines are dropped and each line is trimmed. So segments_json holds only non-empty
        // lines, while plain_transcript keeps the raw text.
        var lines = meeting.RawTranscript.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        using var cmd = new SqliteCommand(@"
INSERT INTO meeting (user_id, id, created_at_iso, title, duration_ms, language_hint, segments_json, plain_transcript,
                     ai_summary, ai_digested_at, chars)
VALUES (@uid, @id, @created, @title, @duration, @lang, @segments, @plain, @summary, @digested, @chars);", Db);
        cmd.Parameters.AddWithValue("@uid", Data.Storage.UserRemoteScope.Of(null, Data.Sync.TorvetoDataPaths.Current));
        cmd.Parameters.AddWithValue("@id", id);
        cmd.Parameters.AddWithValue("@created", meeting.StartTime.UtcDateTime.ToString(Data.Db.IsoFormat, System.Globalization.CultureInfo.InvariantCulture));
        // The title uses the start time in its own offset, while created_at_iso uses UTC.
        cmd.Parameters.AddWithValue("@title", $"会议 {meeting.StartTime:yyyy-MM-dd HH:mm}");
        // An end before the start gives a negative duration. The cast drops fractions of a
        // millisecond.
        cmd.Parameters.AddWithValue("@duration", (long)(meeting.EndTime - meeting.StartTime).TotalMilliseconds);
        cmd.Parameters.AddWithValue("@lang", Meeting.Language);
        cmd.Parameters.AddWithValue("@segments", JsonSerializer.Serialize(lines));
        cmd.Parameters.AddWithValue("@plain", meeting.RawTranscript);
        // Without a summary, both the summary text and the digest time are stored as NULL.
        cmd.Parameters.AddWithValue("@summary", (object?)meeting.Summary?.RawText ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@digested", meeting.Summary is null ? DBNull.Value : Timestamp.Now());
        // chars counts the UTF-16 code units of the raw transcript, not of the trimmed lines.
        cmd.Parameters.AddWithValue("@chars", meeting.RawTranscript.Length);
        cmd.ExecuteNonQuery();
        // Returns the fresh 32-hex-digit id, the same value stored in the id column.
        return id;
    }

    /// <summary>
    /// 每句字幕随到随记进会记临时文件夹（每场一个文件，一行一句），录音中断时字幕也不丢。
    /// </summary>
    public void AppendTranscriptSegment(DateTimeOffset sessionStart, string text, long timestamp) =>
        File.AppendAllText(Path.Combine(AppPaths.MeetingTempDirectory, $"transcript-{sessionStart:yyyyMMdd-HHmmss}.txt"),
            $"{timestamp}\t{text}\n");
}
