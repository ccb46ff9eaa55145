using BrinoRex.AI.Abstractions;

namespace BrinoRex.Core.Services;

/// <summary>
/// Availability provider for Gemini Text-to-Speech preview models.
/// </summary>
public sealed class GoogleGeminiTextToSpeechAvailabilityProvider : IBrinoRexPlatformAIAvailabilityProvider
{
    public ValueTask<IReadOnlyList<BrinoRexPlatformAICapabilityStatus>> GetStatusesAsync(
        CancellationToken cancellationToken = default)
    {
        return ValueTask.FromResult<IReadOnlyList<BrinoRexPlatformAICapabilityStatus>>([Status()]);
    }

    /// <summary>
    /// The environment is read on every call and only key presence is checked, so any non-blank
    /// value reports Available.
    /// </summary>
    private static BrinoRexPlatformAICapabilityStatus Status()
    {
        // The fallback applies only when BRINOREX_GEMINI_API_KEY is unset. If it is set but blank,
        // GOOGLE_API_KEY is never consulted and the status is NotConfigured.
        var apiKey = Environment.GetEnvironmentVariable("BRINOREX_GEMINI_API_KEY")
            ?? Environment.GetEnvironmentVariable("GOOGLE_API_KEY");
        var hasOptions = !string.IsNullOrWhiteSpace(apiKey);
        return new BrinoRexPlatformAICapabilityStatus
        {
            ProviderId = "google-gemini-tts",
            CapabilityId = "tts.high-naturalness",
            Status = hasOptions ? BrinoRexPlatformAIStatus.Available : BrinoRexPlatformAIStatus.NotConfigured,
            ReasonCode = hasOptions ? "configured" : "missing-google-tts-config",
            UserMessage = hasOptions
                ? "Google Gemini text-to-speech is configured."
                : "Google Gemini text-to-speech is not configured.",
            DeveloperMessage = "Set BRINOREX_GEMINI_API_KEY or GOOGLE_API_KEY to enable the cloud provider spike.",
        };
    }
}
