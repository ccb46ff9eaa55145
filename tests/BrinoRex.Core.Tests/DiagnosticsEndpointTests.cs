/*
 * Runs HttpDiagnosticsEndpointService on a loopback port and checks each diagnostics route over
 * HTTP. EndpointHarness wires the endpoint to the library's log, perf, advisory, audit,
 * test-session and telemetry services and to Stub* services sharing one StubPage. It also adds a
 * ValidationEvidenceReporter that uploads to a ValidationEvidenceIngestionService on its own free
 * port. A test starts the harness, sends requests through SendAsync, then checks status codes,
 * JSON bodies and the side effects on the page, audit, advisories, perf monitor or ingestion
 * service. await using disposes everything when the test ends, and constructor options drop
 * optional services, shorten the UI timeout, swap navigation or fix the port.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using BrinoRex.Core.Notifications;
using BrinoRex.Core.Services.Diagnostics;
using BrinoRex.Core.ValidationEvidence;
using BrinoRex.Stubs;

namespace BrinoRex.Core.Tests;

/// <summary>
/// The endpoint on a loopback port, over the library's services and the stand-ins from stubs/,
/// joined as the example host joins them.
/// </summary>
public sealed class EndpointHarness : IAsyncDisposable
{
    /// <summary>
    /// One HttpClient serves every harness. SendAsync creates and disposes a request message per
    /// call, so the client holds no per-test request.
    /// </summary>
    private static readonly HttpClient Client = new();

    public EndpointHarness(bool withOptionalServices = true, TimeSpan? uiTimeout = null, IDiagnosticsNavigationService? navigation = null, int? port = null)
    {
        // Uploads from the reporter go to the ingestion listener's batch address, which sits on a
        // port of its own.
        Ingestion = new ValidationEvidenceIngestionService(FreePort());
        var evidenceOptions = new ValidationEvidenceOptions { Endpoint = Ingestion.BatchEndpoint, BackgroundFlushInterval = TimeSpan.Zero };
        Evidence = new ValidationEvidenceReporter(evidenceOptions, new HttpValidationEvidenceTransport(evidenceOptions));
        // The session kernel gets the clipboard and system-window providers on platform "linux".
        // The capability route test expects the clipboard to come out attended-only here.
        TestSession = new DiagnosticsTestSessionService([new ClipboardReadSystemCapabilityProvider(), new SystemWindowCaptureSystemCapabilityProvider()], "linux");
        // Auto-property initializers run before the constructor body, so Logs, Perf, Advisories
        // and Telemetry already exist when passed here. The audit writes operation failures into
        // the same Advisories instance that tests query.
        Audit = new DiagnosticsOperationAuditService(new BrinoRexNotificationCenter(), Advisories);
        // The page shares Perf, which is how a route opened through the endpoint shows up as a
        // perf navigation event.
        Page = new StubPage(Perf);
        // With withOptionalServices false, the evidence reporter, agent object service and MCP
        // endpoint are passed as null. The absent-services test expects these to answer 404 or
        // 503.
        Endpoint = new HttpDiagnosticsEndpointService(
            new SystemInfoService(), Perf, Logs, Advisories, TestSession, Audit, new StubAssistantService(), new StubModelRoutingService(), Telemetry,
            new DiagnosticsCaptureService(new SystemInfoService(), Perf, Logs), new StubVisualDiagnosticsService(Page), new StubVirtualInputService(Page),
            navigation ?? new StubNavigationService(Page), new StubInteractionMapService(Page),
            withOptionalServices ? Evidence : null, withOptionalServices ? new StubAgentObjectService(Page) : null, withOptionalServices ? new StubMcpEndpoint() : null,
            port ?? FreePort())
        {
            // Limit for a UI call such as navigation before the endpoint answers 504. The timeout
            // test shortens it to 200 ms.
            WebViewDiagnosticsTimeout = uiTimeout ?? TimeSpan.FromSeconds(15),
        };
    }

    public ValidationEvidenceIngestionService Ingestion { get; }
    public ValidationEvidenceReporter Evidence { get; }
    public DiagnosticsTestSessionService TestSession { get; }
    public DiagnosticsOperationAuditService Audit { get; }
    public LogCollectorService Logs { get; } = new();
    public PerfMonitorService Perf { get; } = new();
    public DiagnosticsAdvisoryLogService Advisories { get; } = new();
    public DiagnosticsAgentRunTelemetryService Telemetry { get; } = new();
    public StubPage Page { get; }
    public HttpDiagnosticsEndpointService Endpoint { get; }

    /// <summary>
    /// Binding port 0 lets the OS pick a free loopback port. The listener is disposed on return,
    /// which releases the port for the caller to bind.
    /// </summary>
    public static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    /// <summary>
    /// Returns the harness itself, so a test can write await using var host = await new
    /// EndpointHarness().StartAsync().
    /// </summary>
    public async Task<EndpointHarness> StartAsync()
    {
        await Endpoint.StartAsync();
        return this;
    }

    /// <summary>
    /// Resolves path against the endpoint's BaseUrl, so StartAsync must have run first. A POST
    /// always carries a JSON body, empty when json is null, which tests use to send a missing body;
    /// other methods get content only when json is given. An empty response body comes back as null
    /// instead of a parse error.
    /// </summary>
    public async Task<(HttpStatusCode Status, JsonNode? Body)> SendAsync(string method, string path, string? json = null)
    {
        using var request = new HttpRequestMessage(new HttpMethod(method), new Uri(new Uri(Endpoint.BaseUrl!), path))
        {
            Content = json is null && method != "POST" ? null : new StringContent(json ?? "", Encoding.UTF8, "application/json"),
        };
        using var response = await Client.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        return (response.StatusCode, text.Length == 0 ? null : JsonNode.Parse(text));
    }

    /// <summary>
    /// Ingestion is disposed last. Its DisposeAsync only stops the listener while it still listens,
    /// so the evidence test, which disposes it early, does not break teardown.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await Endpoint.DisposeAsync();
        Evidence.Dispose();
        Audit.Dispose();
        await Ingestion.DisposeAsync();
    }
}

public class DiagnosticsEndpointTests
{
    [Fact]
    public async Task Info_identity_perf_logs_and_capture_describe_the_running_process()
    {
        await using var host = await new EndpointHarness().StartAsync();
        var port = new Uri(host.Endpoint.BaseUrl!).Port;
        // One warning and one info entry, plus a navigation that perf must report as the current
        // path.
        host.Logs.Log(LogSeverity.Warning, "slow frame", "Renderer");
        host.Logs.Log(LogSeverity.Info, "started");
        host.Page.Navigate("/library");

        var (_, info) = await host.SendAsync("GET", "/api/diag/info");
        var (_, identity) = await host.SendAsync("GET", "/api/diag/identity");
        var (_, perf) = await host.SendAsync("GET", "/api/diag/perf");
        // Severity and search both filter, so only the warning containing "frame" comes back. The
        // capture, posted with an empty body, includes both entries.
        var (_, logs) = await host.SendAsync("GET", "/api/diag/logs?severity=warning&search=frame");
        var (status, capture) = await host.SendAsync("POST", "/api/diag/capture");

        Assert.Equal((Environment.ProcessId, port, true), ((int)info!["processId"]!, (int)info["diagnostics"]!["port"]!, (bool)info["diagnostics"]!["isRunning"]!));
        Assert.Equal(host.Endpoint.BaseUrl, (string?)identity!["diagnostics"]!["baseUrl"]);
        Assert.Equal(Environment.ProcessId, (int)identity["process"]!["processId"]!);
        Assert.Equal("/library", (string?)perf!["currentPath"]);
        Assert.Equal("slow frame", (string?)logs!.AsArray().Single()!["message"]);
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal(2, capture!["logs"]!.AsArray().Count);
    }

    [Fact]
    public async Task Advisories_are_appended_and_queried_through_the_endpoint()
    {
        await using var host = await new EndpointHarness().StartAsync();

        // Two runs are stored, but the query for run-1 returns only its record while totalStored
        // counts both. A body without advisories and an empty POST body are each answered 400.
        var (appendStatus, appended) = await host.SendAsync("POST", "/api/diag/advisories", """{"runId":"run-1","source":"agent","advisories":[{"code":"missing-state","category":"state"}]}""");
        await host.SendAsync("POST", "/api/diag/advisories", """{"runId":"run-2","advisories":[{"code":"other"}]}""");
        var (_, queried) = await host.SendAsync("GET", "/api/diag/advisories?runId=run-1&limit=5");
        var (emptyStatus, empty) = await host.SendAsync("POST", "/api/diag/advisories", """{"runId":"run-3"}""");
        var (missingStatus, _) = await host.SendAsync("POST", "/api/diag/advisories");

        Assert.Equal((HttpStatusCode.OK, 1), (appendStatus, (int)appended!["accepted"]!));
        Assert.Equal("missing-state", (string?)queried!["records"]!.AsArray().Single()!["code"]);
        Assert.Equal(2, (int)queried["totalStored"]!);
        Assert.Equal((HttpStatusCode.BadRequest, "advisories are required"), (emptyStatus, (string?)empty!["error"]));
        Assert.Equal(HttpStatusCode.BadRequest, missingStatus);
    }

    [Fact]
    public async Task Capabilities_and_test_sessions_are_served_from_the_kernel()
    {
        await using var host = await new EndpointHarness().StartAsync();

        var (_, capabilities) = await host.SendAsync("GET", "/api/diag/system/capabilities");
        // JSON mode names use the hyphenated form, here "unattended-preauthorized", and the
        // response shows permission policy preauthorizedOnly.
        var (_, started) = await host.SendAsync("POST", "/api/diag/test-session/start", """{"mode":"unattended-preauthorized"}""");
        var sessionId = (string?)started!["session"]!["sessionId"];
        // Without a session id, preflight and configure act on the session just started. The
        // clipboard is blocked as attended-only until the fake override turns its decision to
        // fake.
        var (_, preflight) = await host.SendAsync("POST", "/api/diag/test-session/preflight", """{"requiresCapabilities":["clipboard.read"]}""");
        var (_, configured) = await host.SendAsync("POST", "/api/diag/test-session/configure-capabilities", """{"overrides":[{"capability":"clipboard.read","providerKind":"fake"}]}""");
        var (_, current) = await host.SendAsync("GET", "/api/diag/test-session/current");
        // Ending with a foreign id is 400, while the right id is 200 and the session comes back
        // with endedAtUtc. The unsupported mode is refused with an error containing "not
        // supported".
        var (wrongStatus, _) = await host.SendAsync("POST", "/api/diag/test-session/end", """{"sessionId":"other"}""");
        var (endStatus, ended) = await host.SendAsync("POST", "/api/diag/test-session/end", $$"""{"sessionId":"{{sessionId}}"}""");
        var (refusedStatus, refused) = await host.SendAsync("POST", "/api/diag/test-session/start", """{"mode":"unsupported-unattended"}""");

        Assert.Equal(SystemCapabilityIds.All.Count, capabilities!["capabilities"]!.AsArray().Count);
        Assert.Equal("preauthorizedOnly", (string?)started["session"]!["permissionPolicy"]);
        Assert.Equal(("blocked", "attendedOnlyBlocked"), ((string?)preflight!["decision"], (string?)preflight["blockedCapabilities"]![0]!["decision"]));
        Assert.Equal("fake", (string?)configured!["decisions"]![0]!["decision"]);
        Assert.Equal(sessionId, (string?)current!["session"]!["sessionId"]);
        Assert.Equal((HttpStatusCode.BadRequest, HttpStatusCode.OK), (wrongStatus, endStatus));
        Assert.NotNull((string?)ended!["session"]!["endedAtUtc"]);
        Assert.Equal(HttpStatusCode.BadRequest, refusedStatus);
        Assert.Contains("not supported", (string?)refused!["error"]);
    }

    [Fact]
    public async Task Virtual_input_execute_and_sequence_act_on_the_page_and_are_audited()
    {
        await using var host = await new EndpointHarness().StartAsync();

        // The operation block supplies the taskId and promptSummary that the audit record is
        // checked against below.
        var (executeStatus, executed) = await host.SendAsync("POST", "/api/diag/input/execute",
            """{"type":"type","target":{"kind":"selector","selector":"#search"},"text":"verbs","operation":{"taskId":"task-1","promptSummary":"search verbs"}}""");
        // The second action names an object the page lacks, so the sequence answers 400 with two
        // results for three actions. The first action, a click on the notifications label, still
        // toggles notify on.
        var (sequenceStatus, sequence) = await host.SendAsync("POST", "/api/diag/input/sequence",
            """{"actions":[{"type":"click","target":{"kind":"label","name":"notifications"}},{"type":"click","target":{"kind":"object","objectId":"missing"}},{"type":"click"}]}""");
        // The Dictate target reports providerKind unsupported with two capability diagnostics.
        var (_, targets) = await host.SendAsync("POST", "/api/diag/input/targets", """{"query":"Dictate"}""");
        var (_, capabilities) = await host.SendAsync("GET", "/api/diag/input/capabilities");

        Assert.Equal((HttpStatusCode.OK, "verbs"), (executeStatus, (string?)executed!["observation"]!["value"]));
        Assert.Equal("verbs", host.Page.Controls.Single(control => control.ObjectId == "search").Value);
        Assert.Equal((HttpStatusCode.BadRequest, 2), (sequenceStatus, sequence!["results"]!.AsArray().Count));
        Assert.True(host.Page.Controls.Single(control => control.ObjectId == "notify").Checked);
        var dictate = targets!["targets"]!.AsArray().Single()!;
        Assert.Equal(("unsupported", 2), ((string?)dictate["providerKind"], dictate["capabilityDiagnostics"]!.AsArray().Count));
        Assert.True((bool)capabilities!["isSupported"]!);

        // Each request becomes one audited operation. The execute succeeded with one type step on
        // /api/diag/input/execute. The sequence is partial, with steps [true, false] and a "1 of
        // 3" summary, and its failure is logged as an ai-operation-failure advisory whose RunId is
        // the operation's correlation id.
        var operations = host.Audit.GetSnapshot().Operations;
        var single = operations.Single(record => record.TaskId == "task-1");
        Assert.Equal(("succeeded", "search verbs", "type", "/api/diag/input/execute"), (single.Status, single.PromptSummary, single.Steps.Single().ActionType, single.Steps.Single().Endpoint));
        var partial = operations.Single(record => record.TaskId != "task-1");
        Assert.Equal(("partial", "Virtual input sequence: 1 of 3 action(s) succeeded."), (partial.Status, partial.Summary));
        Assert.Equal([true, false], partial.Steps.Select(step => step.Succeeded));
        Assert.Equal(partial.CorrelationId, host.Advisories.Query(new(Category: "ai-operation-failure")).Records.Single().RunId);
    }

    [Fact]
    public async Task Virtual_input_requests_are_validated_before_anything_runs()
    {
        await using var host = await new EndpointHarness().StartAsync();

        // Each request breaks one rule: no type, an unknown type, type without text, an unknown
        // target kind, an empty action list, or a key action without a key at index 1, which the
        // error reports by index.
        var (noType, _) = await host.SendAsync("POST", "/api/diag/input/execute", """{"target":{"kind":"active"}}""");
        var (unknownType, unknown) = await host.SendAsync("POST", "/api/diag/input/execute", """{"type":"teleport"}""");
        var (noText, missing) = await host.SendAsync("POST", "/api/diag/input/execute", """{"type":"type","target":{"kind":"selector","selector":"#search"}}""");
        var (badKind, kind) = await host.SendAsync("POST", "/api/diag/input/execute", """{"type":"click","target":{"kind":"pixel"}}""");
        var (noActions, _) = await host.SendAsync("POST", "/api/diag/input/sequence", """{"actions":[]}""");
        var (badAction, sequence) = await host.SendAsync("POST", "/api/diag/input/sequence", """{"actions":[{"type":"click"},{"type":"key"}]}""");

        Assert.All([noType, unknownType, noText, badKind, noActions, badAction], status => Assert.Equal(HttpStatusCode.BadRequest, status));
        Assert.Equal("unknown action type 'teleport'", (string?)unknown!["error"]);
        Assert.Equal("text is required for 'type'", (string?)missing!["error"]);
        Assert.Equal("target: unknown target kind 'pixel'", (string?)kind!["error"]);
        Assert.Equal("actions[1]: key is required for 'key'", (string?)sequence!["error"]);
        // Nothing is audited and nothing is clicked, not even the valid first click of the last
        // sequence. The whole request is therefore validated before any action runs.
        Assert.Empty(host.Audit.GetSnapshot().Operations);
        Assert.Equal(0, host.Page.Controls.Sum(control => control.ClickCount));
    }

    [Fact]
    public async Task Operation_notifications_are_listed_marked_read_and_dismissed()
    {
        await using var host = await new EndpointHarness().StartAsync();
        // The click on save creates the operation record whose id is read from the first entry of
        // the notifications list.
        await host.SendAsync("POST", "/api/diag/input/execute", """{"type":"click","target":{"kind":"object","objectId":"save"}}""");
        var recordId = (string?)(await host.SendAsync("GET", "/api/diag/ai-operation-notifications?limit=5")).Body!["operations"]![0]!["id"];

        // The first mark-read leaves no unread items, and a second mark-read of the same record is
        // 404. Dismissing with markRead false succeeds and records "diagnostics" as the dismisser,
        // and an unknown record id is 404.
        var (readStatus, read) = await host.SendAsync("POST", "/api/diag/ai-operation-notifications/mark-read", $$"""{"recordId":"{{recordId}}"}""");
        var (againStatus, _) = await host.SendAsync("POST", "/api/diag/ai-operation-notifications/mark-read", $$"""{"recordId":"{{recordId}}"}""");
        var (dismissStatus, dismissed) = await host.SendAsync("POST", "/api/diag/ai-operation-notifications/dismiss", $$"""{"recordId":"{{recordId}}","markRead":false}""");
        var (unknownStatus, _) = await host.SendAsync("POST", "/api/diag/ai-operation-notifications/dismiss", """{"recordId":"nope"}""");

        Assert.Equal((HttpStatusCode.OK, 0), (readStatus, (int)read!["notifications"]!["unreadCount"]!));
        Assert.Equal(HttpStatusCode.NotFound, againStatus);
        Assert.Equal((HttpStatusCode.OK, "diagnostics"), (dismissStatus, (string?)dismissed!["notifications"]!["operations"]![0]!["messageBarDismissedBy"]));
        Assert.Equal(HttpStatusCode.NotFound, unknownStatus);
    }

    [Fact]
    public async Task Assistant_model_routing_and_agent_run_telemetry_answer_from_their_services()
    {
        await using var host = await new EndpointHarness().StartAsync();
        // Two records that differ only in run id and provider. The providerId=claude filter below
        // must return run-2 while totalStored still counts both.
        host.Telemetry.Append(new DiagnosticsAgentRunTelemetryAppendRequest("run-1", "app", "s", "goal", DateTimeOffset.UtcNow, DateTimeOffset.UtcNow, 1, 1, null,
            "h", "openai", "m", "", "", "", "", "completed", "", 0, 0, 0, 0, 0, 0, 0, 1, 1, null, 0, null));
        host.Telemetry.Append(new DiagnosticsAgentRunTelemetryAppendRequest("run-2", "app", "s", "goal", DateTimeOffset.UtcNow, DateTimeOffset.UtcNow, 1, 1, null,
            "h", "claude", "m", "", "", "", "", "completed", "", 0, 0, 0, 0, 0, 0, 0, 1, 1, null, 0, null));

        // StubAssistantService echoes the mode and prefixes the text with "Received: ". An empty
        // submit body is 400, and model routing lists no providers.
        var (submitStatus, submitted) = await host.SendAsync("POST", "/api/diag/assistant/submit", """{"text":"open settings","mode":"act"}""");
        var (emptyStatus, _) = await host.SendAsync("POST", "/api/diag/assistant/submit");
        var (routingStatus, routing) = await host.SendAsync("GET", "/api/diag/model-routing");
        var (_, telemetry) = await host.SendAsync("GET", "/api/diag/agent-run-telemetry?providerId=claude&limit=5");

        Assert.Equal((HttpStatusCode.OK, "act", "Received: open settings"), (submitStatus, (string?)submitted!["mode"], (string?)submitted["operationSummary"]));
        Assert.Equal(HttpStatusCode.BadRequest, emptyStatus);
        Assert.Equal((HttpStatusCode.OK, 0), (routingStatus, routing!["providers"]!.AsArray().Count));
        Assert.Equal(("run-2", 2), ((string?)telemetry!["records"]![0]!["runId"], (int)telemetry["totalStored"]!));
    }

    [Fact]
    public async Task Screenshots_and_recordings_are_written_and_served_as_artifacts()
    {
        await using var host = await new EndpointHarness().StartAsync();
        // A unique folder under the temp path keeps this run's artifacts apart from others; it is
        // deleted at the end.
        var directory = Path.Combine(Path.GetTempPath(), "brinorex-tests", Guid.NewGuid().ToString("N"));

        var (_, shot) = await host.SendAsync("POST", "/api/diag/screenshot", $$"""{"outputDirectory":"{{directory}}","fileName":"page.png"}""");
        // A screenshot request with mode systemWindow and no other fields is expected to be
        // refused with 400.
        var (badModeStatus, _) = await host.SendAsync("POST", "/api/diag/screenshot", """{"mode":"systemWindow"}""");
        // At 20 frames per second, the 300 ms wait allows about six frames. The test only requires
        // two, which leaves room for timing, and fetches the second one.
        var (_, started) = await host.SendAsync("POST", "/api/diag/recordings/start", $$"""{"outputDirectory":"{{directory}}","frameRate":20}""");
        await Task.Delay(300);
        var (_, stopped) = await host.SendAsync("POST", "/api/diag/recordings/stop", $$"""{"recordingId":"{{(string?)started!["recordingId"]}}"}""");
        var (noIdStatus, _) = await host.SendAsync("POST", "/api/diag/recordings/stop", "{}");
        var (_, windows) = await host.SendAsync("GET", "/api/diag/windows");
        var (_, visual) = await host.SendAsync("GET", "/api/diag/visual/capabilities");

        var path = (string)shot!["filePath"]!;
        // The reported size matches the written file, and the page image is 320 by 200.
        Assert.Equal((new FileInfo(path).Length, 320, 200), ((long)shot["sizeBytes"]!, (int)shot["width"]!, (int)shot["height"]!));
        // The artifacts route must serve the file's exact bytes as image/png.
        using var artifact = await new HttpClient().GetAsync(new Uri(new Uri(host.Endpoint.BaseUrl!), "/api/diag/artifacts?path=" + Uri.EscapeDataString(path)));
        Assert.Equal("image/png", artifact.Content.Headers.ContentType!.MediaType);
        Assert.Equal(await File.ReadAllBytesAsync(path), await artifact.Content.ReadAsByteArrayAsync());
        var frames = stopped!["frames"]!.AsArray();
        Assert.True(frames.Count >= 2);
        using var frame = await new HttpClient().GetAsync(new Uri(new Uri(host.Endpoint.BaseUrl!), "/api/diag/artifacts?path=" + Uri.EscapeDataString((string)frames[1]!["filePath"]!)));
        Assert.Equal((HttpStatusCode.OK, "image/png"), (frame.StatusCode, frame.Content.Headers.ContentType!.MediaType));
        // Only files that a result named are served.
        var (unnamedStatus, _) = await host.SendAsync("GET", "/api/diag/artifacts?path=" + Uri.EscapeDataString(typeof(EndpointHarness).Assembly.Location));
        // Expected codes: 400 for the systemWindow screenshot, 400 for a stop without recordingId,
        // and 404 for the file no result named.
        Assert.Equal((HttpStatusCode.BadRequest, HttpStatusCode.BadRequest, HttpStatusCode.NotFound), (badModeStatus, noIdStatus, unnamedStatus));
        // The window list starts with "main", and the visual capabilities list three modes.
        Assert.Equal("main", (string?)windows![0]!["id"]);
        Assert.Equal(3, visual!["modes"]!.AsArray().Count);
        Directory.Delete(directory, recursive: true);
    }

    [Fact]
    public async Task Navigation_changes_the_route_and_reports_it_to_the_perf_monitor()
    {
        await using var host = await new EndpointHarness().StartAsync();

        // A known route succeeds, moves the page and appears as the only perf navigation event. An
        // unknown route and a body without a route are both 400.
        var (status, opened) = await host.SendAsync("POST", "/api/diag/navigation/open", """{"route":"/settings"}""");
        var (unknownStatus, _) = await host.SendAsync("POST", "/api/diag/navigation/open", """{"route":"/nowhere"}""");
        var (missingStatus, _) = await host.SendAsync("POST", "/api/diag/navigation/open", "{}");

        Assert.Equal((HttpStatusCode.OK, true), (status, (bool)opened!["succeeded"]!));
        Assert.Equal(("/settings", "/settings"), (host.Page.Route, host.Perf.GetRecentNavEvents().Single().Path));
        Assert.Equal((HttpStatusCode.BadRequest, HttpStatusCode.BadRequest), (unknownStatus, missingStatus));
    }

    [Fact]
    public async Task Interaction_maps_project_routes_or_current_page_controls()
    {
        await using var host = await new EndpointHarness().StartAsync();
        // A default session is started before mapping; notify then comes back with capability
        // diagnostics whose status is unavailable.
        host.TestSession.Start(new());

        var (_, catalog) = await host.SendAsync("GET", "/api/diag/interaction/route-catalog");
        var (_, controls) = await host.SendAsync("POST", "/api/diag/interaction/current-page-controls", """{"maxControls":2}""");
        var (_, map) = await host.SendAsync("POST", "/api/diag/interaction/map", """{"query":"Enable"}""");

        // The route catalog has three navigation entries, three static pages and no controls, and
        // its navigation entries carry no capabilityDiagnostics. current-page-controls is the
        // reverse: two controls, capped by maxControls, no navigation, and no staticPages.
        Assert.Equal((3, 3, 0), (catalog!["navigation"]!.AsArray().Count, catalog["staticPages"]!.AsArray().Count, catalog["controls"]!.AsArray().Count));
        Assert.Null(catalog["navigation"]![0]!["capabilityDiagnostics"]);
        Assert.Equal((0, 2), (controls!["navigation"]!.AsArray().Count, controls["controls"]!.AsArray().Count));
        Assert.Null(controls["staticPages"]);
        // The "Enable" query matches only notify, whose provider is unsupported and has no fake.
        var notify = map!["controls"]!.AsArray().Single()!;
        Assert.Equal(("notify", "unsupported", false), ((string?)notify["objectId"], (string?)notify["providerKind"], (bool)notify["fakeAvailable"]!));
        Assert.Equal("unavailable", (string?)notify["capabilityDiagnostics"]![0]!["status"]);
    }

    [Fact]
    public async Task Agent_objects_are_listed_found_and_invoked()
    {
        await using var host = await new EndpointHarness().StartAsync();

        // Agent objects match the page's controls in number, and finding "search" returns that
        // control. Invoking setValue changes the control's value on the page, and an unknown
        // member is 400.
        var (_, objects) = await host.SendAsync("GET", "/api/diag/agent/objects");
        var (_, found) = await host.SendAsync("POST", "/api/diag/agent/object/find", """{"query":"search"}""");
        var (invokeStatus, invoked) = await host.SendAsync("POST", "/api/diag/agent/object/invoke", """{"objectId":"search","member":"setValue","arguments":{"value":"nouns"}}""");
        var (badStatus, _) = await host.SendAsync("POST", "/api/diag/agent/object/invoke", """{"objectId":"save","member":"explode"}""");

        Assert.Equal(host.Page.Controls.Count, objects!["objects"]!.AsArray().Count);
        Assert.Equal("search", (string?)found!["object"]!["objectId"]);
        Assert.Equal((HttpStatusCode.OK, "nouns"), (invokeStatus, (string?)invoked!["value"]!["value"]));
        Assert.Equal("nouns", host.Page.Controls.Single(control => control.ObjectId == "search").Value);
        Assert.Equal(HttpStatusCode.BadRequest, badStatus);
    }

    [Fact]
    public async Task Validation_evidence_reaches_the_ingestion_service_and_the_routes_report_it()
    {
        await using var host = await new EndpointHarness().StartAsync();

        // Before consent the status shows optedIn false, and EnqueueAsync refuses the draft.
        var (_, before) = await host.SendAsync("GET", "/api/diag/validation-evidence");
        var refused = await host.Evidence.EnqueueAsync(new ValidationEvidenceDraft("speech", "stt.streaming", "local", ValidationEvidenceOutcome.Succeeded));
        var (_, consent) = await host.SendAsync("POST", "/api/diag/validation-evidence/consent", """{"enabled":true}""");
        // After consent, ev-1 is queued and the flush posts it to the ingestion listener, which
        // accepts it. The queue then drops to 0 and the upload reports one acknowledged item. A
        // consent request with no body is 400.
        var queued = await host.Evidence.EnqueueAsync(new ValidationEvidenceDraft("speech", "stt.streaming", "local", ValidationEvidenceOutcome.Succeeded, EvidenceId: "ev-1"));
        var (_, flushed) = await host.SendAsync("POST", "/api/diag/validation-evidence/flush");
        var (consentStatus, _) = await host.SendAsync("POST", "/api/diag/validation-evidence/consent");

        Assert.Equal((false, false), ((bool)before!["optedIn"]!, refused.Queued));
        Assert.True((bool)consent!["optedIn"]!);
        Assert.True(queued.Queued);
        Assert.Equal("ev-1", host.Ingestion.Accepted.Single().EvidenceId);
        Assert.Equal((0, 1, true), ((int)flushed!["queueCount"]!, (int)flushed["recentUpload"]!["acknowledgedCount"]!, (bool)flushed["recentUpload"]!["succeeded"]!));
        Assert.Equal(HttpStatusCode.BadRequest, consentStatus);

        // With the listener stopped, ev-2 stays queued with attemptCount 1, so one upload was
        // tried and failed. The delete route then empties the queue.
        await host.Ingestion.DisposeAsync();
        await host.Evidence.EnqueueAsync(new ValidationEvidenceDraft("speech", "stt.streaming", "local", ValidationEvidenceOutcome.Failed, EvidenceId: "ev-2"));
        var (_, pending) = await host.SendAsync("GET", "/api/diag/validation-evidence");
        var (_, deleted) = await host.SendAsync("POST", "/api/diag/validation-evidence/delete");
        Assert.Equal(("ev-2", 1), ((string?)pending!["queue"]![0]!["evidenceId"], (int)pending["queue"]![0]!["attemptCount"]!));
        Assert.Equal(0, (int)deleted!["queueCount"]!);
    }

    [Fact]
    public async Task The_mcp_endpoint_answers_json_rpc_and_notifications_get_202()
    {
        await using var host = await new EndpointHarness().StartAsync();

        // Requests with an id get an answer echoing that id, here 7 for ping, and tools/list lists
        // diagnostics.navigate first. A notification, which has no id, gets 202 Accepted.
        var (pingStatus, ping) = await host.SendAsync("POST", "/api/diag/agent/mcp?sessionId=s1", """{"jsonrpc":"2.0","id":7,"method":"ping"}""");
        var (_, tools) = await host.SendAsync("POST", "/api/diag/agent/mcp", """{"jsonrpc":"2.0","id":"t","method":"tools/list"}""");
        var (notificationStatus, _) = await host.SendAsync("POST", "/api/diag/agent/mcp", """{"jsonrpc":"2.0","method":"notifications/initialized"}""");

        Assert.Equal((HttpStatusCode.OK, 7), (pingStatus, (int)ping!["id"]!));
        Assert.Equal("diagnostics.navigate", (string?)tools!["result"]!["tools"]![0]!["name"]);
        Assert.Equal(HttpStatusCode.Accepted, notificationStatus);
    }

    [Fact]
    public async Task Options_get_cors_headers_and_unknown_paths_get_404()
    {
        await using var host = await new EndpointHarness().StartAsync();

        // An OPTIONS request gets 204 with Access-Control-Allow-Origin * and with POST among the
        // allowed methods. An unknown path is 404 with the path echoed, and DELETE on a known path
        // is also 404.
        using var options = await new HttpClient().SendAsync(new HttpRequestMessage(HttpMethod.Options, new Uri(new Uri(host.Endpoint.BaseUrl!), "/api/diag/info")));
        var (status, body) = await host.SendAsync("GET", "/api/diag/unknown");
        var (wrongMethod, _) = await host.SendAsync("DELETE", "/api/diag/info");

        Assert.Equal(HttpStatusCode.NoContent, options.StatusCode);
        Assert.Equal("*", options.Headers.GetValues("Access-Control-Allow-Origin").Single());
        Assert.Contains("POST", options.Headers.GetValues("Access-Control-Allow-Methods").Single());
        Assert.Equal((HttpStatusCode.NotFound, "/api/diag/unknown"), (status, (string?)body!["path"]));
        Assert.Equal(HttpStatusCode.NotFound, wrongMethod);
    }

    [Fact]
    public async Task Absent_optional_services_answer_404_or_503()
    {
        // Without optional services, the MCP route is 404 and the agent object, evidence consent
        // and flush routes are 503. The evidence status still answers 200 with registered false.
        await using var host = await new EndpointHarness(withOptionalServices: false).StartAsync();

        var (mcp, _) = await host.SendAsync("POST", "/api/diag/agent/mcp", """{"jsonrpc":"2.0","id":1,"method":"ping"}""");
        var (objects, _) = await host.SendAsync("GET", "/api/diag/agent/objects");
        var (invoke, _) = await host.SendAsync("POST", "/api/diag/agent/object/invoke", "{}");
        var (consent, _) = await host.SendAsync("POST", "/api/diag/validation-evidence/consent", """{"enabled":true}""");
        var (flush, _) = await host.SendAsync("POST", "/api/diag/validation-evidence/flush");
        var (statusCode, status) = await host.SendAsync("GET", "/api/diag/validation-evidence");

        Assert.Equal(HttpStatusCode.NotFound, mcp);
        Assert.All([objects, invoke, consent, flush], code => Assert.Equal(HttpStatusCode.ServiceUnavailable, code));
        Assert.Equal((HttpStatusCode.OK, false), (statusCode, (bool)status!["registered"]!));
    }

    /// <summary>
    /// A navigation that cannot finish in time: it waits 30 seconds on CancellationToken.None, so
    /// only the endpoint's own timeout can end the request.
    /// </summary>
    private sealed class StuckNavigation : IDiagnosticsNavigationService
    {
        public async Task<DiagnosticsNavigationResult> NavigateAsync(DiagnosticsNavigationRequest request, CancellationToken cancellationToken = default)
        {
            // Ignores the token, as a UI call that hangs does.
            await Task.Delay(TimeSpan.FromSeconds(30), CancellationToken.None);
            return new DiagnosticsNavigationResult(true, request.Route);
        }
    }

    [Fact]
    public async Task A_ui_call_that_runs_out_of_time_answers_504()
    {
        // With a 200 ms UI timeout, the stuck navigation is answered 504 with the route and the
        // timeout in milliseconds in the error.
        await using var host = await new EndpointHarness(uiTimeout: TimeSpan.FromMilliseconds(200), navigation: new StuckNavigation()).StartAsync();

        var (status, body) = await host.SendAsync("POST", "/api/diag/navigation/open", """{"route":"/settings"}""");

        Assert.Equal(HttpStatusCode.GatewayTimeout, status);
        Assert.Equal(("/settings", "Timed out after 200 ms waiting for diagnostics navigation."), ((string?)body!["route"], (string?)body["error"]));
    }

    [Fact]
    public async Task A_taken_port_falls_back_to_the_next_one()
    {
        // The blocker holds the chosen port for the whole test, because using disposes it only at
        // the end, so the endpoint must start on another port. After StopAsync, BaseUrl is null.
        var port = EndpointHarness.FreePort();
        using var blocker = new TcpListener(IPAddress.Loopback, port);
        blocker.Start();

        await using var host = await new EndpointHarness(port: port).StartAsync();
        var (status, _) = await host.SendAsync("GET", "/api/diag/info");

        Assert.NotEqual(port, new Uri(host.Endpoint.BaseUrl!).Port);
        Assert.Equal(HttpStatusCode.OK, status);
        await host.Endpoint.StopAsync();
        Assert.Null(host.Endpoint.BaseUrl);
    }
}
