/*
 * Exercises three diagnostics services through their public surface. A static capability provider
 * reports a fixed descriptor but refuses to run. Agent-run telemetry normalizes each appended run,
 * numbers it in sequence, keeps a bounded newest-first store and filters queries. An operation
 * audit takes a started run through completion, redacting text and deriving status and summary,
 * then tracks read and dismissed state. Each test builds its own service instance, so no state is
 * shared between tests.
 */
using BrinoRex.Core.Services.Diagnostics;

namespace BrinoRex.Core.Tests;

public class StaticCapabilityProviderTests
{
    [Fact]
    public async Task Static_providers_describe_fixed_descriptors_and_refuse_invocation()
    {
        var provider = new ClipboardReadSystemCapabilityProvider();
        // The null-forgiven first argument shows that status and invocation are expected to work
        // without that dependency; only the platform string is supplied.
        var context = new SystemCapabilityContext(null!, "linux");

        var descriptor = await provider.GetStatusAsync(context);
        // Invocation is expected to fail with the preauthorization error code, and its message is
        // expected to reuse the descriptor's diagnostics text.
        var result = await provider.InvokeAsync(new SystemCapabilityInvocation(SystemCapabilityIds.ClipboardRead), context);

        Assert.Equal((SystemCapabilityIds.ClipboardRead, SystemCapabilityStatus.Unknown, SystemCapabilityProviderKind.Preauthorized, SystemPromptRisk.PlatformPermission),
            (descriptor.Id, descriptor.Status, descriptor.ProviderKind, descriptor.PromptRisk));
        Assert.True(descriptor.WouldPromptIfReal && descriptor.AttendedOnly && descriptor.FakeAvailable);
        Assert.Equal(7, descriptor.Platforms.Count);
        Assert.False(result.Succeeded);
        Assert.Equal("system-capability-preauthorization-required", result.ErrorCode);
        Assert.Equal(descriptor.Diagnostics, result.Error);
    }

    [Fact]
    public async Task A_denied_static_provider_reports_the_denied_error_code()
    {
        // The same provider type is built with a Denied status, which is expected to change the
        // error code returned from invocation.
        var provider = new StaticPreauthorizationSystemCapabilityProvider("camera.capture", "Camera", SystemPromptRisk.PlatformPermission, "denied by policy", SystemCapabilityStatus.Denied);

        var result = await provider.InvokeAsync(new SystemCapabilityInvocation("camera.capture"), new SystemCapabilityContext(null!, "linux"));

        Assert.Equal("system-capability-denied", result.ErrorCode);
    }
}

public class AgentRunTelemetryTests
{
    /// <summary>
    /// Builds a run whose fields are deliberately messy: padded app id, blank routed provider,
    /// blank policy, negative cost and zero total. With total left at 0, the record's TotalTokens
    /// is expected to be the sum of the 100 and 40 token counts, giving 140. A blank policy is
    /// expected to become "Balanced" and the negative cost 0.
    /// </summary>
    private static DiagnosticsAgentRunTelemetryAppendRequest Run(string runId, string provider = "openai", string routedProvider = "", long total = 0, string policy = " ") =>
        new(runId, " app ", "s1", "goal", DateTimeOffset.UnixEpoch, DateTimeOffset.UnixEpoch.AddSeconds(2), -5, 10, null, "h", provider, "gpt", routedProvider, "", policy, "", "completed", "",
            1, 2, 2, 0, 1, 0, 0, 100, 40, null, total, -1m);

    [Fact]
    public void Append_normalizes_the_run_and_query_returns_it()
    {
        var telemetry = new DiagnosticsAgentRunTelemetryService();

        var record = telemetry.Append(Run("r1"));
        // Querying with "APP" finds the record stored as "app", so the app-id filter is expected
        // to ignore case.
        var result = telemetry.Query(new DiagnosticsAgentRunTelemetryQueryRequest(AppId: "APP"));

        // The trimmed, lowered app id, the blank routed provider turned into null and Sequence
        // starting at 1 all come from normalization on Append.
        Assert.Equal((1L, "app", 0L, 140L, "Balanced", 0m, (string?)null), (record.Sequence, record.AppId, record.FullUserVisibleLatencyMs, record.TotalTokens, record.RoutePolicy, record.TokenCostUsd, record.RoutedProviderId));
        Assert.Equal(record, result.Records.Single());
        Assert.Equal(1, result.TotalStored);
    }

