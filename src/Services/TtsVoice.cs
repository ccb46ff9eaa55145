namespace BrinoRex.Core.Services;

/// <summary>
/// A voice offered by the platform TTS service.
/// </summary>
public sealed record TtsVoice(string Id, string Name, string Language, TtsVoiceGender Gender = TtsVoiceGender.Unspecified);

/// <summary>
/// Options for one utterance; a null VoiceId leaves the choice to the platform.
/// </summary>
public sealed record TtsOptions(string? VoiceId = null, double Rate = 1.0, double Pitch = 1.0);

/// <summary>
/// Per-language TTS settings, keyed by language code in ITtsService.SetOptions.
/// </summary>
public sealed record TtsLangOptions(string? VoiceId = null, TtsVoiceGender? Gender = null);
