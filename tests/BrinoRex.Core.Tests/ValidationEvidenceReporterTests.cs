/*
 * Tests the evidence reporter's queue and upload cycle and the HTTP transport it uploads through.
 * The reporter tests inject a manual clock and an in-memory transport whose answer can be swapped.
 * They turn off immediate upload and the background timer by default, then drive opt-in, enqueue,
 * flush and status calls directly, so queue order, retention, acknowledgement handling and retry
 * backoff can be traced in exact times. The transport tests stand up a one-shot loopback HTTP
 * listener and check the JSON body, the authorization header, and how statuses and failures are
 * reported.
 */
using System.Net;
using System.Text.Json;
using BrinoRex.Core.ValidationEvidence;

namespace BrinoRex.Core.Tests;

public class ValidationEvidenceReporterTests
{
    /// <summary>
    /// Time moves only when a test assigns Now, so retry and retention deadlines come out exact.
    /// </summary>
    private sealed class ManualTime : TimeProvider
    {
        public DateTimeOffset Now { get; set; } = new(2026, 12, 1, 0, 0, 0, TimeSpan.Zero);
        public override DateTimeOffset GetUtcNow() => Now;
    }

    private sealed class TestTransport : IValidationEvidenceTransport
    {
        /// <summary>
        /// Evidence ids of each upload in order; the lock covers the background-timer test, where
        /// uploads come from another thread.
        /// </summary>
        public List<string[]> Batches { get; } = [];
        /// <summary>
        /// By default every envelope in a batch is acknowledged as accepted.
        /// </summary>
        public Func<IReadOnlyList<ValidationEvidenceEnvelope>, ValidationEvidenceUploadResult> Answer { get; set; } =
            batch => ValidationEvidenceUploadResult.Succeeded(new([.. batch.Select(envelope => envelope.EvidenceId)]));

        public Task<ValidationEvidenceUploadResult> UploadAsync(IReadOnlyList<ValidationEvidenceEnvelope> evidence, CancellationToken cancellationToken = default)
        {
            lock (Batches)
                Batches.Add([.. evidence.Select(envelope => envelope.EvidenceId)]);
            return Task.FromResult(Answer(evidence));
        }
    }

    private readonly ManualTime _time = new();
    private readonly TestTransport _transport = new();

    private ValidationEvidenceReporter CreateReporter(Action<ValidationEvidenceOptions>? configure = null)
    {
        // The endpoint only has to be present for the reporter to count as configured, since
        // uploads go through the test transport; with these settings the tests expect nothing to
        // upload until FlushAsync is called.
        var options = new ValidationEvidenceOptions { Endpoint = new Uri("http://127.0.0.1:9/batch"), UploadImmediately = false, BackgroundFlushInterval = TimeSpan.Zero };
        configure?.Invoke(options);
        return new ValidationEvidenceReporter(options, _transport, _time);
    }

    private static ValidationEvidenceDraft Draft(string id, DateTimeOffset? occurredAt = null) =>
        new("speech", "stt.streaming", "local", ValidationEvidenceOutcome.Succeeded, EvidenceId: id, OccurredAtUtc: occurredAt);

    [Fact]
    public async Task Opted_in_evidence_is_queued_uploaded_and_leaves_the_queue()
    {
        using var reporter = CreateReporter(options => options.UploadImmediately = true);
        await reporter.SetOptInAsync(true);

        // Immediate upload sends the envelope at enqueue; the acknowledgement empties the queue,
        // and the recent-upload record shows one sent and one accepted at the current time.
        var result = await reporter.EnqueueAsync(Draft("ev-1"));
        var status = await reporter.GetStatusAsync();

        Assert.Equal(new ValidationEvidenceEnqueueResult(true, "ev-1"), result);
        Assert.Equal(["ev-1"], _transport.Batches.Single());
        Assert.Equal((true, true, true, 0), (status.Registered, status.OptedIn, status.EndpointConfigured, status.QueueCount));
        Assert.Equal(new ValidationEvidenceRecentUpload(_time.Now, 1, 1, true, null), status.RecentUpload);
        Assert.Equal(ValidationEvidencePrivacySummary.Text, status.PrivacySummary);
    }