    [Fact]
    public void Query_filters_by_routed_provider_and_sequence_newest_first_within_the_limit()
    {
        var telemetry = new DiagnosticsAgentRunTelemetryService();
        telemetry.Append(Run("r1", total: 7, policy: "Fast"));
        telemetry.Append(Run("r2", provider: "claude", routedProvider: "OpenAI"));
        telemetry.Append(Run("r3", provider: "claude"));

        // The provider filter is trimmed and case-insensitive and also matches the routed
        // provider. r2 matches through its routed id, and r3 matches neither. Newest-first order
        // puts r2 before r1.
        Assert.Equal(["r2", "r1"], telemetry.Query(new(ProviderId: " openai ")).Records.Select(record => record.RunId));
        // A limit of 0 is expected to return only the newest record, not an empty list.
        Assert.Equal(["r3"], telemetry.Query(new(Limit: 0)).Records.Select(record => record.RunId));
        // SinceSequence is exclusive: with 2 only r3 at sequence 3 comes back.
        Assert.Equal(["r3"], telemetry.Query(new(SinceSequence: 2)).Records.Select(record => record.RunId));
        Assert.Equal(["r1"], telemetry.Query(new(RunId: "r1")).Records.Select(record => record.RunId));
        // TotalStored counts the whole store whatever the filters match.
        Assert.Equal(3, telemetry.Query(new(RunId: "none")).TotalStored);
        // A null request returns everything newest first, so Last() is r1, whose explicit total of
        // 7 is kept instead of being summed.
        Assert.Equal(7, telemetry.Query(null!).Records.Last().TotalTokens);
    }

    [Fact]
    public void The_store_keeps_the_newest_runs_and_sequences_keep_rising_after_clear()
    {
        // With capacity 2 the third append pushes out r1.
        var telemetry = new DiagnosticsAgentRunTelemetryService(maxEntries: 2);
        telemetry.Append(Run("r1"));
        telemetry.Append(Run("r2"));
        telemetry.Append(Run("r3"));

        Assert.Equal(["r3", "r2"], telemetry.Query(new()).Records.Select(record => record.RunId));
        telemetry.Clear();
        // Clear empties the store but not the sequence counter, so r4 gets 4 rather than 1.
        Assert.Equal(4, telemetry.Append(Run("r4")).Sequence);
        Assert.Equal(1, telemetry.Query(new()).TotalStored);
    }
}

public class OperationAuditTests
{
    [Fact]
    public async Task An_operation_is_started_completed_and_listed_unread()
    {
        var audit = new DiagnosticsOperationAuditService();
        var changes = 0;
        // The count of 2 asserted at the end shows that Start and CompleteAsync each raise Changed
        // once.
        audit.Changed += () => changes++;

        var run = audit.Start(new DiagnosticsOperationStartRequest(PromptSummary: " open settings api_key=sk-1 ", TargetRoute: "/settings"));
        // The first step has an empty id and the second a duplicated index and padded action type.
        // Completion is expected to fill "step-1", reindex by position to 0 and 1, and trim the
        // action type.
        var record = await audit.CompleteAsync(run, new DiagnosticsOperationCompleteRequest("Succeeded", Steps: [new("", 0, "click"), new("s2", 0, " type ")]));

        Assert.StartsWith("diag-task-", run.TaskId);
        // Start trims the prompt summary and redacts the value after the key marker. CorrelationId
        // defaults to the generated TaskId, and Source defaults to "diagnostics".
        Assert.Equal((run.TaskId, "diagnostics", "open settings api_key=[redacted]"), (run.CorrelationId, run.Source, run.PromptSummary));
        Assert.Equal(("succeeded", "Completed 2 diagnostics actions.", (Guid?)null, false), (record.Status, record.Summary, record.NotificationId, record.IsRead));
        Assert.Equal([("step-1", 0, "click"), ("s2", 1, "type")], record.Steps.Select(step => (step.Id, step.Index, step.ActionType)));
        var snapshot = audit.GetSnapshot();
        Assert.Equal((1, record.Id), (snapshot.UnreadCount, snapshot.Operations.Single().Id));
        // A succeeded operation is expected to leave no active message bar.
        Assert.Null(snapshot.ActiveMessageBar);
        Assert.Equal(2, changes);
    }

