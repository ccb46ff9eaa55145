namespace BrinoRex.AI.Abstractions;

/// <summary>
/// Reports whether the platform AI capabilities of one provider can be used here.
/// </summary>
public interface IBrinoRexPlatformAIAvailabilityProvider
{
    ValueTask<IReadOnlyList<BrinoRexPlatformAICapabilityStatus>> GetStatusesAsync(
        CancellationToken cancellationToken = default);
}

public enum BrinoRexPlatformAIStatus
{
    Available,
    Unsupported,
    NotConfigured,
    NeedsSetup,
    RequiresConsent,
    Error
}

/// <summary>
/// The status of one capability of one provider, with a message for the user and one for developers.
/// </summary>
public sealed record BrinoRexPlatformAICapabilityStatus
{
    public string ProviderId { get; init; } = "";
    public string CapabilityId { get; init; } = "";
    public BrinoRexPlatformAIStatus Status { get; init; }
    public string? ReasonCode { get; init; }
    public string? UserMessage { get; init; }
    public string? DeveloperMessage { get; init; }
}
