/*
 * Routes every request taken by the HTTP listener to a diagnostics service picked by HTTP method
 * and exact path, and answers with JSON. Handle sets CORS headers and the JSON content type first,
 * answers OPTIONS at once, and then walks one long if/else chain in which each branch reads query
 * values or a JSON body, calls one collaborator and maps its result to a status code. Most
 * branches fall through to a single Close at the end. Branches that handle their own body close or
 * return early. Any exception that escapes a branch becomes a 500 with the exception message, or
 * an aborted connection if even that cannot be sent.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using BrinoRex.AI.Abstractions;
using BrinoRex.Core.ValidationEvidence;

namespace BrinoRex.Core.Services.Diagnostics;

public partial class HttpDiagnosticsEndpointService : IDiagnosticsEndpointService, IAsyncDisposable
{
    /// <summary>
    /// Handles one listener context from start to finish. Branches must set StatusCode before
    /// writing the body, because HttpListener sends the headers with the first write and later
    /// status changes cannot reach the client. Branches that return early either close the response
    /// themselves or hand the whole response to a helper, since a return skips the shared Close at
    /// the end.
    /// </summary>
    private async Task Handle(HttpListenerContext context)
    {
        try
        {
            // CORS headers are added before the OPTIONS check and before routing, so preflight
            // replies, 404s and error replies all carry them.
            AddCorsHeaders(context.Response);
            // Every branch shares this content type, including the MCP branch, which writes raw
            // bytes that it encodes as UTF-8 to match the charset declared here.
            context.Response.ContentType = "application/json; charset=utf-8";

            // A preflight OPTIONS request gets 204 with no body for any path, even one that no
            // route below would match.
            if (context.Request.HttpMethod == "OPTIONS")
            {
                context.Response.StatusCode = 204;
                context.Response.Close();
                return;
            }

            // A missing Url falls back to "/", which matches no route and ends in the 404 branch.
            // AbsolutePath leaves out the query string, and routes compare it exactly apart from
            // case, so "/api/diag/info/" with a trailing slash is not found. Method checks use ==,
            // so they are case-sensitive.
            var path = context.Request.Url?.AbsolutePath ?? "/";

            if (context.Request.HttpMethod == "POST" &&
                path.Equals("/api/diag/agent/mcp", StringComparison.OrdinalIgnoreCase))
            {
                // With no MCP endpoint registered, this returns 404 with an error code rather than
                // falling through to the generic "Not found" reply.
                if (_mcpEndpoint is null)
                {
                    context.Response.StatusCode = 404;
                    await JsonSerializer.SerializeAsync(context.Response.OutputStream, new { error = "diag.agent.mcpUnavailable", message = "The application did not register a BrinoRex MCP endpoint for diagnostics agent tools." }, JsonOptions);
                    context.Response.Close();
                    return;
                }

                // The body is decoded with the request's own ContentEncoding and passed to the
                // endpoint as a raw string, without JSON parsing here. The using block disposes
                // the reader at the end of the branch.
                using var reader = new StreamReader(context.Request.InputStream, context.Request.ContentEncoding);
                var body = await reader.ReadToEndAsync().ConfigureAwait(false);
                var sessionId = context.Request.QueryString["sessionId"];
                // The sessionId query value may be absent, in which case null is passed. The token
                // comes from _cts when it exists and otherwise is CancellationToken.None; the same
                // fallback is used for every awaited service call in this method.
                var response = await _mcpEndpoint.HandleAsync(body, sessionId, _cts?.Token ?? CancellationToken.None).ConfigureAwait(false);
                // A null reply from the endpoint means there is nothing to send back, so the
                // request is acknowledged with 202 and an empty body.
                if (response is null)
                {
                    context.Response.StatusCode = 202;
                    context.Response.Close();
                    return;
                }

                context.Response.StatusCode = 200;
                var payload = Encoding.UTF8.GetBytes(response);
                // ContentLength64 is set from the byte count before the write, while headers can
                // still change. For example, a 120-character ASCII reply gives a 120-byte payload
                // and Content-Length of 120.
                context.Response.ContentLength64 = payload.Length;
                await context.Response.OutputStream.WriteAsync(payload).ConfigureAwait(false);
                context.Response.Close();
                return;
            }

            if (context.Request.HttpMethod == "GET" && path.Equals("/api/diag/info", StringComparison.OrdinalIgnoreCase))
            {
                // The info snapshot and the identity snapshot both take the endpoint's runtime
                // info. Only the identity route asks for project identity to be included.
                var snapshot = _systemInfo.GetSnapshot(CreateEndpointRuntimeInfo());

                context.Response.StatusCode = 200;
                await JsonSerializer.SerializeAsync(context.Response.OutputStream, snapshot, JsonOptions);
            }
            else if (context.Request.HttpMethod == "GET" && path.Equals("/api/diag/identity", StringComparison.OrdinalIgnoreCase))
            {
                var snapshot = _systemInfo.GetIdentitySnapshot(CreateEndpointRuntimeInfo(includeProjectIdentity: true));

                context.Response.StatusCode = 200;
                await JsonSerializer.SerializeAsync(context.Response.OutputStream, snapshot, JsonOptions);
            }
            else if (context.Request.HttpMethod == "GET" && path.Equals("/api/diag/perf", StringComparison.OrdinalIgnoreCase))
            {
                var snapshot = _perfMonitor.GetSnapshot();
                context.Response.StatusCode = 200;
                await JsonSerializer.SerializeAsync(context.Response.OutputStream, snapshot, JsonOptions);
            }
            else if (context.Request.HttpMethod == "GET" && path.Equals("/api/diag/validation-evidence", StringComparison.OrdinalIgnoreCase))
            {
                // When no validation evidence service is registered, this GET still answers 200
                // with a fixed status marked as off and an empty queue, unlike the POST routes
                // below, which return 503 in that case.
                var status = _validationEvidence is null
                    ? new ValidationEvidenceStatus(false, false, false, 0, null, null, Array.Empty<ValidationEvidenceQueueItemStatus>(), "Opt-in only. Uploads bounded operational metadata and redacted traces; never credentials, user content, or hardware serial numbers.")
                    : await _validationEvidence.GetStatusAsync(_cts?.Token ?? CancellationToken.None).ConfigureAwait(false);
                context.Response.StatusCode = 200;
                await JsonSerializer.SerializeAsync(context.Response.OutputStream, status, JsonOptions);
            }
            else if (context.Request.HttpMethod == "POST" && path.Equals("/api/diag/validation-evidence/consent", StringComparison.OrdinalIgnoreCase))
            {
                if (_validationEvidence is null)
                {
                    context.Response.StatusCode = 503;
                    await JsonSerializer.SerializeAsync(context.Response.OutputStream, new { error = "Validation evidence reporting is not registered." }, JsonOptions);
                    context.Response.Close();
                    return;
                }
                // Opt-in changes need a body. A request that ReadJsonBodyAsync turns into null is
                // rejected with 400 and nothing changes.
                var request = await ReadJsonBodyAsync<ValidationEvidenceConsentRequest>(context.Request).ConfigureAwait(false);
                if (request is null)
                {
                    context.Response.StatusCode = 400;
                    await JsonSerializer.SerializeAsync(context.Response.OutputStream, new { error = "request body is required" }, JsonOptions);
                    context.Response.Close();
                    return;
                }
                // The status is read again after the change, so the reply shows the state after
                // the opt-in flag is set. The flush and delete branches follow the same order.
                await _validationEvidence.SetOptInAsync(request.Enabled, _cts?.Token ?? CancellationToken.None).ConfigureAwait(false);
                var status = await _validationEvidence.GetStatusAsync(_cts?.Token ?? CancellationToken.None).ConfigureAwait(false);
                context.Response.StatusCode = 200;
                await JsonSerializer.SerializeAsync(context.Response.OutputStream, status, JsonOptions);
            }
            else if (context.Request.HttpMethod == "POST" && path.Equals("/api/diag/validation-evidence/flush", StringComparison.OrdinalIgnoreCase))
            {
                if (_validationEvidence is null)
                {
                    context.Response.StatusCode = 503;
                    await JsonSerializer.SerializeAsync(context.Response.OutputStream, new { error = "Validation evidence reporting is not registered." }, JsonOptions);
                    context.Response.Close();
                    return;
                }
                await _validationEvidence.FlushAsync(_cts?.Token ?? CancellationToken.None).ConfigureAwait(false);
                var status = await _validationEvidence.GetStatusAsync(_cts?.Token ?? CancellationToken.None).ConfigureAwait(false);
                context.Response.StatusCode = 200;
                await JsonSerializer.SerializeAsync(context.Response.OutputStream, status, JsonOptions);
            }
            else if (context.Request.HttpMethod == "POST" && path.Equals("/api/diag/validation-evidence/delete", StringComparison.OrdinalIgnoreCase))
            {
                if (_validationEvidence is null)
                {
                    context.Response.StatusCode = 503;
                    await JsonSerializer.SerializeAsync(context.Response.OutputStream, new { error = "Validation evidence reporting is not registered." }, JsonOptions);
                    context.Response.Close();
                    return;
                }
                await _validationEvidence.DeleteLocalEvidenceAsync(_cts?.Token ?? CancellationToken.None).ConfigureAwait(false);
                var status = await _validationEvidence.GetStatusAsync(_cts?.Token ?? CancellationToken.None).ConfigureAwait(false);
                context.Response.StatusCode = 200;
                await JsonSerializer.SerializeAsync(context.Response.OutputStream, status, JsonOptions);
            }
            else if (context.Request.HttpMethod == "GET" && path.Equals("/api/diag/logs", StringComparison.OrdinalIgnoreCase))
            {
                var severityStr = context.Request.QueryString["severity"];
                var search = context.Request.QueryString["search"];
                LogSeverity? severity = null;

                // A severity that is missing or cannot be parsed leaves the filter null instead of
                // causing an error. Parsing ignores case, and Enum.TryParse also accepts numeric
                // strings, so "2" is taken as the enum value 2 even if no named member has that
                // value.
                if (!string.IsNullOrEmpty(severityStr) && Enum.TryParse<LogSeverity>(severityStr, true, out var parsedSeverity))
                {
                    severity = parsedSeverity;
                }

                var logs = _logCollector.GetLogs(severity, search);
                context.Response.StatusCode = 200;
                await JsonSerializer.SerializeAsync(context.Response.OutputStream, logs, JsonOptions);
            }
            else if (context.Request.HttpMethod == "GET" && path.Equals("/api/diag/advisories", StringComparison.OrdinalIgnoreCase))
            {
                // BuildAdvisoryQuery turns the request's query string into the advisory filter.
                // This route always answers 200 with whatever the log returns.
                var query = BuildAdvisoryQuery(context.Request);
                var result = _advisoryLog.Query(query);
                context.Response.StatusCode = 200;
                await JsonSerializer.SerializeAsync(context.Response.OutputStream, result, JsonOptions);
            }
            else if (context.Request.HttpMethod == "POST" && path.Equals("/api/diag/advisories", StringComparison.OrdinalIgnoreCase))
            {
                // Appending an advisory needs a body. An absent body gets 400 with a failed append
                // result, so callers see the same result shape as a rejected append.
                var request = await ReadJsonBodyAsync<DiagnosticsAdvisoryAppendRequest>(context.Request).ConfigureAwait(false);
                if (request is null)
                {
                    context.Response.StatusCode = 400;
                    await JsonSerializer.SerializeAsync(context.Response.OutputStream, DiagnosticsAdvisoryAppendResult.Failed("request body is required"), JsonOptions);
                    context.Response.Close();
                    return;
                }

                var result = _advisoryLog.Append(request);
                // The advisory log decides whether the append is accepted, and its Succeeded flag
                // alone chooses between 200 and 400.
                context.Response.StatusCode = result.Succeeded ? 200 : 400;
                await JsonSerializer.SerializeAsync(context.Response.OutputStream, result, JsonOptions);
            }
            else if (context.Request.HttpMethod == "GET" && path.Equals("/api/diag/system/capabilities", StringComparison.OrdinalIgnoreCase))
            {
                var response = _testSession.GetCapabilities();
                context.Response.StatusCode = 200;
                await JsonSerializer.SerializeAsync(context.Response.OutputStream, response, JsonOptions);
            }
            else if (context.Request.HttpMethod == "POST" && path.Equals("/api/diag/test-session/start", StringComparison.OrdinalIgnoreCase))
            {
                // Unlike the advisory and consent routes, the test-session start, preflight and
                // capability routes accept a missing body and use a default request object
                // instead.
                var request = await ReadJsonBodyAsync<DiagnosticsTestSessionStartRequest>(context.Request).ConfigureAwait(false) ?? new DiagnosticsTestSessionStartRequest();
                var result = _testSession.Start(request);
                context.Response.StatusCode = result.Succeeded ? 200 : 400;
                await JsonSerializer.SerializeAsync(context.Response.OutputStream, result, JsonOptions);
            }
            else if (context.Request.HttpMethod == "POST" && path.Equals("/api/diag/test-session/preflight", StringComparison.OrdinalIgnoreCase))
            {
                var request = await ReadJsonBodyAsync<DiagnosticsTestSessionPreflightRequest>(context.Request).ConfigureAwait(false) ?? new DiagnosticsTestSessionPreflightRequest();
                var result = _testSession.Preflight(request);
                context.Response.StatusCode = result.Succeeded ? 200 : 400;
                await JsonSerializer.SerializeAsync(context.Response.OutputStream, result, JsonOptions);
            }
            else if (context.Request.HttpMethod == "POST" && path.Equals("/api/diag/test-session/configure-capabilities", StringComparison.OrdinalIgnoreCase))
            {
                var request = await ReadJsonBodyAsync<DiagnosticsTestSessionConfigureCapabilitiesRequest>(context.Request).ConfigureAwait(false) ?? new DiagnosticsTestSessionConfigureCapabilitiesRequest();
                var result = _testSession.ConfigureCapabilities(request);
                context.Response.StatusCode = result.Succeeded ? 200 : 400;
                await JsonSerializer.SerializeAsync(context.Response.OutputStream, result, JsonOptions);
            }
            else if (context.Request.HttpMethod == "GET" && path.Equals("/api/diag/test-session/current", StringComparison.OrdinalIgnoreCase))
            {
                // The reply always reports succeeded as true and carries whatever
                // GetCurrentSession returned, which may include no session at all.
                var session = _testSession.GetCurrentSession();
                context.Response.StatusCode = 200;
                await JsonSerializer.SerializeAsync(context.Response.OutputStream, new { succeeded = true, session }, JsonOptions);
            }
            else if (context.Request.HttpMethod == "POST" && path.Equals("/api/diag/test-session/end", StringComparison.OrdinalIgnoreCase))
            {
                // The body is read as a loose JsonObject. A missing body or a missing "sessionId"
                // property passes null to End. A "sessionId" that is present but not a JSON string
                // makes GetValue throw, and the outer catch then answers 500.
                var request = await ReadJsonBodyAsync<JsonObject>(context.Request).ConfigureAwait(false);
                var sessionId = request?["sessionId"]?.GetValue<string?>();
                var result = _testSession.End(sessionId);
                context.Response.StatusCode = result.Succeeded ? 200 : 400;
                await JsonSerializer.SerializeAsync(context.Response.OutputStream, result, JsonOptions);
            }
            else if (context.Request.HttpMethod == "GET" && path.Equals("/api/diag/ai-operation-notifications", StringComparison.OrdinalIgnoreCase))
            {
                // The raw "limit" query value goes through TryParseInt before it reaches the audit
                // snapshot.
                var snapshot = _operationAudit.GetSnapshot(TryParseInt(context.Request.QueryString["limit"]));
                context.Response.StatusCode = 200;
                await JsonSerializer.SerializeAsync(context.Response.OutputStream, snapshot, JsonOptions);
            }
            else if (context.Request.HttpMethod == "POST" && path.Equals("/api/diag/ai-operation-notifications/dismiss", StringComparison.OrdinalIgnoreCase))
            {
                var request = await ReadJsonBodyAsync<DiagnosticsOperationNotificationDismissRequest>(context.Request).ConfigureAwait(false)
                              ?? new DiagnosticsOperationNotificationDismissRequest();
                // An absent body yields a default request. DismissedBy falls back to "diagnostics"
                // when it is not given, and the reply is 404 when nothing was dismissed.
                var dismissed = _operationAudit.DismissMessageBar(request.RecordId, request.DismissedBy ?? "diagnostics", request.MarkRead);
                context.Response.StatusCode = dismissed ? 200 : 404;
                // The reply includes a fresh notification snapshot taken after the dismiss,
                // fetched with no limit argument. The mark-read route below builds the same shape.
                await JsonSerializer.SerializeAsync(context.Response.OutputStream, new
                {
                    dismissed,
                    notifications = _operationAudit.GetSnapshot()
                }, JsonOptions);
            }
            else if (context.Request.HttpMethod == "POST" && path.Equals("/api/diag/ai-operation-notifications/mark-read", StringComparison.OrdinalIgnoreCase))
            {
                var request = await ReadJsonBodyAsync<DiagnosticsOperationNotificationMarkReadRequest>(context.Request).ConfigureAwait(false)
                              ?? new DiagnosticsOperationNotificationMarkReadRequest();
                var read = _operationAudit.MarkRead(request.RecordId);
                context.Response.StatusCode = read ? 200 : 404;
                await JsonSerializer.SerializeAsync(context.Response.OutputStream, new
                {
                    read,
                    notifications = _operationAudit.GetSnapshot()
                }, JsonOptions);
            }
            else if (context.Request.HttpMethod == "POST" && path.Equals("/api/diag/assistant/submit", StringComparison.OrdinalIgnoreCase))
            {
                // With no body, the submit defaults to a request that has
                // RequireRuntimeAttestation set to true.
                var request = await ReadJsonBodyAsync<DiagnosticsAssistantSubmitRequest>(context.Request).ConfigureAwait(false)
                              ?? new DiagnosticsAssistantSubmitRequest(RequireRuntimeAttestation: true);
                DiagnosticsAssistantSubmitResult result;
                // Exceptions from the assistant are turned into a failed result here, so this
                // route answers 400 with that result and its Mode, not the outer 500 reply.
                try
                {
                    result = await _assistantDiagnostics.SubmitAsync(request).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    result = DiagnosticsAssistantSubmitResult.Failed(
                        $"Diagnostics assistant submit failed: {ex.Message}",
                        false,
                        true,
                        request.Mode);
                }
                context.Response.StatusCode = result.Succeeded ? 200 : 400;
                await JsonSerializer.SerializeAsync(context.Response.OutputStream, result, JsonOptions);
            }
            else if (context.Request.HttpMethod == "GET" && path.Equals("/api/diag/model-routing", StringComparison.OrdinalIgnoreCase))
            {
                var snapshot = await _modelRoutingDiagnostics.GetSnapshotAsync().ConfigureAwait(false);
                // A model-routing snapshot that did not succeed is reported as 503 rather than
                // 400, while the body still carries the snapshot.
                context.Response.StatusCode = snapshot.Succeeded ? 200 : 503;
                await JsonSerializer.SerializeAsync(context.Response.OutputStream, snapshot, JsonOptions);
            }
            else if (context.Request.HttpMethod == "GET" && path.Equals("/api/diag/agent-run-telemetry", StringComparison.OrdinalIgnoreCase))
            {
                // BuildAgentRunTelemetryQuery builds the filter from the query string. The query
                // result's Succeeded flag chooses between 200 and 400.
                var result = _agentRunTelemetry.Query(BuildAgentRunTelemetryQuery(context.Request));
                context.Response.StatusCode = result.Succeeded ? 200 : 400;
                await JsonSerializer.SerializeAsync(context.Response.OutputStream, result, JsonOptions);
            }
            else if (context.Request.HttpMethod == "POST" && path.Equals("/api/diag/capture", StringComparison.OrdinalIgnoreCase))
            {
                // A capture takes no request body and is always answered with 200 once
                // CaptureAsync returns.
                var capture = await _captureService.CaptureAsync().ConfigureAwait(false);
                context.Response.StatusCode = 200;
                await JsonSerializer.SerializeAsync(context.Response.OutputStream, capture, JsonOptions);
            }
            else if (context.Request.HttpMethod == "GET" && path.Equals("/api/diag/visual/capabilities", StringComparison.OrdinalIgnoreCase))
            {
                var result = await _visualDiagnostics.GetCapabilitiesAsync().ConfigureAwait(false);
                context.Response.StatusCode = 200;
                await JsonSerializer.SerializeAsync(context.Response.OutputStream, result, JsonOptions);
            }
            else if (context.Request.HttpMethod == "GET" && path.Equals("/api/diag/windows", StringComparison.OrdinalIgnoreCase))
            {
                var result = await _visualDiagnostics.ListWindowsAsync().ConfigureAwait(false);
                context.Response.StatusCode = 200;
                await JsonSerializer.SerializeAsync(context.Response.OutputStream, result, JsonOptions);
            }
            else if (context.Request.HttpMethod == "POST" && path.Equals("/api/diag/screenshot", StringComparison.OrdinalIgnoreCase))
            {
                // A missing body yields a default screenshot request. RememberArtifact is called
                // with the result's file path and content type before the status is chosen,
                // whether or not the capture succeeded.
                var request = await ReadJsonBodyAsync<VisualScreenshotRequest>(context.Request).ConfigureAwait(false) ?? new VisualScreenshotRequest();
                var result = await _visualDiagnostics.CaptureScreenshotAsync(request).ConfigureAwait(false);
                RememberArtifact(result.FilePath, result.ContentType);
                context.Response.StatusCode = result.Succeeded ? 200 : 400;
                await JsonSerializer.SerializeAsync(context.Response.OutputStream, result, JsonOptions);
            }
            else if (context.Request.HttpMethod == "POST" && path.Equals("/api/diag/recordings/start", StringComparison.OrdinalIgnoreCase))
            {
                var request = await ReadJsonBodyAsync<VisualRecordingStartRequest>(context.Request).ConfigureAwait(false) ?? new VisualRecordingStartRequest();
                var result = await _visualDiagnostics.StartRecordingAsync(request).ConfigureAwait(false);
                context.Response.StatusCode = result.Succeeded ? 200 : 400;
                await JsonSerializer.SerializeAsync(context.Response.OutputStream, result, JsonOptions);
            }
            else if (context.Request.HttpMethod == "POST" && path.Equals("/api/diag/recordings/stop", StringComparison.OrdinalIgnoreCase))
            {
                // Stopping a recording needs a non-blank recordingId, so a missing body or an id
                // of only whitespace gets 400 before the visual service is called.
                var request = await ReadJsonBodyAsync<VisualRecordingStopRequest>(context.Request).ConfigureAwait(false);
                if (request is null || string.IsNullOrWhiteSpace(request.RecordingId))
                {
                    context.Response.StatusCode = 400;
                    await JsonSerializer.SerializeAsync(context.Response.OutputStream, new { error = "recordingId is required" }, JsonOptions);
                    context.Response.Close();
                    return;
                }

                var result = await _visualDiagnostics.StopRecordingAsync(request).ConfigureAwait(false);
                // RememberArtifacts receives the whole stop result, successful or not, before the
                // reply is written.
                RememberArtifacts(result);
                context.Response.StatusCode = result.Succeeded ? 200 : 400;
                await JsonSerializer.SerializeAsync(context.Response.OutputStream, result, JsonOptions);
            }
            else if (context.Request.HttpMethod == "GET" && path.Equals("/api/diag/artifacts", StringComparison.OrdinalIgnoreCase))
            {
                // Artifact serving writes its own status and body. The branch returns to skip the
                // shared Close at the end.
                await ServeVisualArtifactAsync(context).ConfigureAwait(false);
                return;
            }
            else if (context.Request.HttpMethod == "GET" && path.Equals("/api/diag/input/capabilities", StringComparison.OrdinalIgnoreCase))
            {
                // AwaitWebViewDiagnosticsAsync returns a pair: the service's result, or an error
                // text in place of it. A non-null error takes this route to 504 with a fallback
                // capabilities object that carries that error.
                var (capabilities, error) = await AwaitWebViewDiagnosticsAsync(
                    cancellationToken => _virtualInput.GetCapabilitiesAsync(cancellationToken),
                    "virtual input capabilities");
                // 200 is set first and only replaced by 504 in the error case. Both assignments
                // happen before any body is written, so the final value is the one sent.
                context.Response.StatusCode = 200;
                if (error is not null)
                {
                    context.Response.StatusCode = 504;
                    capabilities = new VirtualInputCapabilities(false, [], [], false, error, false);
                }

                await JsonSerializer.SerializeAsync(context.Response.OutputStream, capabilities, JsonOptions);
            }
            else if (context.Request.HttpMethod == "POST" && path.Equals("/api/diag/input/targets", StringComparison.OrdinalIgnoreCase))
            {
                var request = await ReadJsonBodyAsync<VirtualInputTargetsRequest>(context.Request).ConfigureAwait(false)
                              ?? new VirtualInputTargetsRequest();
                var (result, error) = await AwaitWebViewDiagnosticsAsync(
                    cancellationToken => _virtualInput.ListTargetsAsync(request, cancellationToken),
                    "virtual input target listing");
                if (error is not null)
                {
                    result = VirtualInputTargetsResult.Failed(error);
                }
                else
                {
                    // Enrichment runs whenever the service returned without an error from the
                    // await helper, including when its result reports failure. Results built from
                    // a wait error are not enriched.
                    result = EnrichVirtualInputTargets(result);
                }

                // Status precedence, shared by the input and navigation routes: a result that
                // succeeded gives 200; a failure reported by the service itself gives 400; a
                // failure built from the await helper's error gives 504. For example, a listing
                // that returns Succeeded false with no wait error gives 400.
                context.Response.StatusCode = result.Succeeded ? 200 : error is null ? 400 : 504;
                await JsonSerializer.SerializeAsync(context.Response.OutputStream, result, JsonOptions);
            }
            else if (context.Request.HttpMethod == "POST" && path.Equals("/api/diag/input/execute", StringComparison.OrdinalIgnoreCase))
            {
                // Execution checks the request twice before anything runs: first that a non-blank
                // type is present, then ValidateVirtualInputActionRequest. Either check fails with
                // 400, and no audit record is opened.
                var request = await ReadJsonBodyAsync<VirtualInputActionRequest>(context.Request).ConfigureAwait(false);
                if (request is null || string.IsNullOrWhiteSpace(request.Type))
                {
                    context.Response.StatusCode = 400;
                    await JsonSerializer.SerializeAsync(context.Response.OutputStream, new { error = "type is required" }, JsonOptions);
                    context.Response.Close();
                    return;
                }

                var requestValidationError = ValidateVirtualInputActionRequest(request);
                if (requestValidationError is not null)
                {
                    context.Response.StatusCode = 400;
                    await JsonSerializer.SerializeAsync(context.Response.OutputStream, VirtualInputActionResult.Failed(request.TypeOrDefault(), requestValidationError, request.Target?.KindOrDefault()), JsonOptions);
                    context.Response.Close();
                    return;
                }

                // Defaults are applied only after validation, so validation sees the request
                // exactly as the caller sent it, and the executed and audited request is the one
                // with defaults filled in.
                request = ApplyVirtualInputDefaults(request);
                // An audit operation is opened before execution and completed after it. The record
                // therefore covers wait errors too, because the result is replaced with a failed
                // one before CompleteAsync runs.
                var operation = _operationAudit.Start(CreateOperationStartRequest(
                    request.Operation,
                    "diagnostics",
                    $"Execute virtual input action '{request.TypeOrDefault()}'."));
                var (result, error) = await AwaitWebViewDiagnosticsAsync(
                    cancellationToken => _virtualInput.ExecuteAsync(request, cancellationToken),
                    "virtual input action execution");
                if (error is not null)
                {
                    result = VirtualInputActionResult.Failed(request.TypeOrDefault(), error, request.Target?.KindOrDefault());
                }

                // The audit completion records "succeeded" or "failed" from the result, a summary,
                // the result's error, and one step at index 0 tagged with this route's path.
                await _operationAudit.CompleteAsync(operation, new DiagnosticsOperationCompleteRequest(
                    result.Succeeded ? "succeeded" : "failed",
                    BuildActionOperationSummary(request, result),
                    result.Error,
                    new[] { CreateOperationStep(request, result, 0, "/api/diag/input/execute") }));

                context.Response.StatusCode = result.Succeeded ? 200 : error is null ? 400 : 504;
                await JsonSerializer.SerializeAsync(context.Response.OutputStream, result, JsonOptions);
            }
            else if (context.Request.HttpMethod == "POST" && path.Equals("/api/diag/input/sequence", StringComparison.OrdinalIgnoreCase))
            {
                var request = await ReadJsonBodyAsync<VirtualInputSequenceRequest>(context.Request).ConfigureAwait(false);
                // A sequence with a missing or empty action list is rejected with 400 before
                // sequence validation, defaults or auditing take place.
                if (request is null || request.Actions is null || request.Actions.Count == 0)
                {
                    context.Response.StatusCode = 400;
                    await JsonSerializer.SerializeAsync(context.Response.OutputStream, new { error = "actions are required" }, JsonOptions);
                    context.Response.Close();
                    return;
                }

                var validationError = ValidateVirtualInputSequenceRequest(request);
                if (validationError is not null)
                {
                    context.Response.StatusCode = 400;
                    await JsonSerializer.SerializeAsync(context.Response.OutputStream, VirtualInputSequenceResult.Failed(validationError), JsonOptions);
                    context.Response.Close();
                    return;
                }

                request = ApplyVirtualInputDefaults(request);
                // The audit description includes the action count. For example, three actions give
                // "Execute virtual input sequence with 3 action(s)."
                var operation = _operationAudit.Start(CreateOperationStartRequest(
                    request.Operation,
                    "diagnostics",
                    $"Execute virtual input sequence with {request.Actions.Count} action(s)."));
                var (result, error) = await AwaitWebViewDiagnosticsAsync(
                    cancellationToken => _virtualInput.ExecuteSequenceAsync(request, cancellationToken),
                    "virtual input sequence execution");
                if (error is not null)
                {
                    result = VirtualInputSequenceResult.Failed(error);
                }

                // The sequence's audit status comes from ResolveSequenceOperationStatus rather
                // than the plain succeeded/failed choice the single action uses.
                // CreateOperationSteps builds the step list from the request and its result.
                await _operationAudit.CompleteAsync(operation, new DiagnosticsOperationCompleteRequest(
                    ResolveSequenceOperationStatus(result),
                    BuildSequenceOperationSummary(request, result),
                    result.Error,
                    CreateOperationSteps(request, result)));

                context.Response.StatusCode = result.Succeeded ? 200 : error is null ? 400 : 504;
                await JsonSerializer.SerializeAsync(context.Response.OutputStream, result, JsonOptions);
            }
            else if (context.Request.HttpMethod == "POST" && path.Equals("/api/diag/navigation/open", StringComparison.OrdinalIgnoreCase))
            {
                var request = await ReadJsonBodyAsync<DiagnosticsNavigationRequest>(context.Request).ConfigureAwait(false);
                // Navigation needs a non-blank route. When the await helper reports an error, the
                // failed result keeps the requested route next to the error text.
                if (request is null || string.IsNullOrWhiteSpace(request.Route))
                {
                    context.Response.StatusCode = 400;
                    await JsonSerializer.SerializeAsync(context.Response.OutputStream, new { error = "route is required" }, JsonOptions);
                    context.Response.Close();
                    return;
                }

                var (result, error) = await AwaitWebViewDiagnosticsAsync(
                    cancellationToken => _navigation.NavigateAsync(request, cancellationToken),
                    "diagnostics navigation");
                if (error is not null)
                {
                    result = DiagnosticsNavigationResult.Failed(error, request.Route);
                }

                context.Response.StatusCode = result.Succeeded ? 200 : error is null ? 400 : 504;
                await JsonSerializer.SerializeAsync(context.Response.OutputStream, result, JsonOptions);
            }
            else if ((context.Request.HttpMethod == "GET" || context.Request.HttpMethod == "POST") &&
                     path.Equals("/api/diag/interaction/route-catalog", StringComparison.OrdinalIgnoreCase))
            {
                // GET and POST both serve the route catalog. Only POST reads a body; GET always
                // starts from a default request.
                var request = context.Request.HttpMethod == "POST"
                    ? await ReadJsonBodyAsync<InteractionMapRequest>(context.Request).ConfigureAwait(false)
                    : null;
                // The with-expression forces the routeCatalog projection and the inclusion of
                // static pages whatever the caller sent. Each limit keeps the caller's value when
                // request?.X is not null, and otherwise falls back to a default. For example, a
                // POST of {"maxNavigation": 50} yields navigation 50, static pages 300, dialogs 0
                // and controls 0.
                var routeCatalogRequest = (request ?? new InteractionMapRequest()) with
                {
                    Projection = "routeCatalog",
                    IncludeStaticPages = true,
                    MaxNavigation = request?.MaxNavigation ?? 300,
                    MaxStaticPages = request?.MaxStaticPages ?? 300,
                    MaxDialogs = request?.MaxDialogs ?? 0,
                    MaxControls = request?.MaxControls ?? 0
                };
                // The interaction-map helper writes and finishes the response itself, so the
                // branch returns before the shared Close. Its last argument differs between
                // routes: false for the route catalog and true for the two page-level captures.
                await WriteInteractionMapResponseAsync(context, routeCatalogRequest, "interaction route catalog capture", false);
                return;
            }
            else if (context.Request.HttpMethod == "POST" && path.Equals("/api/diag/interaction/current-page-controls", StringComparison.OrdinalIgnoreCase))
            {
                var request = await ReadJsonBodyAsync<InteractionMapRequest>(context.Request).ConfigureAwait(false);
                // The current-page projection turns static pages off and uses the caller's root
                // selector unless it is blank, in which case it uses "body". The other limits
                // default to 0 navigation items, 0 static pages, 4 dialogs, 80 controls and 1800
                // scanned elements unless the body supplies them.
                var currentPageRequest = (request ?? new InteractionMapRequest()) with
                {
                    Projection = "currentPageControls",
                    RootSelector = string.IsNullOrWhiteSpace(request?.RootSelector) ? "body" : request.RootSelector,
                    IncludeStaticPages = false,
                    MaxNavigation = request?.MaxNavigation ?? 0,
                    MaxStaticPages = request?.MaxStaticPages ?? 0,
                    MaxDialogs = request?.MaxDialogs ?? 4,
                    MaxControls = request?.MaxControls ?? 80,
                    MaxScanElements = request?.MaxScanElements ?? 1800
                };
                await WriteInteractionMapResponseAsync(context, currentPageRequest, "current page controls capture", true);
                return;
            }
            else if (context.Request.HttpMethod == "POST" && path.Equals("/api/diag/interaction/map", StringComparison.OrdinalIgnoreCase))
            {
                // The full interaction map passes the caller's request, or a default one, to the
                // helper unchanged, with no projection forced.
                var request = await ReadJsonBodyAsync<InteractionMapRequest>(context.Request).ConfigureAwait(false)
                              ?? new InteractionMapRequest();
                await WriteInteractionMapResponseAsync(context, request, "interaction map capture", true);
                return;
            }
            else if (context.Request.HttpMethod == "GET" && path.Equals("/api/diag/agent/objects", StringComparison.OrdinalIgnoreCase))
            {
                // Each agent-object route passes the helper a delegate that returns a ready-made
                // failed result when _agentObjects is null. It also passes a status code: 503 when
                // the service is missing and 400 otherwise.
                await WriteAgentObjectResponseAsync(context,
                    cancellationToken => _agentObjects is null
                        ? Task.FromResult(DiagnosticsAgentObjectsResult.Failed("AI-native object diagnostics are not available"))
                        : _agentObjects.ListObjectsAsync(cancellationToken),
                    _agentObjects is null ? HttpStatusCode.ServiceUnavailable : HttpStatusCode.BadRequest);
                return;
            }
            else if (context.Request.HttpMethod == "POST" && path.Equals("/api/diag/agent/object/find", StringComparison.OrdinalIgnoreCase))
            {
                var request = await ReadJsonBodyAsync<DiagnosticsAgentObjectFindRequest>(context.Request).ConfigureAwait(false)
                              ?? new DiagnosticsAgentObjectFindRequest();
                await WriteAgentObjectResponseAsync(context,
                    cancellationToken => _agentObjects is null
                        ? Task.FromResult(DiagnosticsAgentObjectResult.Failed("AI-native object diagnostics are not available"))
                        : _agentObjects.FindObjectAsync(request, cancellationToken),
                    _agentObjects is null ? HttpStatusCode.ServiceUnavailable : HttpStatusCode.BadRequest);
                return;
            }
            else if (context.Request.HttpMethod == "POST" && path.Equals("/api/diag/agent/object/invoke", StringComparison.OrdinalIgnoreCase))
            {
                var request = await ReadJsonBodyAsync<DiagnosticsAgentObjectInvokeRequest>(context.Request).ConfigureAwait(false)
                              ?? new DiagnosticsAgentObjectInvokeRequest();
                await WriteAgentObjectResponseAsync(context,
                    cancellationToken => _agentObjects is null
                        ? Task.FromResult(DiagnosticsAgentObjectInvokeResult.Failed("AI-native object diagnostics are not available"))
                        : _agentObjects.InvokeAsync(request, cancellationToken),
                    _agentObjects is null ? HttpStatusCode.ServiceUnavailable : HttpStatusCode.BadRequest);
                return;
            }
            else
            {
                // Any method and path pair not matched above gets 404, and the body echoes the
                // path that was requested.
                context.Response.StatusCode = 404;
                await JsonSerializer.SerializeAsync(context.Response.OutputStream, new { error = "Not found", path }, JsonOptions);
            }

            // This single Close finishes every branch that fell through. Branches that already
            // closed the response or handed it to a helper returned before this point.
            context.Response.Close();
        }
        catch (Exception ex)
        {
            // The error reply is attempted inside its own try. Setting StatusCode throws if
            // headers were already sent, and writing fails if the client is gone.
            try
            {
                context.Response.StatusCode = 500;
                await JsonSerializer.SerializeAsync(context.Response.OutputStream, new { error = ex.Message }, JsonOptions);
                context.Response.Close();
            }
            catch
            {
                // The error response could not be sent (headers already went out, or the client
                // left), so the connection is dropped.
                context.Response.Abort();
            }
        }
    }
}
