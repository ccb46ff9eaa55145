/*
 * Declares a streaming recognizer contract that reports support and starts a recognition session.
 * Its options parameter defaults to null.
 */
using System.Threading;
using System.Threading.Tasks;

namespace BrinoRex.Core.Services
{
    public interface IStreamingSpeechRecognizer
    {
        bool IsSupported { get; }

        ValueTask<SpeechRecognitionSession> StartAsync(
            SpeechRecognitionOptions options = null,
            CancellationToken cancellationToken = default);
    }
}
