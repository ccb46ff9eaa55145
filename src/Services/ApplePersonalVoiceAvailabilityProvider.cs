using BrinoRex.AI.Abstractions;

namespace BrinoRex.Core.Services;

/// <summary>
/// Availability provider for Apple Personal Voice.
/// </summary>
/// <remarks>
/// This intentionally reports Personal Voice as consent/system-managed and user-initiated. BrinoRex must not
/// persist, expose, or reuse the raw user voice through this provider.
/// </remarks>
public sealed class ApplePersonalVoiceAvailabilityProvider : IBrinoRexPlatformAIAvailabilityProvider
{
    public ValueTask<IReadOnlyList<BrinoRexPlatformAICapabilityStatus>> GetStatusesAsync(
        CancellationToken cancellationToken = default)
    {
        return ValueTask.FromResult<IReadOnlyList<BrinoRexPlatformAICapabilityStatus>>([Status()]);
    }

    private static BrinoRexPlatformAICapabilityStatus Status()
    {
#if IOS || MACCATALYST
        return new BrinoRexPlatformAICapabilityStatus
        {
            ProviderId = "apple-personal-voice",
            CapabilityId = "tts.personal-voice",
            Status = BrinoRexPlatformAIStatus.RequiresConsent,
            ReasonCode = "requires-user-managed-personal-voice",
            UserMessage = "Apple Personal Voice is user-managed and must be enabled by the user before an app can route speech through it.",
            DeveloperMessage = "Provider spike only; production support must preserve the system consent and accessibility boundary.",
        };
#elif ANDROID
        return Unsupported("apple-personal-voice", "Apple Personal Voice is not available on Android.");
#else
        return Unsupported("apple-personal-voice", "Apple Personal Voice is not available on this platform.");
#endif
    }

#pragma warning disable CA1416
    private static BrinoRexPlatformAICapabilityStatus Unsupported(string providerId, string message)
    {
        return new BrinoRexPlatformAICapabilityStatus
        {
            ProviderId = providerId,
            CapabilityId = "tts.personal-voice",
            Status = BrinoRexPlatformAIStatus.Unsupported,
            ReasonCode = "unsupported-os",
            UserMessage = message,
            DeveloperMessage = message,
        };
    }
#pragma warning restore CA1416
}
