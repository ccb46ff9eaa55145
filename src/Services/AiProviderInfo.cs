namespace BrinoRex.Core.Services;

/// <summary>
/// An AI engine as configured in the app; IsAgent marks engines that run as local agent processes.
/// </summary>
public sealed record AiProviderInfo(string Id, bool IsAgent = false);
