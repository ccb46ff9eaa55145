/*
 * Declares an agent run telemetry contract. Append returns a record, Query takes a request and
 * returns a result, and Clear takes no arguments.
 */
namespace BrinoRex.Core.Services.Diagnostics;

public interface IDiagnosticsAgentRunTelemetryService
{
    DiagnosticsAgentRunTelemetryRecord Append(DiagnosticsAgentRunTelemetryAppendRequest request);

    DiagnosticsAgentRunTelemetryQueryResult Query(DiagnosticsAgentRunTelemetryQueryRequest request);

    void Clear();
}
