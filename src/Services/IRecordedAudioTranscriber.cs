/*
 * Declares a transcriber contract, named by ProviderId, that turns a transcription request into a
 * result through a cancellable ValueTask.
 */
using System.Threading;
using System.Threading.Tasks;

namespace BrinoRex.Core.Services
{
    public interface IRecordedAudioTranscriber
    {
        string ProviderId { get; }

        ValueTask<SpeechTranscriptionResult> TranscribeAsync(
            SpeechTranscriptionRequest request,
            CancellationToken cancellationToken = default);
    }
}
