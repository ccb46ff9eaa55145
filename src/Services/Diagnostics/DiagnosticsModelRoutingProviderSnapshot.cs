/*
 * An immutable record that summarises model routing state for one provider.
 */
namespace BrinoRex.Core.Services.Diagnostics;

/// <summary>
/// The latency fields are nullable, so they can be left without a value.
/// </summary>
public record DiagnosticsModelRoutingProviderSnapshot(
    string ProviderId,
    int ModelCount,
    int CoolingDownCount,
    int ObservedLatencyModelCount,
    string FastestObservedModelId,
    double? FastestObservedLatencyMs,
    double? AvgObservedLatencyMs);
