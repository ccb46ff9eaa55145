/*
 * Defines the data shapes for diagnostics advisories: one immutable record per normalized
 * advisory, carrying a sequence number, identity, timestamp, classification fields, JSON evidence
 * and metrics, and string tags. A second record reports whether an append succeeded, how many
 * advisories were accepted, and which ones.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrinoRex.Core.Services.Diagnostics;

/// <summary>
/// One normalized runtime advisory.
/// </summary>
public record DiagnosticsAdvisoryRecord(
    long Sequence,
    string Id,
    DateTime TimestampUtc,
    string? RunId,
    string Source,
    string? Path,
    int? RunIndex,
    string? UserGoal,
    string? Route,
    string? Code,
    string? Severity,
    string? Category,
    string? Scope,
    string? OperationType,
    string? Phase,
    string Title,
    string? Need,
    string? Recommendation,
    JsonNode? SuggestedDiagnosticsContract,
    JsonNode Evidence,
    JsonNode Metrics,
    IReadOnlyDictionary<string, string> Tags);

/// <summary>
/// Result of an advisory append operation.
/// </summary>
public record DiagnosticsAdvisoryAppendResult(
    bool Succeeded,
    int Accepted,
    IReadOnlyList<DiagnosticsAdvisoryRecord> Records,
    string? Error = null)
{
    /// <summary>
    /// Returns zero accepted and an empty record list rather than null, so callers can read Records
    /// without a null check; Error holds the reason.
    /// </summary>
    public static DiagnosticsAdvisoryAppendResult Failed(string error)
        => new(false, 0, Array.Empty<DiagnosticsAdvisoryRecord>(), error);
}
