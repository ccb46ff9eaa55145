/*
 * Pairs a query record whose members are all nullable and default to null with a result record
 * carrying a success flag, records, a stored total and an optional error.
 */
using System.Collections.Generic;

namespace BrinoRex.Core.Services.Diagnostics;

public record DiagnosticsAgentRunTelemetryQueryRequest(
    int? Limit = null,
    string? AppId = null,
    string? SessionId = null,
    string? ProviderId = null,
    string? ModelId = null,
    string? RunId = null,
    long? SinceSequence = null);

/// <summary>
/// Error defaults to null, so a result can be built from the first three values alone.
/// </summary>
public record DiagnosticsAgentRunTelemetryQueryResult(
    bool Succeeded,
    IReadOnlyList<DiagnosticsAgentRunTelemetryRecord> Records,
    int TotalStored,
    string? Error = null);
