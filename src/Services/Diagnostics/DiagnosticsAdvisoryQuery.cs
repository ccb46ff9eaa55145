namespace BrinoRex.Core.Services.Diagnostics;

/// <summary>
/// Every filter defaults to null; text filters match whole values, ignoring case.
/// </summary>
public record DiagnosticsAdvisoryQueryRequest(
    int? Limit = null,
    string? RunId = null,
    string? Source = null,
    string? Path = null,
    string? Code = null,
    string? Severity = null,
    string? Category = null,
    string? Scope = null,
    string? Route = null,
    long? SinceSequence = null);

/// <summary>
/// Records come newest first; TotalStored counts every stored advisory.
/// </summary>
public record DiagnosticsAdvisoryQueryResult(
    bool Succeeded,
    IReadOnlyList<DiagnosticsAdvisoryRecord> Records,
    int TotalStored,
    string? Error = null);
