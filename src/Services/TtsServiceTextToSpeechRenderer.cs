/*
 * Adapts the platform ITtsService to the renderer interface by turning a TextToSpeechRequest into
 * TtsOptions and speaking it at once. SynthesizeAsync resolves a voice, scales and clamps rate and
 * pitch, then awaits playback, while StopAsync forwards to the service. Results never carry audio
 * bytes or a URI.
 */
namespace BrinoRex.Core.Services;

/// <summary>
/// Renderer adapter backed by the platform TTS service.
/// </summary>
public sealed class TtsServiceTextToSpeechRenderer : ITextToSpeechRenderer
{
    private readonly ITtsService _ttsService;

    public TtsServiceTextToSpeechRenderer(ITtsService ttsService)
    {
        _ttsService = ttsService ?? throw new ArgumentNullException(nameof(ttsService));
    }

    public string ProviderId => "system-tts";

    public async ValueTask<TextToSpeechResult> SynthesizeAsync(
        TextToSpeechRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();

        // Blank text returns a not-played result without calling the service, even when OutputMode
        // would otherwise be rejected.
        if (string.IsNullOrWhiteSpace(request.Text))
        {
            return new TextToSpeechResult(ProviderId, IsLocal: true, WasPlayed: false);
        }

        // The platform TTS service can only speak aloud; it has no audio to hand back.
        if (request.OutputMode != TextToSpeechOutputMode.SpeakNow)
        {
            throw new NotSupportedException("The system TTS service can only speak immediately; it cannot render audio output.");
        }

        var voiceId = request.VoiceId;
        // An explicit VoiceId wins. Without one, the best voice for the language and preferred
        // gender is looked up. With neither, a null voice leaves the choice to the service
        // default.
        if (string.IsNullOrWhiteSpace(voiceId) && !string.IsNullOrWhiteSpace(request.Language))
        {
            var voice = _ttsService.FindBestVoice(request.Language, request.PreferredGender, false);
            voiceId = voice?.Id;
        }

        // Speed multiplies Rate before clamping, so Rate 8.0 with Fast gives 12.0, which is then
        // clamped to 10.0.
        var rate = ApplySpeed(request.Rate, request.Speed);
        var options = new TtsOptions(
            string.IsNullOrWhiteSpace(voiceId) ? null : voiceId,
            Math.Clamp(rate, 0.1, 10.0),
            Math.Clamp(request.Pitch, 0.0, 2.0));

        await _ttsService.SpeakAsync(request.Text, options).ConfigureAwait(false);
        return new TextToSpeechResult(
            ProviderId,
            IsLocal: true,
            WasPlayed: true,
            VoiceId: options.VoiceId);
    }

    public async ValueTask StopAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        await _ttsService.StopAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Any speed other than Slow or Fast leaves the rate unchanged.
    /// </summary>
    private static double ApplySpeed(double rate, int speed)
    {
        return speed switch
        {
            TtsSpeed.Slow => rate * 0.5,
            TtsSpeed.Fast => rate * 1.5,
            _ => rate,
        };
    }
}
