namespace BrinoRex.AI.Abstractions;

/// <summary>
/// The app's MCP endpoint for diagnostics agent tools: one JSON-RPC message in, its reply out.
/// </summary>
public interface IBrinoRexMcpEndpoint
{
    /// <summary>
    /// Returns the JSON reply, or null when the message is a notification that gets none.
    /// </summary>
    Task<string?> HandleAsync(string body, string? sessionId, CancellationToken cancellationToken = default);
}
