using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrinoRex.Core.Services.Diagnostics;

/// <summary>
/// Request to append advisory entries to the advisories ledger.
/// </summary>
/// <param name="RunId">Run identifier for linkage (optional).</param>
/// <param name="Source">Advisory source (optional).</param>
/// <param name="Path">Advisory path (optional).</param>
/// <param name="RunIndex">Run index (optional).</param>
/// <param name="UserGoal">User goal/prompt (optional).</param>
/// <param name="Route">Agent route (optional).</param>
/// <param name="Metrics">Advisory metrics (optional).</param>
/// <param name="Advisories">List of advisory entries to append.</param>
public record DiagnosticsAdvisoryAppendRequest(
    string? RunId = null,
    string? Source = null,
    string? Path = null,
    int? RunIndex = null,
    string? UserGoal = null,
    string? Route = null,
    JsonNode? Metrics = null,
    IReadOnlyList<DiagnosticsAdvisoryEntry>? Advisories = null);
