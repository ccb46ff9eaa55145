/*
 * Immutable records that carry AI configuration for diagnostics: a top-level snapshot of the
 * default provider's settings holds a list of per-provider snapshots.
 */
using System.Collections.Generic;

namespace BrinoRex.Core.Services.Diagnostics;

/// <summary>
/// Error defaults to null, and the two nullable API-key flags can be left without a value.
/// </summary>
public record DiagnosticsAiConfigSnapshot(
    bool Available,
    string ServiceType,
    string DefaultProviderId,
    string DefaultModelId,
    string DefaultEndpoint,
    bool? DefaultProviderRequiresApiKey,
    bool? DefaultProviderHasConfiguredApiKey,
    string DefaultProviderApiKeyOrigin,
    IReadOnlyList<DiagnosticsAiConfigProviderSnapshot> Providers,
    string? Error = null);

/// <summary>
/// Element type of the Providers list.
/// </summary>
public record DiagnosticsAiConfigProviderSnapshot(
    string ProviderId,
    string Name,
    string Kind,
    bool IsDefault,
    bool RequiresApiKey,
    bool HasConfiguredApiKey,
    string ApiKeyOrigin,
    string ModelId,
    string Endpoint,
    bool HasEndpoint,
    bool HasModel);
