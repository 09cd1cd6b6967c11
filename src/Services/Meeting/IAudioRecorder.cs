/*
 * Recording states plus the contract for a recorder that starts asynchronously, raises audio
 * segments and errors as events, and returns a final segment when stopped.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Torveto.Services.Meeting;

public enum RecordingState { Idle, Recording, Stopping, Preparing }

public interface IAudioRecorder : IDisposable
{
    bool IsRecording { get; }
    event EventHandler<AudioSegment> SegmentReady;
    event EventHandler<Exception> RecordingError;
    Task StartAsync(CancellationToken cancellationToken = default);
    Task<AudioSegment> StopAsync();
}