    [Fact]
    public async Task Nothing_is_queued_without_opt_in_or_from_an_invalid_or_expired_draft()
    {
        using var reporter = CreateReporter();

        // Before opt-in the draft is refused with this reason; afterwards a RecoveryRequired draft
        // without a method and a draft dated 31 days back are refused as well.
        Assert.Equal("Validation evidence reporting is not opted in.", (await reporter.EnqueueAsync(Draft("ev-1"))).Reason);
        await reporter.SetOptInAsync(true);
        var invalid = await reporter.EnqueueAsync(new ValidationEvidenceDraft("speech", "c", "p", ValidationEvidenceOutcome.RecoveryRequired));
        var expired = await reporter.EnqueueAsync(Draft("ev-old", _time.Now - TimeSpan.FromDays(31)));

        Assert.False(invalid.Queued);
        Assert.StartsWith("RecoveryRequired evidence must include a recovery method.", invalid.Reason);
        Assert.False(expired.Queued);
        Assert.Equal(0, (await reporter.GetStatusAsync()).QueueCount);
    }

    [Fact]
    public async Task A_full_queue_drops_its_oldest_and_retention_drops_old_evidence()
    {
        // The tuple assignment sets batch size 1, a two-entry queue limit and a one-day retention.
        using var reporter = CreateReporter(options => (options.BatchSize, options.MaxQueueEntries, options.Retention) = (1, 2, TimeSpan.FromDays(1)));
        await reporter.SetOptInAsync(true);

        await reporter.EnqueueAsync(Draft("ev-1"));
        _time.Now += TimeSpan.FromHours(12);
        await reporter.EnqueueAsync(Draft("ev-2"));
        _time.Now += TimeSpan.FromHours(1);
        // The queue is full at this point, so adding ev-3 drops ev-1, the oldest entry.
        await reporter.EnqueueAsync(Draft("ev-3"));
        Assert.Equal(["ev-2", "ev-3"], (await reporter.GetStatusAsync()).Queue.Select(item => item.EvidenceId));

        // After 23.5 more hours ev-2 is 24.5 hours old, past the one-day retention, while ev-3 is
        // 23.5 hours old and stays; its queued time is then the oldest.
        _time.Now += TimeSpan.FromHours(23.5);
        var status = await reporter.GetStatusAsync();
        Assert.Equal(["ev-3"], status.Queue.Select(item => item.EvidenceId));
        Assert.Equal(_time.Now - TimeSpan.FromHours(23.5), status.OldestQueuedAtUtc);
    }

    [Fact]
    public async Task Flush_sends_oldest_first_in_batches_and_handles_each_ack_outcome()
    {
        using var reporter = CreateReporter(options => options.BatchSize = 2);
        await reporter.SetOptInAsync(true);
        // Enqueued one second apart so the queue order cannot tie.
        foreach (var id in new[] { "ev-1", "ev-2", "ev-3", "ev-4", "ev-5" })
        {
            await reporter.EnqueueAsync(Draft(id));
            _time.Now += TimeSpan.FromSeconds(1);
        }

        // Every answer accepts ev-1 and ev-5 when present, marks ev-2 as a duplicate and rejects
        // ev-3 with a reason; ev-4 appears in none of the lists.
        _transport.Answer = batch => ValidationEvidenceUploadResult.Succeeded(new(
            [.. batch.Select(envelope => envelope.EvidenceId).Where(id => id is "ev-1" or "ev-5")],
            ["ev-2"],
            [new("ev-3", "schema mismatch")]));
        await reporter.FlushAsync();

        // Batches of two go oldest first; accepted, duplicate and rejected ids all leave the
        // queue, and only the unacknowledged ev-4 stays, with one attempt and its next try 15
        // seconds after the flush under the default options.
        Assert.Equal([["ev-1", "ev-2"], ["ev-3", "ev-4"], ["ev-5"]], _transport.Batches);
        var status = await reporter.GetStatusAsync();
        var unacknowledged = status.Queue.Single();
        Assert.Equal(("ev-4", 1, _time.Now + TimeSpan.FromSeconds(15)), (unacknowledged.EvidenceId, unacknowledged.AttemptCount, unacknowledged.NextAttemptAtUtc));
        // The recent-upload record is expected to describe the final batch, which held only ev-5.
        Assert.Equal(new ValidationEvidenceRecentUpload(_time.Now, 1, 1, true, null), status.RecentUpload);
    }

