/*
 * Builds availability reports for speech-to-text and text-to-speech providers, each returned as a
 * one-element list of capability statuses. The SpeechAnalyzer, Android and Windows providers
 * compute their status synchronously with no I/O, so their ValueTasks are already complete. The
 * system TTS provider instead queries the voice catalog and maps the voice count, or any failure,
 * onto a status. Every status carries a provider id, a capability id, a status value, a reason
 * code and user and developer messages.
 */
using BrinoRex.AI.Abstractions;

namespace BrinoRex.Core.Services;

public sealed class AppleSpeechAnalyzerAvailabilityProvider : IBrinoRexPlatformAIAvailabilityProvider
{
    public ValueTask<IReadOnlyList<BrinoRexPlatformAICapabilityStatus>> GetStatusesAsync(
        CancellationToken cancellationToken = default)
    {
        return ValueTask.FromResult<IReadOnlyList<BrinoRexPlatformAICapabilityStatus>>(new[] { Status() });
    }

    private static BrinoRexPlatformAICapabilityStatus Status()
    {
        // True only on iOS or Mac Catalyst at major version 26 or later; on Android or Windows
        // both checks return false, giving Unsupported with reason "requires-apple-26".
        var supported = OperatingSystem.IsIOSVersionAtLeast(26) ||
            OperatingSystem.IsMacCatalystVersionAtLeast(26);

        return new BrinoRexPlatformAICapabilityStatus
        {
            ProviderId = "apple-speech-analyzer",
            CapabilityId = "stt.streaming-recorded",
            Status = supported ? BrinoRexPlatformAIStatus.Available : BrinoRexPlatformAIStatus.Unsupported,
            ReasonCode = supported ? "available" : "requires-apple-26",
            UserMessage = supported ? "Apple SpeechAnalyzer is available." : "Apple SpeechAnalyzer requires iOS/macOS 26 platform APIs.",
            DeveloperMessage = "SpeechAnalyzer provider spike."
        };
    }

    private static BrinoRexPlatformAICapabilityStatus Unsupported(string providerId, string message)
    {
        return new BrinoRexPlatformAICapabilityStatus
        {
            ProviderId = providerId,
            CapabilityId = "stt.streaming-recorded",
            Status = BrinoRexPlatformAIStatus.Unsupported,
            ReasonCode = "unsupported-os",
            UserMessage = message,
            DeveloperMessage = message
        };
    }
}

public sealed class AndroidOnDeviceSpeechRecognizerAvailabilityProvider : IBrinoRexPlatformAIAvailabilityProvider
{
    public ValueTask<IReadOnlyList<BrinoRexPlatformAICapabilityStatus>> GetStatusesAsync(
        CancellationToken cancellationToken = default)
    {
        return ValueTask.FromResult<IReadOnlyList<BrinoRexPlatformAICapabilityStatus>>(new[] { Status() });
    }

    private static BrinoRexPlatformAICapabilityStatus Status()
    {
        // No platform check is made here, so this provider reports Unsupported with reason
        // "unsupported-os" on every platform, Android included.
        return Unsupported(
            "android-on-device-speech-recognizer",
            "Android on-device SpeechRecognizer is only available on Android targets.");
    }

    private static BrinoRexPlatformAICapabilityStatus Unsupported(string providerId, string message)
    {
        return new BrinoRexPlatformAICapabilityStatus
        {
            ProviderId = providerId,
            CapabilityId = "stt.streaming",
            Status = BrinoRexPlatformAIStatus.Unsupported,
            ReasonCode = "unsupported-os",
            UserMessage = message,
            DeveloperMessage = message
        };
    }
}

public sealed class WindowsMediaSpeechRecognitionAvailabilityProvider : IBrinoRexPlatformAIAvailabilityProvider
{
    public ValueTask<IReadOnlyList<BrinoRexPlatformAICapabilityStatus>> GetStatusesAsync(
        CancellationToken cancellationToken = default)
    {
        return ValueTask.FromResult<IReadOnlyList<BrinoRexPlatformAICapabilityStatus>>(new[] { Status() });
    }

    private static BrinoRexPlatformAICapabilityStatus Status()
    {
        // Like the Android provider, this returns the same fixed Unsupported status whatever
        // platform the code runs on.
        return Unsupported(
            "windows-media-speech-recognition",
            "Windows.Media.SpeechRecognition is only available on Windows targets.");
    }

    private static BrinoRexPlatformAICapabilityStatus Unsupported(string providerId, string message)
    {
        return new BrinoRexPlatformAICapabilityStatus
        {
            ProviderId = providerId,
            CapabilityId = "stt.streaming",
            Status = BrinoRexPlatformAIStatus.Unsupported,
            ReasonCode = "unsupported-os",
            UserMessage = message,
            DeveloperMessage = message
        };
    }
}

public sealed class SystemTextToSpeechAvailabilityProvider : IBrinoRexPlatformAIAvailabilityProvider
{
    private readonly ITtsService _ttsService;

    public SystemTextToSpeechAvailabilityProvider(ITtsService ttsService)
    {
        _ttsService = ttsService ?? throw new ArgumentNullException(nameof(ttsService));
    }

    public async ValueTask<IReadOnlyList<BrinoRexPlatformAICapabilityStatus>> GetStatusesAsync(
        CancellationToken cancellationToken = default)
    {
        // The token is checked once here and is not passed to GetVoicesAsync. A cancellation
        // raised at this point is thrown to the caller because it is outside the try block below.
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            // The voice count alone chooses the status: with 3 voices the result is Available with
            // the developer message "System TTS voice count: 3.", while 0 voices gives NeedsSetup
            // with reason "no-system-voices".
            var voices = await _ttsService.GetVoicesAsync(null).ConfigureAwait(false);
            return new[]
            {
                new BrinoRexPlatformAICapabilityStatus
                {
                    ProviderId = "system-tts",
                    CapabilityId = "tts.speak",
                    Status = voices.Count > 0 ? BrinoRexPlatformAIStatus.Available : BrinoRexPlatformAIStatus.NeedsSetup,
                    ReasonCode = voices.Count > 0 ? "available" : "no-system-voices",
                    UserMessage = voices.Count > 0 ? "System text-to-speech voices are available." : "No system text-to-speech voices are currently visible.",
                    DeveloperMessage = $"System TTS voice count: {voices.Count}."
                }
            };
        }
        catch (Exception ex)
        {
            return new[]
            {
                new BrinoRexPlatformAICapabilityStatus
                {
                    ProviderId = "system-tts",
                    CapabilityId = "tts.speak",
                    Status = BrinoRexPlatformAIStatus.Error,
                    ReasonCode = "voice-catalog-error",
                    UserMessage = "System text-to-speech voice catalog could not be read.",
                    DeveloperMessage = ex.Message
                }
            };
        }
    }
}
