/*
 * Declares the text-to-speech contracts: an output mode enum, a renderer that synthesizes a
 * request or stops, and a voice catalog that lists voices, optionally for one language. The
 * renderer and the catalog each carry a ProviderId.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace BrinoRex.Core.Services
{
    /// <summary>
    /// SpeakNow is 0 and is therefore the default value of an unset field.
    /// </summary>
    public enum TextToSpeechOutputMode
    {
        SpeakNow,
        AudioFile
    }

    public interface ITextToSpeechRenderer
    {
        string ProviderId { get; }

        ValueTask<TextToSpeechResult> SynthesizeAsync(
            TextToSpeechRequest request,
            CancellationToken cancellationToken = default);

        ValueTask StopAsync(CancellationToken cancellationToken = default);
    }

    public interface ITextToSpeechVoiceCatalog
    {
        string ProviderId { get; }

        ValueTask<IReadOnlyList<TextToSpeechVoiceDescriptor>> GetVoicesAsync(
            string language = null,
            CancellationToken cancellationToken = default);
    }
}
