/*
 * Exercises the in-memory diagnostics services and how they combine. Standalone pieces covered
 * include the bounded log collector, the perf monitor driven by a hand-set clock, system info
 * snapshots, the advisory log, captures, recorded automation actions and JSON scenarios, and the
 * notification center. Captures read from system info, perf and log services, and the scenario
 * runner drives automation and capture together. The last two tests wire the operation audit to a
 * notification center and an advisory log. Completing an operation publishes a notification, the
 * audit's read state follows it, and a failure also appends an advisory describing the record.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using BrinoRex.Core.Notifications;
using BrinoRex.Core.Services.Diagnostics;

namespace BrinoRex.Core.Tests;

public class DiagnosticsServicesTests
{
    [Fact]
    public void Log_collector_keeps_the_newest_entries_and_filters_by_severity_and_text()
    {
        ILogCollectorService logs = new LogCollectorService(maxEntries: 3);
        var added = new List<LogEntry>();
        // The handler collects every entry, including the one later evicted, so four events are
        // expected against three stored entries.
        logs.OnLogAdded += added.Add;

        logs.Log(LogSeverity.Error, "dropped");
        logs.Log(LogSeverity.Info, "Sync started", "SyncEngine");
        logs.Log(LogSeverity.Warning, "slow page", "Router");
        logs.Log(LogSeverity.Error, "sync failed", "Net", "at X");

        Assert.Equal(3, logs.Count);
        Assert.Equal(4, added.Count);
        Assert.Equal(DateTimeKind.Utc, added[0].TimestampUtc.Kind);
        // A severity filter acts as a minimum: Warning returns the warning and the error, oldest
        // first. The evicted first error is absent.
        Assert.Equal(["slow page", "sync failed"], logs.GetLogs(LogSeverity.Warning).Select(entry => entry.Message));
        Assert.Equal(["Sync started", "sync failed"], logs.GetLogs(searchText: "SYNC").Select(entry => entry.Message));
        // Text search also looks at the source, case-insensitively: "router" matches only through
        // the source of "slow page".
        Assert.Equal(["slow page"], logs.GetLogs(searchText: "router").Select(entry => entry.Message));
        logs.Clear();
        Assert.Empty(logs.GetLogs());
    }

    /// <summary>
    /// Fixed, settable clock handed to services that take a TimeProvider, so durations and
    /// timestamps in assertions are exact.
    /// </summary>
    private sealed class ManualTime : TimeProvider
    {
        public DateTimeOffset Now { get; set; } = new(2026, 12, 1, 0, 0, 0, TimeSpan.Zero);
        public override DateTimeOffset GetUtcNow() => Now;
    }

    [Fact]
    public void Perf_monitor_times_navigations_counts_events_and_flags_janks()
    {
        var time = new ManualTime();
        IPerfMonitorService perf = new PerfMonitorService(time);

        perf.BeginNavigation("/settings");
        time.Now += TimeSpan.FromMilliseconds(100);
        perf.EndNavigation("/settings");
        perf.BeginNavigation("/library");
        time.Now += TimeSpan.FromMilliseconds(400);
        perf.EndNavigation("/library");
        // Ending a path that was never begun is expected to record nothing, leaving two navigation
        // events.
        perf.EndNavigation("/never-begun");
        perf.SetCurrentPath("/library");
        perf.NotifyRender();
        perf.IncrementEvent("click");
        perf.IncrementEvent("click");

        Assert.Equal([("/settings", 100.0), ("/library", 400.0)], perf.GetRecentNavEvents().Select(nav => (nav.Path, nav.DurationMs)));
        // Only the 400 ms navigation exceeds the 250 ms budget reported on the jank. The 100 ms
        // one stays under it.
        Assert.Equal(("/library", 400.0, 250.0), perf.GetRecentJanks().Select(jank => (jank.Path, jank.DurationMs, jank.BudgetMs)).Single());
        var snapshot = perf.GetSnapshot();
        // LastRenderUtc is the clock value at NotifyRender, and two IncrementEvent calls give a
        // count of 2.
        Assert.Equal(("/library", time.Now.UtcDateTime, 2L), (snapshot.CurrentPath, snapshot.LastRenderUtc, snapshot.EventCounts["click"]));
        Assert.Equal(perf.LastNavigation, snapshot.LastNavigation);
        // The export is expected to be JSON with camelCase keys such as recentNavigations and
        // recentJanks.
        var package = JsonNode.Parse(perf.ExportPackage())!;
        Assert.Equal(2, package["recentNavigations"]!.AsArray().Count);
        Assert.Equal("/library", (string?)package["recentJanks"]![0]!["path"]);
    }

    [Fact]
    public void System_info_reports_this_process_and_the_endpoint_info_given()
    {
        ISystemInfoService info = new SystemInfoService();
        var endpoint = new DiagnosticsEndpointRuntimeInfo(true, 61001, "http://127.0.0.1:61001/", DateTime.UtcNow);

        // The endpoint info passed in is expected to come back unchanged as the snapshot's
        // Diagnostics.
        var snapshot = info.GetSnapshot(endpoint);
        var identity = info.GetIdentitySnapshot();
        info.ForceGc();

        Assert.Equal((Environment.ProcessId, Environment.MachineName, endpoint), (snapshot.ProcessId, snapshot.MachineName, snapshot.Diagnostics));
        Assert.True(snapshot.WorkingSetBytes > 0 && snapshot.ThreadCount > 0 && snapshot.UptimeSeconds >= 0);
        Assert.Equal(Environment.ProcessId, identity.Process.ProcessId);
        Assert.Equal(identity.Build.EntryAssemblyName, identity.App.DisplayName);
        // The identity snapshot is taken without endpoint info and is expected to report
        // diagnostics as not running.
        Assert.False(identity.Diagnostics.IsRunning);
    }

    [Fact]
    public void Advisory_log_normalizes_entries_and_queries_newest_first()
    {
        var time = new ManualTime();
        IDiagnosticsAdvisoryLogService log = new DiagnosticsAdvisoryLogService(maxEntries: 3, time);

        // The first advisory has a route but no id, title or timestamp. It is expected to get a
        // generated 32-hex id, its code as title and the clock's time. The second has no route, so
        // it falls back to the request's "/home", and its own RunIndex of 7 overrides the
        // request's 2.
        var appended = log.Append(new DiagnosticsAdvisoryAppendRequest(" run-1 ", "agent", "/flow", 2, "goal", "/home", new JsonObject { ["ms"] = 5 },
            [new(Code: "missing-route", Category: "route", Route: "/entry"), new(Id: "a2", TimestampUtc: new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc), Title: "Need state", Category: "state", RunIndex: 7)]));
        log.Append(new DiagnosticsAdvisoryAppendRequest(Source: "other", Advisories: [new(Code: "x", Category: "Route")]));

        Assert.True(appended.Succeeded);
        var first = appended.Records[0];
        Assert.Equal((1L, "run-1", "agent", "/entry", 2, "missing-route", time.Now.UtcDateTime), (first.Sequence, first.RunId, first.Source, first.Route, first.RunIndex, first.Title, first.TimestampUtc));
        Assert.Matches("^[0-9a-f]{32}$", first.Id);
        Assert.Equal(5, (int)first.Metrics["ms"]!);
        Assert.NotNull(first.Evidence);
        Assert.Equal(("a2", "/home", 7), (appended.Records[1].Id, appended.Records[1].Route, appended.Records[1].RunIndex));
        // The category filter ignores case: "route" at sequence 1 and "Route" at sequence 3 match,
        // and the "state" advisory at 2 does not.
        Assert.Equal([3L, 1L], log.Query(new(Category: "ROUTE")).Records.Select(record => record.Sequence));
        Assert.Equal([3L], log.Query(new(Limit: 1)).Records.Select(record => record.Sequence));
        Assert.Equal([3L], log.Query(new(SinceSequence: 2)).Records.Select(record => record.Sequence));
        // Filters narrow Records only, and TotalStored still reports all three entries.
        Assert.Equal(3, log.Query(new(RunId: "run-1", Source: "agent")).TotalStored);

        // A request with no advisories is rejected rather than stored.
        Assert.False(log.Append(new DiagnosticsAdvisoryAppendRequest(RunId: "r")).Succeeded);
        log.Append(new DiagnosticsAdvisoryAppendRequest(Advisories: [new(Code: "y")]));
        // Sequence 4 pushes the capacity-3 log past its limit, evicting sequence 1.
        Assert.Equal([4L, 3L, 2L], log.Query(new()).Records.Select(record => record.Sequence));
        log.Clear();
        Assert.Equal(0, log.Query(new()).TotalStored);
    }

    [Fact]
    public async Task Capture_service_keeps_captures_of_system_perf_and_logs()
    {
        var logs = new LogCollectorService();
        logs.Log(LogSeverity.Info, "captured line");
        // Each capture pulls from all three services. The line logged beforehand is expected in
        // the capture's Logs.
        IDiagnosticsCaptureService capture = new DiagnosticsCaptureService(new SystemInfoService(), new PerfMonitorService(), logs);

        var first = await capture.CaptureAsync();
        var second = await capture.CaptureAsync();
        var json = JsonNode.Parse(await capture.ExportAsJsonAsync(first))!;

        // History keeps every capture in the order taken.
        Assert.Equal([first, second], capture.GetHistory());
        Assert.Equal("captured line", first.Logs.Single().Message);
        Assert.Equal(first.Id, (string?)json["id"]);
        Assert.Equal(Environment.ProcessId, (int)json["system"]!["processId"]!);
    }

    [Fact]
    public async Task Automation_invokes_registered_actions_and_records_and_plays_them_back()
    {
        IAutomationService automation = new AutomationService();
        var calls = new List<string>();
        automation.RegisterAction("open", "Open", args => { calls.Add($"open {args["route"]}"); return Task.CompletedTask; }, "Opens a route");

        automation.StartRecording();
        await automation.InvokeAsync("open", new() { ["route"] = "/a" });
        // Only the invocation made while recording is captured. The "/b" call after StopRecording
        // is not, so playback repeats "/a" alone.
        var recorded = automation.StopRecording();
        await automation.InvokeAsync("open", new() { ["route"] = "/b" });
        await automation.PlaybackAsync(recorded);

        Assert.Equal(new AutomationActionInfo("open", "Open", "Opens a route"), automation.GetActions().Single());
        Assert.False(automation.IsRecording);
        Assert.Equal(["open /a", "open /b", "open /a"], calls);
        Assert.Equal("open", recorded.Single().ActionId);
        // Invoking an unregistered id is expected to throw KeyNotFoundException.
        await Assert.ThrowsAsync<KeyNotFoundException>(() => automation.InvokeAsync("missing"));
    }

    [Fact]
    public async Task Scenario_from_camelCase_json_runs_invoke_delay_and_capture_steps()
    {
        var automation = new AutomationService();
        var capture = new DiagnosticsCaptureService(new SystemInfoService(), new PerfMonitorService(), new LogCollectorService());
        var runner = new ScenarioRunnerService(automation, capture);
        string? opened = null;
        // Scenario args arrive as JsonElement values, so the action reads the route with
        // GetString.
        automation.RegisterAction("open", "Open", args => { opened = ((JsonElement)args["route"]).GetString(); return Task.CompletedTask; });

        // Keys are camelCase and step types ignore case ("DELAY"). The steps run in order: invoke,
        // a short delay, then one capture.
        var scenario = runner.ParseJson("""{"name":"smoke","steps":[{"type":"invoke","actionId":"open","args":{"route":"/settings"}},{"type":"DELAY","delayMs":5},{"type":"capture"}]}""");
        var result = await runner.RunAsync(scenario);

        Assert.True(result.Success);
        Assert.Equal(("smoke", 3), (result.Name, result.Steps.Count));
        Assert.Equal("/settings", opened);
        Assert.Single(capture.GetHistory());
        Assert.Equal(6, runner.GetWindowPresets().Count);
    }

    [Fact]
    public async Task Scenario_stops_at_an_unknown_step_type_or_a_throwing_action()
    {
        var automation = new AutomationService();
        var capture = new DiagnosticsCaptureService(new SystemInfoService(), new PerfMonitorService(), new LogCollectorService());
        var runner = new ScenarioRunnerService(automation, capture);
        automation.RegisterAction("boom", "Boom", _ => throw new InvalidOperationException("exploded"));

        // Each scenario is expected to stop at its first failing step: only that step appears in
        // Steps, and the capture step after it never runs.
        var unknown = await runner.RunAsync(runner.ParseJson("""{"name":"a","steps":[{"type":"teleport"},{"type":"capture"}]}"""));
        var throwing = await runner.RunAsync(runner.ParseJson("""{"name":"b","steps":[{"type":"invoke","actionId":"boom"},{"type":"capture"}]}"""));
        // An unregistered action fails the scenario as a step result rather than being thrown out
        // of RunAsync.
        var missing = await runner.RunAsync(runner.ParseJson("""{"name":"c","steps":[{"type":"invoke","actionId":"nope"}]}"""));

        Assert.Equal((false, "Unknown step type: teleport"), (unknown.Success, unknown.Steps.Single().Error));
        Assert.Equal((false, "exploded"), (throwing.Success, throwing.Steps.Single().Error));
        Assert.False(missing.Success);
        Assert.Empty(capture.GetHistory());
    }

    [Fact]
    public async Task Notification_center_publishes_deduplicates_and_marks_read()
    {
        IBrinoRexNotificationCenter center = new BrinoRexNotificationCenter();
        var changes = 0;
        center.Changed += () => changes++;

        var first = await center.PublishAsync(new BrinoRexNotificationRequest { Source = "s", Title = "one", DeduplicationKey = "k" });
        // Publishing with a key already in use replaces the earlier notification: "one"
        // disappears, "two" takes its place with a new id.
        var second = await center.PublishAsync(new BrinoRexNotificationRequest { Source = "s", Title = "two", DeduplicationKey = "k" });
        var other = await center.PublishAsync(new BrinoRexNotificationRequest { Source = "s", Title = "three" });

        Assert.NotEqual(first.Id, second.Id);
        Assert.Equal(["two", "three"], center.Current.Select(notification => notification.Title));
        Assert.True(center.MarkRead(other.Id));
        Assert.False(center.MarkRead(other.Id));
        // The replaced notification's id is no longer known, so marking it read fails.
        Assert.False(center.MarkRead(first.Id));
        Assert.Equal([false, true], center.Current.Select(notification => notification.IsRead));
        // Three publishes plus the one successful MarkRead give 4. The two failed MarkRead calls
        // raise nothing.
        Assert.Equal(4, changes);
    }

    [Fact]
    public async Task Operation_audit_publishes_to_the_center_and_follows_its_read_state()
    {
        var center = new BrinoRexNotificationCenter();
        using var audit = new DiagnosticsOperationAuditService(center, new DiagnosticsAdvisoryLogService());

        var record = await audit.CompleteAsync(audit.Start(new DiagnosticsOperationStartRequest()), new DiagnosticsOperationCompleteRequest("succeeded"));
        var notification = center.Current.Single();

        // A succeeded operation is expected to publish a passive notification, and the record
        // keeps its id.
        Assert.Equal((notification.Id, "ai.diagnostics", "AI operation completed", BrinoRexNotificationAttention.Passive), (record.NotificationId!.Value, notification.Source, notification.Title, notification.Attention));
        center.MarkRead(notification.Id);
        // Marking the notification read in the center is expected to show up as a read audit
        // record.
        Assert.True(audit.GetSnapshot().Operations.Single().IsRead);
        Assert.Equal(0, audit.GetSnapshot().UnreadCount);
    }

    [Fact]
    public async Task A_failed_operation_appends_an_advisory_carrying_the_record()
    {
        var advisories = new DiagnosticsAdvisoryLogService();
        var center = new BrinoRexNotificationCenter();
        using var audit = new DiagnosticsOperationAuditService(center, advisories);

        var run = audit.Start(new DiagnosticsOperationStartRequest(CorrelationId: "corr-1", Source: "ai", PromptSummary: "open the library", TargetRoute: "/library"));
        var record = await audit.CompleteAsync(run, new DiagnosticsOperationCompleteRequest("failed", Error: "no such control",
            Steps: [new("s1", 1, "click", "button", Succeeded: false, Error: "not found")]));

        var advisory = advisories.Query(new()).Records.Single();
        // The advisory's run id, source, goal and route are taken from the start request's
        // correlation id, source, prompt summary and target route.
        Assert.Equal(("corr-1", "ai", "open the library", "/library"), (advisory.RunId, advisory.Source, advisory.UserGoal, advisory.Route));
        Assert.Equal(("diagnostics-operation.failed", "warning", "ai-operation-failure", "global", record.Summary), (advisory.Code, advisory.Severity, advisory.Category, advisory.Scope, advisory.Title));
        // The advisory id is built from the record id, and its timestamp is the record's
        // completion time.
        Assert.Equal("diagnostics-operation:" + record.Id, advisory.Id);
        Assert.Equal(record.CompletedAtUtc, advisory.TimestampUtc);
        // Evidence is expected to hold the operation error and the failed steps with their own
        // errors.
        Assert.Equal(("no such control", "not found"), ((string?)advisory.Evidence["error"], (string?)advisory.Evidence["failedSteps"]![0]!["error"]));
        Assert.Equal(record.NotificationId.ToString(), (string?)advisory.Metrics["notificationId"]);
        Assert.Equal(("diagnostics-operation", "virtual-input", "completion"), (advisory.Tags["kind"], advisory.Tags["observationSurface"], advisory.Tags["commandKind"]));
        // A failed operation's notification is expected to be critical and prominent, unlike the
        // passive one for success.
        Assert.Equal(("AI operation failed", BrinoRexNotificationSeverity.Critical, BrinoRexNotificationAttention.Prominent),
            (center.Current.Single().Title, center.Current.Single().Severity, center.Current.Single().Attention));
        Assert.StartsWith("Capture failed AI diagnostics operations", advisory.Need);
    }
}
