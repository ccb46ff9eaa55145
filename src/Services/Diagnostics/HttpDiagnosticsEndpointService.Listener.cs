/*
 * Runs a loopback HTTP listener for the diagnostics API and holds the helpers its request handler
 * uses. StartAsync binds the first candidate port that accepts a listener and starts an accept
 * loop, which hands each request to Handle on the thread pool. StopAsync cancels the shared token
 * source, stops the listener and waits for that loop to end. The helpers turn query strings into
 * query records, check and fill in defaults for virtual input requests, and build operation audit
 * steps. They also attach the test session's capability diagnostics to targets and map items,
 * limit UI-side calls to WebViewDiagnosticsTimeout, and serve only artifact files that earlier
 * capture results registered.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;
using BrinoRex.AI.Abstractions;
using BrinoRex.Core.ValidationEvidence;

namespace BrinoRex.Core.Services.Diagnostics;

/// <summary>
/// Serves the diagnostics API of <see cref="Handle"/> on 127.0.0.1 only.
/// </summary>
public partial class HttpDiagnosticsEndpointService
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading, and enums are
    /// written as camelCase strings, so a member named FooBar becomes "fooBar". Body reading and
    /// every response here share these options.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    /// <summary>
    /// Required services that the routes delegate to; the constructor sets them and nothing here
    /// reassigns them.
    /// </summary>
    private readonly ISystemInfoService _systemInfo;
    private readonly IPerfMonitorService _perfMonitor;
    private readonly ILogCollectorService _logCollector;
    private readonly IDiagnosticsAdvisoryLogService _advisoryLog;
    private readonly IDiagnosticsTestSessionService _testSession;
    private readonly IDiagnosticsOperationAuditService _operationAudit;
    private readonly IDiagnosticsAssistantService _assistantDiagnostics;
    private readonly IDiagnosticsModelRoutingService _modelRoutingDiagnostics;
    private readonly IDiagnosticsAgentRunTelemetryService _agentRunTelemetry;
    private readonly IDiagnosticsCaptureService _captureService;
    private readonly IVisualDiagnosticsService _visualDiagnostics;
    private readonly IVirtualInputService _virtualInput;
    private readonly IDiagnosticsNavigationService _navigation;
    private readonly IInteractionMapService _interactionMap;
    /// <summary>
    /// Optional services, null when the constructor got none.
    /// </summary>
    private readonly IValidationEvidenceReporter? _validationEvidence;
    private readonly IDiagnosticsAgentObjectService? _agentObjects;
    private readonly IBrinoRexMcpEndpoint? _mcpEndpoint;
    /// <summary>
    /// Passed unchanged to BuildCandidatePorts on each start; null lets the allocator choose its
    /// default range.
    /// </summary>
    private readonly int? _requestedPort;
    /// <summary>
    /// Files that a screenshot or recording result named, with their content types; only these are
    /// served by /api/diag/artifacts.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _artifacts = new(StringComparer.Ordinal);
    /// <summary>
    /// Guards _listener, _cts, _acceptLoop, _port and _startedAtUtc, so concurrent StartAsync and
    /// StopAsync calls see one listener and one loop.
    /// </summary>
    private readonly object _gate = new();
    private HttpListener? _listener;
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Kept so that StopAsync can wait until the loop has exited.
    /// </summary>
    private Task? _acceptLoop;
    /// <summary>
    /// Set when a bind succeeds and not cleared by StopAsync; BaseUrl checks _listener as well for
    /// that reason.
    /// </summary>
    private int? _port;
    private DateTime? _startedAtUtc;

    /// <summary>
    /// The optional services answer 404 or 503 when absent. A null port tries
    /// DiagnosticsPortAllocator's default range.
    /// </summary>
    public HttpDiagnosticsEndpointService(
        ISystemInfoService systemInfo,
        IPerfMonitorService perfMonitor,
        ILogCollectorService logCollector,
        IDiagnosticsAdvisoryLogService advisoryLog,
        IDiagnosticsTestSessionService testSession,
        IDiagnosticsOperationAuditService operationAudit,
        IDiagnosticsAssistantService assistantDiagnostics,
        IDiagnosticsModelRoutingService modelRoutingDiagnostics,
        IDiagnosticsAgentRunTelemetryService agentRunTelemetry,
        IDiagnosticsCaptureService captureService,
        IVisualDiagnosticsService visualDiagnostics,
        IVirtualInputService virtualInput,
        IDiagnosticsNavigationService navigation,
        IInteractionMapService interactionMap,
        IValidationEvidenceReporter? validationEvidence = null,
        IDiagnosticsAgentObjectService? agentObjects = null,
        IBrinoRexMcpEndpoint? mcpEndpoint = null,
        int? port = null)
    {
        _systemInfo = systemInfo;
        _perfMonitor = perfMonitor;
        _logCollector = logCollector;
        _advisoryLog = advisoryLog;
        _testSession = testSession;
        _operationAudit = operationAudit;
        _assistantDiagnostics = assistantDiagnostics;
        _modelRoutingDiagnostics = modelRoutingDiagnostics;
        _agentRunTelemetry = agentRunTelemetry;
        _captureService = captureService;
        _visualDiagnostics = visualDiagnostics;
        _virtualInput = virtualInput;
        _navigation = navigation;
        _interactionMap = interactionMap;
        _validationEvidence = validationEvidence;
        _agentObjects = agentObjects;
        _mcpEndpoint = mcpEndpoint;
        _requestedPort = port;
    }

    /// <summary>
    /// How long a UI-side call may take before the handler answers 504.
    /// </summary>
    internal TimeSpan WebViewDiagnosticsTimeout { get; init; } = TimeSpan.FromSeconds(15);

    public string? BaseUrl => _port is int port && _listener is not null ? $"http://127.0.0.1:{port}/" : null;

    /// <summary>
    /// Does all its work synchronously under the gate and returns a completed task; it either binds
    /// a port or throws.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken = default)
    {
        lock (_gate)
        {
            // A repeat call while running keeps the current port and loop.
            if (_listener is not null)
            {
                return Task.CompletedTask;
            }

            foreach (var port in DiagnosticsPortAllocator.BuildCandidatePorts(_requestedPort))
            {
                // Cancellation is checked before each bind attempt, so a cancelled token throws
                // with no listener bound and leaves the service stopped.
                cancellationToken.ThrowIfCancellationRequested();
                // Each candidate gets a fresh listener, because one whose Start failed is closed
                // and not reused.
                var listener = new HttpListener();
                listener.Prefixes.Add($"http://127.0.0.1:{port}/");
                try
                {
                    listener.Start();
                }
                catch (HttpListenerException)
                {
                    // Taken by another process: try the next candidate.
                    listener.Close();
                    continue;
                }

                // State is stored only after Start succeeds, so BaseUrl is non-null only once a
                // port is really bound.
                _listener = listener;
                _port = port;
                _startedAtUtc = DateTime.UtcNow;
                // A new token source for each start. Cancelling it ends the accept loop and any UI
                // call waited on through AwaitWebViewDiagnosticsAsync.
                _cts = new CancellationTokenSource();
                // Not awaited here: the loop runs until stop, and StopAsync waits on the stored
                // task.
                _acceptLoop = AcceptLoopAsync(listener, _cts.Token);
                return Task.CompletedTask;
            }
        }

        // Reached only when every candidate failed; it is thrown after the lock is released.
        throw new InvalidOperationException("No diagnostics port could be bound on 127.0.0.1.");
    }

    /// <summary>
    /// Detaches the state under the gate and does the blocking shutdown outside it, so a concurrent
    /// StartAsync is not held up by the listener closing.
    /// </summary>
    public async Task StopAsync()
    {
        HttpListener? listener;
        Task? acceptLoop;
        lock (_gate)
        {
            listener = _listener;
            acceptLoop = _acceptLoop;
            _listener = null;
            _acceptLoop = null;
            // Cancelling before the listener stops means the loop condition is already false when
            // its pending accept fails.
            _cts?.Cancel();
        }

        // A second stop, or a stop before any start, finds no listener and returns without
        // awaiting anything.
        if (listener is null)
        {
            return;
        }

        // Stopping makes the pending GetContextAsync throw, which the loop takes as its signal to
        // exit.
        listener.Stop();
        listener.Close();
        if (acceptLoop is not null)
        {
            // After this await no new request can be dispatched; requests already handed to Handle
            // keep running.
            await acceptLoop.ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Lets await using stop the listener by delegating to StopAsync.
    /// </summary>
    public ValueTask DisposeAsync() => new(StopAsync());

    /// <summary>
    /// Ends on cancellation, when the listener is no longer listening, or when an accept throws one
    /// of the three listed exception types; any other exception faults the task that StopAsync
    /// awaits.
    /// </summary>
    private async Task AcceptLoopAsync(HttpListener listener, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested && listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync().ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException)
            {
                // Stop closes the listener under a pending accept.
                return;
            }

            // Each request runs on the thread pool so a slow handler does not delay the next
            // accept. CancellationToken.None keeps a stop from dropping a request that is already
            // queued, and the discarded task means exceptions from Handle are not observed here.
            _ = Task.Run(() => Handle(context), CancellationToken.None);
        }
    }

    /// <summary>
    /// The endpoint holds no project facts of its own, so the identity route gets the same runtime
    /// facts; the identity snapshot adds the app, process and build records.
    /// </summary>
    private DiagnosticsEndpointRuntimeInfo CreateEndpointRuntimeInfo(bool includeProjectIdentity = false) =>
        new(BaseUrl is not null, _port, BaseUrl, _startedAtUtc);

    /// <summary>
    /// Lets scripts from any origin call with GET, POST or OPTIONS and a Content-Type header and
    /// read the responses.
    /// </summary>
    private static void AddCorsHeaders(HttpListenerResponse response)
    {
        response.AddHeader("Access-Control-Allow-Origin", "*");
        response.AddHeader("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
        response.AddHeader("Access-Control-Allow-Headers", "Content-Type");
    }

    /// <summary>
    /// An empty body gives null, so the handler's own answers for a missing body apply.
    /// </summary>
    private static async Task<T?> ReadJsonBodyAsync<T>(HttpListenerRequest request)
    {
        // Decodes with the request's declared encoding; disposing the reader also disposes the
        // request input stream.
        using var reader = new StreamReader(request.InputStream, request.ContentEncoding);
        var body = await reader.ReadToEndAsync().ConfigureAwait(false);
        // A whitespace-only body counts as empty; malformed JSON throws JsonException to the
        // caller.
        return string.IsNullOrWhiteSpace(body) ? default : JsonSerializer.Deserialize<T>(body, JsonOptions);
    }

    /// <summary>
    /// Uses the invariant culture with the Integer style, so "42" and " -3 " parse. "1,000", "abc",
    /// an out-of-range value or a missing key (null) give null instead of an error.
    /// </summary>
    private static int? TryParseInt(string? value) =>
        int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : null;

    private static long? TryParseLong(string? value) =>
        long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : null;

    /// <summary>
    /// Each filter maps to one query-string key, and an absent key gives null. Example:
    /// ?limit=20&amp;severity=error gives limit 20, severity "error" and every other filter null;
    /// limit=abc also gives null.
    /// </summary>
    private static DiagnosticsAdvisoryQueryRequest BuildAdvisoryQuery(HttpListenerRequest request)
    {
        var query = request.QueryString;
        return new DiagnosticsAdvisoryQueryRequest(
            TryParseInt(query["limit"]),
            query["runId"],
            query["source"],
            query["path"],
            query["code"],
            query["severity"],
            query["category"],
            query["scope"],
            query["route"],
            TryParseLong(query["sinceSequence"]));
    }

    /// <summary>
    /// Built the same way as the advisory query; keys it does not read are ignored.
    /// </summary>
    private static DiagnosticsAgentRunTelemetryQueryRequest BuildAgentRunTelemetryQuery(HttpListenerRequest request)
    {
        var query = request.QueryString;
        return new DiagnosticsAgentRunTelemetryQueryRequest(
            TryParseInt(query["limit"]),
            query["appId"],
            query["sessionId"],
            query["providerId"],
            query["modelId"],
            query["runId"],
            TryParseLong(query["sinceSequence"]));
    }

    /// <summary>
    /// Keys are full paths, resolved against the current directory, so a later request spelling the
    /// path differently can still match; comparison is ordinal, so case differences do not match.
    /// Example: "shots/a.PNG" with no content type is stored as image/png, "clip.mp4" as
    /// application/octet-stream.
    /// </summary>
    private void RememberArtifact(string? path, string? contentType)
    {
        if (!string.IsNullOrWhiteSpace(path))
        {
            // A later result naming the same file overwrites the stored content type.
            _artifacts[Path.GetFullPath(path)] = contentType
                ?? (Path.GetExtension(path).Equals(".png", StringComparison.OrdinalIgnoreCase) ? "image/png" : "application/octet-stream");
        }
    }

    /// <summary>
    /// Frames pass no content type, so their type comes from the file extension.
    /// </summary>
    private void RememberArtifacts(VisualRecordingResult result)
    {
        RememberArtifact(result.PlaybackFilePath, result.PlaybackContentType);
        foreach (var frame in result.Frames)
        {
            RememberArtifact(frame.FilePath, null);
        }
    }

    /// <summary>
    /// GET /api/diag/artifacts?path=... serves a file that a screenshot or recording result named.
    /// </summary>
    private async Task ServeVisualArtifactAsync(HttpListenerContext context)
    {
        var path = context.Request.QueryString["path"];
        // The requested path is normalized the same way RememberArtifact stored it, so only
        // registered files match. Any other path, or a registered file that has since been
        // deleted, answers 404.
        var fullPath = string.IsNullOrWhiteSpace(path) ? null : Path.GetFullPath(path);
        if (fullPath is null || !_artifacts.TryGetValue(fullPath, out var contentType) || !File.Exists(fullPath))
        {
            context.Response.StatusCode = 404;
            // The 404 body echoes the raw path as it was given.
            await JsonSerializer.SerializeAsync(context.Response.OutputStream, new { error = "artifact not found", path }, JsonOptions);
            context.Response.Close();
            return;
        }

        context.Response.StatusCode = 200;
        context.Response.ContentType = contentType;
        await using (var file = File.OpenRead(fullPath))
        {
            // Setting the length before copying sends a Content-Length header rather than a
            // chunked body.
            context.Response.ContentLength64 = file.Length;
            await file.CopyToAsync(context.Response.OutputStream).ConfigureAwait(false);
        }

        context.Response.Close();
    }

    /// <summary>
    /// Awaits a call into the app's UI within WebViewDiagnosticsTimeout; on time-out the result is
    /// default and the error text says what was awaited.
    /// </summary>
    private async Task<(T Result, string? Error)> AwaitWebViewDiagnosticsAsync<T>(
        Func<CancellationToken, Task<T>> call,
        string operationName)
    {
        // Linked to the listener's source so that StopAsync also cancels the call; before any
        // start only the time-out applies.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_cts?.Token ?? CancellationToken.None);
        timeout.CancelAfter(WebViewDiagnosticsTimeout);
        // The call also gets the token, but WaitAsync limits the wait even if the call ignores it;
        // an abandoned task is not awaited again.
        var task = call(timeout.Token);
        try
        {
            // A cancellation the call raises while the timeout source is not cancelled escapes the
            // filter below and propagates. A stop cancels the linked source, so it also produces
            // the time-out text.
            return (await task.WaitAsync(timeout.Token).ConfigureAwait(false), null);
        }
        catch (OperationCanceledException) when (timeout.IsCancellationRequested)
        {
            // Example: with the default of 15 seconds the text reads "Timed out after 15000 ms
            // waiting for" followed by the operation name.
            return (default!, $"Timed out after {WebViewDiagnosticsTimeout.TotalMilliseconds:0} ms waiting for {operationName}.");
        }
    }

    /// <summary>
    /// Targets that require capabilities get diagnostic fields. Prompt risk and attended-only
    /// values the target already set win, while fake availability and provider kind come from the
    /// diagnostics. Targets that require nothing pass through unchanged.
    /// </summary>
    private VirtualInputTargetsResult EnrichVirtualInputTargets(VirtualInputTargetsResult result) =>
        result with
        {
            Targets = [.. result.Targets.Select(target => DescribeCapabilities(target.RequiresCapabilities) is { } facts
                ? target with
                {
                    CapabilityDiagnostics = facts.Diagnostics,
                    PromptRisk = target.PromptRisk ?? facts.PromptRisk,
                    AttendedOnly = target.AttendedOnly ?? facts.AttendedOnly,
                    FakeAvailable = facts.FakeAvailable,
                    ProviderKind = facts.ProviderKind,
                }
                : target)],
        };

    /// <summary>
    /// The capability fields of a target from the kernel's diagnostics of what it requires; null
    /// when it requires nothing.
    /// </summary>
    private (IReadOnlyList<SystemCapabilityDiagnostic> Diagnostics, string PromptRisk, bool AttendedOnly, bool FakeAvailable, string ProviderKind)? DescribeCapabilities(
        IReadOnlyList<string>? requiresCapabilities)
    {
        // A null or empty list skips the test session call.
        if (requiresCapabilities is not { Count: > 0 })
        {
            return null;
        }

        // One call to the test session service for each target or map item that requires
        // capabilities.
        var diagnostics = _testSession.DescribeTargetCapabilities(requiresCapabilities);
        return (
            diagnostics,
            WireName(diagnostics.Select(diagnostic => diagnostic.PromptRisk).FirstOrDefault(risk => risk != SystemPromptRisk.None)),
            diagnostics.Any(diagnostic => diagnostic.AttendedOnly),
            diagnostics.All(diagnostic => diagnostic.FakeAvailable),
            string.Join(",", diagnostics.Select(diagnostic => WireName(diagnostic.ProviderKind)).Distinct()));
    }

    /// <summary>
    /// Uses the same camelCase policy as the enum converter in JsonOptions, so these strings match
    /// the serialized enum values.
    /// </summary>
    private static string WireName<TEnum>(TEnum value) where TEnum : struct, Enum =>
        JsonNamingPolicy.CamelCase.ConvertName(value.ToString());

    /// <summary>
    /// Returns the first error or null. It checks the action type first, then target, from and to
    /// in that order, then the fields the type requires. A target error is prefixed with its role,
    /// for example "from: x and y are required".
    /// </summary>
    private static string? ValidateVirtualInputActionRequest(VirtualInputActionRequest request)
    {
        var type = request.TypeOrDefault();
        // The defaulted type must equal a string constant of VirtualInputActionTypes exactly,
        // including case.
        if (!IsOneOf(typeof(VirtualInputActionTypes), type))
        {
            return $"unknown action type '{type}'";
        }

        foreach (var (name, target) in new[] { ("target", request.Target), ("from", request.From), ("to", request.To) })
        {
            if (target is not null && ValidateVirtualInputTarget(target) is { } targetError)
            {
                return $"{name}: {targetError}";
            }
        }

        // Text uses IsNullOrEmpty, so whitespace-only text is accepted for type and drawText,
        // unlike the other required fields. Drag takes target when from is absent, and scroll or
        // wheel needs only one delta.
        return type switch
        {
            VirtualInputActionTypes.Type or VirtualInputActionTypes.DrawText when string.IsNullOrEmpty(request.Text) => $"text is required for '{type}'",
            VirtualInputActionTypes.Key when string.IsNullOrWhiteSpace(request.Key) => "key is required for 'key'",
            VirtualInputActionTypes.Drag when request.To is null || (request.From ?? request.Target) is null => "from (or target) and to are required for 'drag'",
            VirtualInputActionTypes.Scroll or VirtualInputActionTypes.Wheel when request.DeltaX is null && request.DeltaY is null => $"deltaX or deltaY is required for '{type}'",
            VirtualInputActionTypes.WaitUntil when string.IsNullOrWhiteSpace(request.Until) => "until is required for 'waitUntil'",
            _ => null,
        };
    }

    /// <summary>
    /// The kind is defaulted first, so a target with no kind is checked as the default kind. The
    /// first arm rejects unknown kinds before any field check. For label, a non-null name is used
    /// even when empty, so an empty name fails even if text is set.
    /// </summary>
    private static string? ValidateVirtualInputTarget(VirtualInputTarget target)
    {
        var kind = target.KindOrDefault();
        return kind switch
        {
            _ when !IsOneOf(typeof(VirtualInputTargetKinds), kind) => $"unknown target kind '{kind}'",
            VirtualInputTargetKinds.Selector when string.IsNullOrWhiteSpace(target.Selector) => "selector is required",
            VirtualInputTargetKinds.Point when target.X is null || target.Y is null => "x and y are required",
            VirtualInputTargetKinds.Object when string.IsNullOrWhiteSpace(target.ObjectId) => "objectId is required",
            VirtualInputTargetKinds.Text when string.IsNullOrWhiteSpace(target.Text) => "text is required",
            VirtualInputTargetKinds.Label when string.IsNullOrWhiteSpace(target.Name ?? target.Text) => "name or text is required",
            VirtualInputTargetKinds.Role when string.IsNullOrWhiteSpace(target.Role) => "role is required",
            _ => null,
        };
    }

    /// <summary>
    /// Reads public static fields by reflection on every validation. Only const fields (IsLiteral)
    /// count, so static readonly fields never match.
    /// </summary>
    private static bool IsOneOf(Type constants, string value) =>
        constants.GetFields().Any(field => field.IsLiteral && string.Equals((string?)field.GetRawConstantValue(), value, StringComparison.Ordinal));

    private static string? ValidateVirtualInputSequenceRequest(VirtualInputSequenceRequest request)
    {
        // Stops at the first failing action and reports its zero-based index, for example
        // "actions[2]: key is required for 'key'".
        for (var index = 0; index < request.Actions.Count; index++)
        {
            var action = request.Actions[index];
            // A null action or missing type is caught here, because the single-action check would
            // otherwise fill in a default type.
            var error = action is null || string.IsNullOrWhiteSpace(action.Type)
                ? "type is required"
                : ValidateVirtualInputActionRequest(action);
            if (error is not null)
            {
                return $"actions[{index}]: {error}";
            }
        }

        return null;
    }

    /// <summary>
    /// Resolves the type and target kinds to their defaults; an action without a target acts on the
    /// active element.
    /// </summary>
    private static VirtualInputActionRequest ApplyVirtualInputDefaults(VirtualInputActionRequest request) =>
        request with
        {
            Type = request.TypeOrDefault(),
            Target = WithKind(request.Target ?? new VirtualInputTarget()),
            From = WithKind(request.From),
            To = WithKind(request.To),
        };

    /// <summary>
    /// Null stays null; otherwise only Kind changes, to its default.
    /// </summary>
    private static VirtualInputTarget? WithKind(VirtualInputTarget? target) => target is null ? null : target with { Kind = target.KindOrDefault() };

    /// <summary>
    /// Each action takes the sequence's visual and caption settings where it has none of its own.
    /// </summary>
    private static VirtualInputSequenceRequest ApplyVirtualInputDefaults(VirtualInputSequenceRequest request) =>
        request with
        {
            Actions = [.. request.Actions.Select(action => ApplyVirtualInputDefaults(action with
            {
                Visual = action.Visual ?? request.Visual,
                VisualDurationMs = action.VisualDurationMs ?? request.VisualDurationMs,
                Mode = action.Mode ?? request.Mode,
                Caption = action.Caption ?? request.Caption,
                CaptionDurationMs = action.CaptionDurationMs ?? request.CaptionDurationMs,
            }))],
        };

    /// <summary>
    /// Request metadata wins field by field, but source and prompt summary fall back to the route's
    /// values when blank, not only when null. Example: Source "" gives the source passed in.
    /// </summary>
    private static DiagnosticsOperationStartRequest CreateOperationStartRequest(
        DiagnosticsOperationRequestMetadata? operation,
        string source,
        string promptSummary) =>
        new(
            operation?.TaskId,
            operation?.CorrelationId,
            string.IsNullOrWhiteSpace(operation?.Source) ? source : operation.Source,
            string.IsNullOrWhiteSpace(operation?.PromptSummary) ? promptSummary : operation.PromptSummary,
            operation?.TargetRoute,
            operation?.Model,
            operation?.Tokens);

    /// <summary>
    /// The result's own summary wins; otherwise the text is built from the defaulted type and the
    /// success flag.
    /// </summary>
    private static string BuildActionOperationSummary(VirtualInputActionRequest request, VirtualInputActionResult result) =>
        !string.IsNullOrWhiteSpace(result.Summary)
            ? result.Summary
            : result.Succeeded
                ? $"Virtual input action '{request.TypeOrDefault()}' succeeded."
                : $"Virtual input action '{request.TypeOrDefault()}' failed.";

    /// <summary>
    /// Ids and indexes are one-based, so index 0 gives Id "action-1" and Index 1. Result values win
    /// over request values for action type and target kind. Observation and timing are stored as
    /// JSON nodes with the response options.
    /// </summary>
    private static DiagnosticsOperationAuditStep CreateOperationStep(
        VirtualInputActionRequest request,
        VirtualInputActionResult result,
        int index,
        string endpoint) =>
        new(
            Id: $"action-{index + 1}",
            Index: index + 1,
            ActionType: string.IsNullOrWhiteSpace(result.ActionType) ? request.TypeOrDefault() : result.ActionType,
            TargetKind: result.TargetKind ?? request.Target?.KindOrDefault(),
            Summary: result.Summary,
            Succeeded: result.Succeeded,
            Error: result.Error,
            Observation: result.Observation is null ? null : JsonSerializer.SerializeToNode(result.Observation, JsonOptions),
            Timing: result.ActionTiming is null ? null : JsonSerializer.SerializeToNode(result.ActionTiming, JsonOptions),
            Endpoint: endpoint);

    /// <summary>
    /// One step per action that ran; actions after a stopping failure have no result and no step.
    /// </summary>
    private static IReadOnlyList<DiagnosticsOperationAuditStep> CreateOperationSteps(
        VirtualInputSequenceRequest request,
        VirtualInputSequenceResult result) =>
        [.. request.Actions.Zip(result.Results).Select((pair, index) => CreateOperationStep(pair.First, pair.Second, index, "/api/diag/input/sequence"))];

    /// <summary>
    /// Succeeded needs both the sequence flag and every result to have succeeded; any other run
    /// with at least one success is partial. Example: results [ok, fail] give PartiallySucceeded,
    /// and no results give Succeeded when the flag is true and Failed when it is false.
    /// </summary>
    private static string ResolveSequenceOperationStatus(VirtualInputSequenceResult result)
    {
        var succeeded = result.Results.Count(actionResult => actionResult.Succeeded);
        return result.Succeeded && succeeded == result.Results.Count
            ? DiagnosticsOperationStatuses.Succeeded
            : succeeded > 0
                ? DiagnosticsOperationStatuses.PartiallySucceeded
                : DiagnosticsOperationStatuses.Failed;
    }

    /// <summary>
    /// The denominator is the requested count, so actions that never ran count as not succeeded: 5
    /// requested, 2 run and both succeeded gives "2 of 5".
    /// </summary>
    private static string BuildSequenceOperationSummary(VirtualInputSequenceRequest request, VirtualInputSequenceResult result) =>
        $"Virtual input sequence: {result.Results.Count(actionResult => actionResult.Succeeded)} of {request.Actions.Count} action(s) succeeded.";

    /// <summary>
    /// With describeCapabilities, controls and navigation items that require capabilities get the
    /// kernel's diagnostics of them, as virtual input targets do.
    /// </summary>
    private async Task WriteInteractionMapResponseAsync(
        HttpListenerContext context,
        InteractionMapRequest request,
        string operationName,
        bool describeCapabilities)
    {
        var (result, error) = await AwaitWebViewDiagnosticsAsync(
            cancellationToken => _interactionMap.GetMapAsync(request, cancellationToken),
            operationName);
        if (error is not null)
        {
            // A time-out replaces the map with a failed result carrying the time-out text and
            // skips enrichment.
            result = InteractionMapResult.Failed(error);
        }
        else if (describeCapabilities)
        {
            // Uses the same precedence as EnrichVirtualInputTargets; null control or navigation
            // lists stay null.
            result = result with
            {
                Controls = result.Controls?.Select(control => DescribeCapabilities(control.RequiresCapabilities) is { } facts
                    ? control with
                    {
                        CapabilityDiagnostics = facts.Diagnostics,
                        PromptRisk = control.PromptRisk ?? facts.PromptRisk,
                        AttendedOnly = control.AttendedOnly ?? facts.AttendedOnly,
                        FakeAvailable = facts.FakeAvailable,
                        ProviderKind = facts.ProviderKind,
                    }
                    : control).ToArray(),
                Navigation = result.Navigation?.Select(item => DescribeCapabilities(item.RequiresCapabilities) is { } facts
                    ? item with
                    {
                        CapabilityDiagnostics = facts.Diagnostics,
                        PromptRisk = item.PromptRisk ?? facts.PromptRisk,
                        AttendedOnly = item.AttendedOnly ?? facts.AttendedOnly,
                        FakeAvailable = facts.FakeAvailable,
                        ProviderKind = facts.ProviderKind,
                    }
                    : item).ToArray(),
            };
        }

        // 200 when the result succeeded. Otherwise 504 after a time-out, and 400 when the map
        // service itself reported failure.
        context.Response.StatusCode = result.Succeeded ? 200 : error is null ? 400 : 504;
        await JsonSerializer.SerializeAsync(context.Response.OutputStream, result, JsonOptions);
        context.Response.Close();
    }

    private async Task WriteAgentObjectResponseAsync<T>(
        HttpListenerContext context,
        Func<CancellationToken, Task<T>> call,
        HttpStatusCode failureStatus)
    {
        // A time-out answers 504 with a minimal body in place of the typed result.
        var (result, error) = await AwaitWebViewDiagnosticsAsync(call, "agent object diagnostics");
        if (error is not null)
        {
            context.Response.StatusCode = 504;
            await JsonSerializer.SerializeAsync(context.Response.OutputStream, new { succeeded = false, error }, JsonOptions);
        }
        else
        {
            // Success is read from the three known result types; any other T counts as failure and
            // gets the caller's failureStatus.
            var succeeded = result switch
            {
                DiagnosticsAgentObjectsResult objects => objects.Succeeded,
                DiagnosticsAgentObjectResult found => found.Succeeded,
                DiagnosticsAgentObjectInvokeResult invoked => invoked.Succeeded,
                _ => false,
            };
            context.Response.StatusCode = succeeded ? 200 : (int)failureStatus;
            await JsonSerializer.SerializeAsync(context.Response.OutputStream, result, JsonOptions);
        }

        // Closing the response sends it in both the time-out and the result branch.
        context.Response.Close();
    }
}
