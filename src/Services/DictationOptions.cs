namespace BrinoRex.Core.Services;

/// <summary>
/// Options for one dictation; OnLevels receives recent audio input levels while listening.
/// </summary>
public sealed record DictationOptions(
    string? Language = null,
    bool Continuous = false,
    bool InterimResults = true,
    Func<IReadOnlyList<double>, Task>? OnLevels = null,
    string? AudioInputDeviceId = null);

/// <summary>
/// An audio input that dictation can listen on.
/// </summary>
public sealed record DictationAudioInputDevice(
    string Id,
    string Name,
    bool IsDefault = false,
    bool IsSelected = false,
    bool IsSelectable = true);

/// <summary>
/// Options for a streaming speech recognition session.
/// </summary>
public sealed record SpeechRecognitionOptions(
    string? Language = null,
    bool Continuous = false,
    bool InterimResults = true,
    string? AudioInputDeviceId = null);
