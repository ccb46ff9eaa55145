namespace BrinoRex.Core.Services.Diagnostics;

/// <summary>
/// Model routing state at one moment, per provider and per model.
/// </summary>
public record DiagnosticsModelRoutingSnapshot(
    bool Succeeded,
    IReadOnlyList<DiagnosticsModelRoutingProviderSnapshot> Providers,
    IReadOnlyList<DiagnosticsModelRoutingModelSnapshot> Models,
    string? Error = null);
