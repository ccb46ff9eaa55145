/*
 * Reports whether the Azure Speech cloud text-to-speech capability can be used by reading two
 * environment variables on every call. GetStatusesAsync wraps the single computed status in an
 * already-completed ValueTask, so nothing is cached and nothing is awaited.
 */
using BrinoRex.AI.Abstractions;

namespace BrinoRex.Core.Services;

/// <summary>
/// Availability provider for Azure Speech Text-to-Speech super-neural voices.
/// </summary>
public sealed class AzureSpeechTextToSpeechAvailabilityProvider : IBrinoRexPlatformAIAvailabilityProvider
{
    public ValueTask<IReadOnlyList<BrinoRexPlatformAICapabilityStatus>> GetStatusesAsync(
        CancellationToken cancellationToken = default)
    {
        return ValueTask.FromResult<IReadOnlyList<BrinoRexPlatformAICapabilityStatus>>([Status()]);
    }

    private static BrinoRexPlatformAICapabilityStatus Status()
    {
        var endpoint = Environment.GetEnvironmentVariable("BRINOREX_AZURE_SPEECH_ENDPOINT");
        var key = Environment.GetEnvironmentVariable("BRINOREX_AZURE_SPEECH_KEY");
        // Both endpoint and key must be non-blank. If either is unset, empty or whitespace, the
        // status is NotConfigured with reason missing-azure-speech-config. Only presence is
        // checked, not whether the values work.
        var hasOptions = !string.IsNullOrWhiteSpace(endpoint) && !string.IsNullOrWhiteSpace(key);
        return new BrinoRexPlatformAICapabilityStatus
        {
            ProviderId = "azure-speech-tts",
            CapabilityId = "tts.high-naturalness",
            Status = hasOptions ? BrinoRexPlatformAIStatus.Available : BrinoRexPlatformAIStatus.NotConfigured,
            ReasonCode = hasOptions ? "configured" : "missing-azure-speech-config",
            UserMessage = hasOptions
                ? "Azure Speech text-to-speech is configured."
                : "Azure Speech text-to-speech is not configured.",
            DeveloperMessage = "Set BRINOREX_AZURE_SPEECH_ENDPOINT and BRINOREX_AZURE_SPEECH_KEY to enable the cloud provider spike.",
        };
    }
}