    [Fact]
    public async Task Failed_uploads_back_off_doubling_up_to_the_maximum_and_honour_retry_after()
    {
        // Retry delays start at 10 seconds and are capped at 30.
        using var reporter = CreateReporter(options => (options.InitialRetryDelay, options.MaxRetryDelay) = (TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(30)));
        await reporter.SetOptInAsync(true);
        await reporter.EnqueueAsync(Draft("ev-1"));
        TimeSpan? retryAfter = null;
        // The lambda reads retryAfter at call time, so each loop pass can change the server's
        // Retry-After.
        _transport.Answer = _ => ValidationEvidenceUploadResult.Failed("HTTP 503", retryAfter);

        var delays = new List<TimeSpan>();
        foreach (var serverDelay in new TimeSpan?[] { null, null, null, TimeSpan.FromMinutes(5) })
        {
            retryAfter = serverDelay;
            await reporter.FlushAsync();
            // The second flush runs before the retry time and must not upload, so four passes give
            // four batches, not eight.
            await reporter.FlushAsync();
            var item = (await reporter.GetStatusAsync()).Queue.Single();
            delays.Add(item.NextAttemptAtUtc!.Value - _time.Now);
            Assert.Equal("HTTP 503", item.LastFailureReason);
            // Moving the clock to the retry time makes the item due on the next pass.
            _time.Now = item.NextAttemptAtUtc.Value;
        }

        // 10 seconds, then doubled to 20, then 40 capped at 30; the server's five-minute
        // Retry-After is used even though it exceeds the cap.
        Assert.Equal([TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(20), TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(5)], delays);
        Assert.Equal(4, _transport.Batches.Count);
        var status = await reporter.GetStatusAsync();
        Assert.Equal((4, false, "HTTP 503"), (status.Queue.Single().AttemptCount, status.RecentUpload.Succeeded, status.RecentUpload.FailureReason));
    }

    [Fact]
    public async Task Opting_out_deletes_queued_evidence_and_stops_uploads()
    {
        using var reporter = CreateReporter();
        await reporter.SetOptInAsync(true);
        await reporter.EnqueueAsync(Draft("ev-1"));

        // With default options, opting out deletes the queue, and the flush that follows sends
        // nothing.
        await reporter.SetOptInAsync(false);
        await reporter.FlushAsync();

        Assert.Equal(0, (await reporter.GetStatusAsync()).QueueCount);
        Assert.Empty(_transport.Batches);

        // With deletion on opt-out turned off, the entry survives until DeleteLocalEvidenceAsync
        // clears it.
        using var keeping = CreateReporter(options => options.DeleteQueuedEvidenceOnOptOut = false);
        await keeping.SetOptInAsync(true);
        await keeping.EnqueueAsync(Draft("ev-2"));
        await keeping.SetOptInAsync(false);
        Assert.Equal(1, (await keeping.GetStatusAsync()).QueueCount);
        await keeping.DeleteLocalEvidenceAsync();
        Assert.Equal(0, (await keeping.GetStatusAsync()).QueueCount);
    }

    [Fact]
    public async Task The_background_timer_flushes_while_opted_in_until_disposed()
    {
        // Built without a clock, so real time applies and the 20 ms timer does the flushing.
        var reporter = new ValidationEvidenceReporter(
            new ValidationEvidenceOptions { Endpoint = new Uri("http://127.0.0.1:9/"), UploadImmediately = false, BackgroundFlushInterval = TimeSpan.FromMilliseconds(20) },
            _transport);
        await reporter.SetOptInAsync(true);
        await reporter.EnqueueAsync(Draft("ev-1"));

        // Polls every 20 ms, for about five seconds at most, until the timer has emptied the
        // queue.
        for (var waited = 0; (await reporter.GetStatusAsync()).QueueCount > 0 && waited < 5000; waited += 20)
            await Task.Delay(20);
        reporter.Dispose();
        // After Dispose, enqueue still queues ev-2, but no timer uploads it within 200 ms: one
        // batch in all and one entry left.
        await reporter.EnqueueAsync(Draft("ev-2"));
        await Task.Delay(200);

        Assert.Equal(["ev-1"], _transport.Batches.Single());
        Assert.Equal(1, (await reporter.GetStatusAsync()).QueueCount);
    }
}

public class HttpValidationEvidenceTransportTests
{
    /// <summary>
    /// Always supplies a Bearer scheme and value, which the transport is expected to send as a
    /// single Authorization header.
    /// </summary>
    private sealed class TestAuthorization : IValidationEvidenceAuthorizationProvider
    {
        public ValueTask<ValidationEvidenceAuthorizationHeader?> GetAuthorizationAsync(CancellationToken cancellationToken = default) =>
            ValueTask.FromResult<ValidationEvidenceAuthorizationHeader?>(new("Bearer", "upload-token"));
    }

