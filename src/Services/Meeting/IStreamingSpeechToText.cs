/*
 * Contracts for streaming transcription: a service that is started for a language, fed PCM chunks
 * and stopped, raising interim text, finished sentences and errors; and a source raising PCM
 * chunks.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Torveto.Services.Meeting;

/// <summary>实时语音转写服务（WebSocket 流式 ASR）。</summary>
public interface IStreamingSpeechToText : IAsyncDisposable
{
    event Action<string>? PartialText;
    event Action<TranscriptSegment>? SentenceFinalized;
    event Action<Exception>? Error;

    Task StartAsync(string language, CancellationToken cancellationToken = default);
    void Push(byte[] pcm);
    Task StopAsync(CancellationToken cancellationToken = default);
}

public interface IStreamingAudioSource
{
    event Action<byte[]> PcmChunkReady;
}
