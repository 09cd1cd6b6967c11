/*
 * Contract for transcribing one WAV audio buffer in a given language into text.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Torveto.Services.Meeting;

public interface ISpeechToTextService
{
    Task<string> TranscribeAsync(byte[] wavAudio, string language, CancellationToken cancellationToken = default);
}
