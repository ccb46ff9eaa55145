namespace BrinoRex.Core.Services;

/// <summary>
/// Routing-safe text-to-speech request.
/// </summary>
public sealed record TextToSpeechRequest(
    string Text,
    string? Language = null,
    string? VoiceId = null,
    TtsVoiceGender PreferredGender = TtsVoiceGender.Unspecified,
    double Rate = 1.0,
    double Pitch = 1.0,
    int Speed = TtsSpeed.Normal,
    TextToSpeechOutputMode OutputMode = TextToSpeechOutputMode.SpeakNow);

/// <summary>
/// Result of a text-to-speech operation.
/// </summary>
public sealed record TextToSpeechResult(
    string ProviderId,
    bool IsLocal,
    bool WasPlayed,
    string? VoiceId = null,
    string? AudioMimeType = null,
    byte[]? AudioContent = null,
    Uri? AudioUri = null);

/// <summary>
/// Voice metadata returned by local or cloud TTS providers.
/// </summary>
public sealed record TextToSpeechVoiceDescriptor(
    string Id,
    string Name,
    string Language,
    TtsVoiceGender Gender,
    string ProviderId,
    bool IsLocal = true,
    bool RequiresNetwork = false,
    string QualityTier = "system",
    string? Family = null);
