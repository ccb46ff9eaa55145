// Stand-ins for what the app's AI layer hands in, which is not part of this code: the diagnostics
// assistant, model routing diagnostics and the MCP endpoint. They answer plainly: the assistant
// takes a text and says it received it, model routing has no providers, and the MCP endpoint
// answers JSON-RPC ping and tools/list.
using System.Text.Json.Nodes;
using BrinoRex.AI.Abstractions;
using BrinoRex.Core.Services.Diagnostics;

namespace BrinoRex.Stubs;

public sealed class StubAssistantService : IDiagnosticsAssistantService
{
    public Task<DiagnosticsAssistantSubmitResult> SubmitAsync(DiagnosticsAssistantSubmitRequest request, CancellationToken cancellationToken = default) =>
        Task.FromResult(string.IsNullOrWhiteSpace(request.Text)
            ? DiagnosticsAssistantSubmitResult.Failed("text is required", mode: request.Mode)
            : DiagnosticsAssistantSubmitResult.Success(mode: request.Mode ?? "ask", assistantStatus: "idle", operationSummary: $"Received: {request.Text.Trim()}"));
}

public sealed class StubModelRoutingService : IDiagnosticsModelRoutingService
{
    public ValueTask<DiagnosticsModelRoutingSnapshot> GetSnapshotAsync(CancellationToken ct = default) =>
        ValueTask.FromResult(new DiagnosticsModelRoutingSnapshot(true, [], []));
}

public sealed class StubMcpEndpoint : IBrinoRexMcpEndpoint
{
    public Task<string?> HandleAsync(string body, string? sessionId, CancellationToken cancellationToken = default)
    {
        JsonObject? message;
        try
        {
            message = JsonNode.Parse(body) as JsonObject;
        }
        catch (System.Text.Json.JsonException)
        {
            return Task.FromResult<string?>(Error(null, -32700, "Parse error"));
        }

        if (message is null || message["id"] is not { } id)
        {
            // A message without an id is a notification: no reply.
            return Task.FromResult<string?>(null);
        }

        var reply = (string?)message["method"] switch
        {
            "ping" => Result(id, new JsonObject()),
            "tools/list" => Result(id, new JsonObject
            {
                ["tools"] = new JsonArray(new JsonObject
                {
                    ["name"] = "diagnostics.navigate",
                    ["description"] = "Open a route of the app.",
                    ["inputSchema"] = JsonNode.Parse("""{"type":"object","properties":{"route":{"type":"string"}},"required":["route"]}"""),
                }),
            }),
            var method => Error(id, -32601, $"Method not found: {method}"),
        };
        return Task.FromResult<string?>(reply);
    }

    private static string Result(JsonNode id, JsonNode result) =>
        new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id.DeepClone(), ["result"] = result }.ToJsonString();

    private static string Error(JsonNode? id, int code, string message) =>
        new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id?.DeepClone(), ["error"] = new JsonObject { ["code"] = code, ["message"] = message } }.ToJsonString();
}