    /// <summary>
    /// Builds real envelopes through the privacy step with default options, so the request body
    /// holds what the reporter would send.
    /// </summary>
    private static ValidationEvidenceEnvelope Envelope(string id) =>
        ValidationEvidencePrivacy.CreateEnvelope(new ValidationEvidenceDraft("speech", "stt", "local", ValidationEvidenceOutcome.Failed, EvidenceId: id), new ValidationEvidenceOptions(), "install", DateTimeOffset.UtcNow);

    /// <summary>
    /// Answers one request on a loopback listener and hands back what it received.
    /// </summary>
    private static async Task<(ValidationEvidenceUploadResult Result, string? Authorization, JsonDocument Body)> UploadAgainst(
        Action<HttpListenerResponse> answer,
        IValidationEvidenceAuthorizationProvider? authorization = null)
    {
        // Binding to port 0 makes the OS pick a free port; the listener is stopped at once so
        // HttpListener can take that port.
        using var tcp = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        tcp.Start();
        var port = ((IPEndPoint)tcp.LocalEndpoint).Port;
        tcp.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var transport = new HttpValidationEvidenceTransport(new ValidationEvidenceOptions { Endpoint = new Uri($"http://127.0.0.1:{port}/v1/evidence") }, authorization);

        // Started but not awaited, so the listener can accept the request the upload makes.
        var upload = transport.UploadAsync([Envelope("ev-1"), Envelope("ev-2")]);
        var context = await listener.GetContextAsync();
        // The body is read before the response is written; the Authorization header is null when
        // none was sent.
        var body = await JsonDocument.ParseAsync(context.Request.InputStream);
        var header = context.Request.Headers["Authorization"];
        answer(context.Response);
        // Closing the response completes the client's request so the pending upload can finish.
        context.Response.Close();
        return (await upload, header, body);
    }

    [Fact]
    public async Task A_2xx_answer_gives_its_ack_and_the_authorization_header_is_sent()
    {
        var (result, authorization, body) = await UploadAgainst(response =>
        {
            response.ContentType = "application/json";
            // The two id arrays map onto the accepted and duplicate lists of the acknowledgement.
            response.OutputStream.Write("""{"acceptedEvidenceIds":["ev-1"],"duplicateEvidenceIds":["ev-2"]}"""u8);
        }, new TestAuthorization());

        Assert.True(result.TransportSucceeded);
        Assert.Equal(["ev-1"], result.Ack!.AcceptedEvidenceIds);
        Assert.Equal(["ev-2"], result.Ack.DuplicateEvidenceIds!);
        Assert.Equal("Bearer upload-token", authorization);
        Assert.Equal(["ev-1", "ev-2"], body.RootElement.GetProperty("evidence").EnumerateArray().Select(envelope => envelope.GetProperty("evidenceId").GetString()));
        // The outcome is compared in lower case, so the test does not pin its exact casing.
        Assert.Equal("failed", body.RootElement.GetProperty("evidence")[0].GetProperty("outcome").GetString()!.ToLowerInvariant());
    }

    [Fact]
    public async Task Other_statuses_fail_with_the_status_and_retry_after_and_no_header_by_default()
    {
        var (result, authorization, _) = await UploadAgainst(response =>
        {
            response.StatusCode = 429;
            // A Retry-After of 120 seconds becomes a two-minute RetryAfter; without an
            // authorization provider no header is sent.
            response.AddHeader("Retry-After", "120");
        });

        Assert.False(result.TransportSucceeded);
        Assert.Contains("429", result.FailureReason);
        Assert.Equal(TimeSpan.FromMinutes(2), result.RetryAfter);
        Assert.Null(authorization);
    }

    [Fact]
    public async Task A_network_error_or_missing_endpoint_fails_with_its_message()
    {
        // Port 1 on loopback is expected to refuse the connection, giving a failed result with a
        // message rather than an exception; with no endpoint the transport fails with a fixed
        // message.
        var unreachable = await new HttpValidationEvidenceTransport(new ValidationEvidenceOptions { Endpoint = new Uri("http://127.0.0.1:1/") }).UploadAsync([Envelope("ev-1")]);
        var unconfigured = await new HttpValidationEvidenceTransport(new ValidationEvidenceOptions()).UploadAsync([Envelope("ev-1")]);

        Assert.False(unreachable.TransportSucceeded);
        Assert.False(string.IsNullOrEmpty(unreachable.FailureReason));
        Assert.Equal("No validation evidence endpoint is configured.", unconfigured.FailureReason);
    }
}
