using System.Text.Json.Nodes;

namespace BrinoRex.Core.Services.Diagnostics;

/// <summary>
/// An object that the app exposes to a diagnostics agent, with the members it can invoke.
/// </summary>
public record DiagnosticsAgentObjectInfo(
    string ObjectId,
    string Kind,
    string? Name = null,
    IReadOnlyList<string>? Members = null);

public record DiagnosticsAgentObjectsResult(
    bool Succeeded,
    IReadOnlyList<DiagnosticsAgentObjectInfo> Objects,
    string? Error = null)
{
    public static DiagnosticsAgentObjectsResult Failed(string error) => new(false, [], error);
}

/// <summary>
/// Finds by ObjectId, or else by Query text in the id, kind or name.
/// </summary>
public record DiagnosticsAgentObjectFindRequest(string? ObjectId = null, string? Query = null);

public record DiagnosticsAgentObjectResult(
    bool Succeeded,
    DiagnosticsAgentObjectInfo? Object = null,
    string? Error = null)
{
    public static DiagnosticsAgentObjectResult Failed(string error) => new(false, null, error);
}

public record DiagnosticsAgentObjectInvokeRequest(
    string? ObjectId = null,
    string? Member = null,
    JsonObject? Arguments = null);

public record DiagnosticsAgentObjectInvokeResult(
    bool Succeeded,
    string? ObjectId = null,
    string? Member = null,
    JsonNode? Value = null,
    string? Error = null)
{
    public static DiagnosticsAgentObjectInvokeResult Failed(string error) => new(false, Error: error);
}