    [Fact]
    public async Task Status_and_summary_rules_and_snapshot_order()
    {
        var audit = new DiagnosticsOperationAuditService();
        async Task<DiagnosticsOperationAuditRecord> Complete(string status, DateTime completedAt, params DiagnosticsOperationAuditStep[] steps) =>
            await audit.CompleteAsync(audit.Start(new DiagnosticsOperationStartRequest()), new DiagnosticsOperationCompleteRequest(status, Steps: steps, CompletedAtUtc: completedAt));

        // An unrecognized status with a failed step becomes "failed". The step error's secret
        // value is expected to be redacted after its label.
        var failed = await Complete("weird", new DateTime(2026, 1, 2, 0, 0, 0, DateTimeKind.Utc), new DiagnosticsOperationAuditStep("a", 1, "click", Succeeded: false, Error: "password: hunter2"));
        var partial = await Complete("PARTIAL", new DateTime(2026, 1, 3, 0, 0, 0, DateTimeKind.Utc));
        var cancelled = await Complete("cancelled", new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc));

        Assert.Equal(("failed", "Diagnostics operation failed after 1 failed action(s)."), (failed.Status, failed.Summary));
        Assert.Equal("password: [redacted]", failed.Steps.Single().Error);
        Assert.Equal("Diagnostics operation partially completed with 0 failed action(s).", partial.Summary);
        Assert.Equal("Diagnostics operation was cancelled.", cancelled.Summary);
        // Snapshots order by completion time, newest first. The completion times run cancelled,
        // then failed, then partial, so that order reverses.
        Assert.Equal([partial.Id, failed.Id, cancelled.Id], audit.GetSnapshot().Operations.Select(record => record.Id));
        // As with telemetry, a limit of 0 yields the single newest record.
        Assert.Equal([partial.Id], audit.GetSnapshot(0).Operations.Select(record => record.Id));
    }

    [Fact]
    public async Task Dismiss_and_mark_read_change_only_known_records()
    {
        var audit = new DiagnosticsOperationAuditService();
        var first = await audit.CompleteAsync(audit.Start(new DiagnosticsOperationStartRequest()), new DiagnosticsOperationCompleteRequest("succeeded"));
        var second = await audit.CompleteAsync(audit.Start(new DiagnosticsOperationStartRequest()), new DiagnosticsOperationCompleteRequest("failed"));

        // With no id, neither call changes anything and both return false, even though unread
        // records exist.
        Assert.False(audit.MarkRead());
        Assert.False(audit.DismissMessageBar());
        Assert.False(audit.MarkRead("missing"));
        Assert.True(audit.MarkRead(first.Id));
        // Marking an already-read record returns false, so the result means "state changed".
        Assert.False(audit.MarkRead(first.Id));
        Assert.True(audit.DismissMessageBar(second.Id, "AI", markRead: false));

        var snapshot = audit.GetSnapshot();
        var dismissed = snapshot.Operations.Single(record => record.Id == second.Id);
        // The dismissing actor is stored lowercased. Because markRead was false, the record stays
        // unread and one unread remains.
        Assert.Equal((1, "ai", false), (snapshot.UnreadCount, dismissed.MessageBarDismissedBy, dismissed.IsRead));
        // A second dismissal with the default markRead still returns true and clears the last
        // unread.
        Assert.True(audit.DismissMessageBar(second.Id, "nobody"));
        Assert.Equal(0, audit.GetSnapshot().UnreadCount);
    }
}
