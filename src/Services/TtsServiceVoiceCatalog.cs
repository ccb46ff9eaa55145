/*
 * Lists the platform TTS service's voices, optionally filtered by language as the service
 * interprets it. Each voice is mapped to a TextToSpeechVoiceDescriptor tagged with the system-tts
 * provider id. The descriptor defaults mark every voice as local and not needing the network, and
 * only the quality tier is inferred.
 */
namespace BrinoRex.Core.Services;

/// <summary>
/// Voice catalog for routed text-to-speech providers.
/// </summary>
public sealed class TtsServiceVoiceCatalog : ITextToSpeechVoiceCatalog
{
    private readonly ITtsService _ttsService;

    public TtsServiceVoiceCatalog(ITtsService ttsService)
    {
        _ttsService = ttsService ?? throw new ArgumentNullException(nameof(ttsService));
    }

    public string ProviderId => "system-tts";

    public async ValueTask<IReadOnlyList<TextToSpeechVoiceDescriptor>> GetVoicesAsync(
        string? language = null,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var voices = await _ttsService.GetVoicesAsync(language).ConfigureAwait(false);
        return voices.Select(voice => new TextToSpeechVoiceDescriptor(
            voice.Id,
            voice.Name,
            voice.Language,
            voice.Gender,
            ProviderId,
            QualityTier: InferSystemQualityTier(voice))).ToList();
    }

    /// <summary>
    /// A voice is system-enhanced when its id or name contains premium, enhanced or neural in any
    /// case; a name like "Ava (Enhanced)" matches, and everything else is system. The space between
    /// id and name keeps a word split across them from matching.
    /// </summary>
    private static string InferSystemQualityTier(TtsVoice voice)
    {
        var text = $"{voice.Id} {voice.Name}";
        return text.Contains("premium", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("enhanced", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("neural", StringComparison.OrdinalIgnoreCase)
            ? "system-enhanced"
            : "system";
    }
}
