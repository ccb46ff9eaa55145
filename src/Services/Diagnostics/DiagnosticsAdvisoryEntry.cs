using System.Text.Json.Nodes;

namespace BrinoRex.Core.Services.Diagnostics;

/// <summary>
/// Operational gap discovered while executing an app/server flow.
/// The entry records what is missing in diagnostics for the developer to expose
/// with a typed API rather than forcing raw log parsing.
/// </summary>
public record DiagnosticsAdvisoryEntry(
    string Id = null!,
    DateTime? TimestampUtc = default,
    string Code = null!,
    string Severity = null!,
    string Category = null!,
    string Scope = null!,
    string Path = null!,
    int? RunIndex = default,
    string? Route = null,
    string? OperationType = null,
    string? Phase = null,
    string Title = null!,
    string Need = null!,
    string Recommendation = null!,
    JsonNode? SuggestedDiagnosticsContract = null,
    JsonNode? Evidence = null,
    IReadOnlyDictionary<string, string> Tags = null!);
