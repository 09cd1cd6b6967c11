using Torveto.Services.Meeting;

namespace Torveto.Services;

public partial class MemoryService
{
    public MeetingSettings Meeting => throw new NotImplementedException("issue 6");

    /// <summary>Saves a finished meeting in the meeting table; returns the saved place the recorder shows.</summary>
    public string SaveMeeting(Memory.SavedMeeting meeting) => throw new NotImplementedException("issue 6");

    public void AppendTranscriptSegment(DateTimeOffset sessionStart, string text, long timestamp) => throw new NotImplementedException("issue 6");
}
