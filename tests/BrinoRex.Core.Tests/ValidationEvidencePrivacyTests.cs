/*
 * Checks the privacy step that turns a validation evidence draft into an upload envelope. It
 * covers redaction of trace values, dropping of certain trace fields, cleanup of device text,
 * replacement of malformed ids and future timestamps, and refusal of invalid drafts or options.
 * Every envelope is built with the same options, install id and clock, so the outputs are
 * deterministic.
 */
using BrinoRex.Core.ValidationEvidence;

namespace BrinoRex.Core.Tests;

public class ValidationEvidencePrivacyTests
{
    private static readonly DateTimeOffset Now = new(2026, 12, 1, 12, 0, 0, TimeSpan.Zero);
    private static readonly ValidationEvidenceOptions Options = new() { AppId = "brinorex", AppVersion = "1.2.3" };

    private static ValidationEvidenceEnvelope Create(ValidationEvidenceDraft draft) =>
        ValidationEvidencePrivacy.CreateEnvelope(draft, Options, "install-1", Now);

    [Fact]
    public void Envelope_redacts_trace_values_and_drops_forbidden_and_sensitive_fields()
    {
        // Only "note" should survive: the entries for a serial number, a password hint, a field
        // classified Sensitive and a name with a space and punctuation are all expected to be
        // dropped.
        var envelope = Create(new ValidationEvidenceDraft("speech", "stt.streaming", "http/1.1", ValidationEvidenceOutcome.Succeeded,
            new ValidationEvidenceDevice(" Apple ", null, "\t"),
            Trace:
            [
                new("note", "token=abc, mail bob@example.com log=/home/bob/x.txt Bearer xyz.1 Authorization: Bearer abc.2"),
                new("serialNumber", "C02X"),
                new("passwordHint", "cat"),
                new("ok", "secret", ValidationEvidenceFieldClassification.Sensitive),
                new("bad name!", "v"),
            ],
            EvidenceId: "ev-1"));

        Assert.Equal("note", envelope.Trace.Single().Name);
        // Secret-like values, the e-mail address and the file path are each replaced by a marker,
        // and the separators after "token" and "Authorization" go with them.
        Assert.Equal("token<redacted>, mail <redacted-email> log=<redacted-path> Bearer <redacted> Authorization<redacted>", envelope.Trace.Single().Value);
        // Device parts are trimmed, and whitespace-only parts become null.
        Assert.Equal(new ValidationEvidenceDevice("Apple", null, null), envelope.Device);
        Assert.Equal(("ev-1", "brinorex", "install-1", Now, Now), (envelope.EvidenceId, envelope.AppId, envelope.AnonymousInstallId, envelope.OccurredAtUtc, envelope.EnqueuedAtUtc));
        // The idempotency key is 64 lowercase hex digits; a draft whose other fields all differ
        // but whose EvidenceId matches yields the same key, so those fields do not feed it.
        Assert.Matches("^[0-9a-f]{64}$", envelope.IdempotencyKey);
        Assert.Equal(envelope.IdempotencyKey, Create(new ValidationEvidenceDraft("other", "c", "p", ValidationEvidenceOutcome.Failed, EvidenceId: "ev-1")).IdempotencyKey);
    }

    [Fact]
    public void Envelope_replaces_malformed_ids_and_implausible_future_times()
    {
        // A space makes an id malformed and ten minutes ahead counts as implausible; a
        // 97-character id is replaced too, while four minutes ahead is kept, so the tolerated skew
        // lies between four and ten minutes.
        var replaced = Create(new ValidationEvidenceDraft("d", "c", "p", ValidationEvidenceOutcome.Failed, EvidenceId: "bad id", OccurredAtUtc: Now.AddMinutes(10)));
        var kept = Create(new ValidationEvidenceDraft("d", "c", "p", ValidationEvidenceOutcome.Failed, EvidenceId: new string('a', 97), OccurredAtUtc: Now.AddMinutes(4)));

        Assert.Matches("^[0-9a-f]{32}$", replaced.EvidenceId);
        Assert.Equal(Now, replaced.OccurredAtUtc);
        Assert.Matches("^[0-9a-f]{32}$", kept.EvidenceId);
        Assert.Equal(Now.AddMinutes(4), kept.OccurredAtUtc);
    }

    [Fact]
    public void Envelope_refuses_invalid_drafts_and_options()
    {
        // RecoveryRequired needs a non-blank recovery method, which is then trimmed; a space in
        // the first draft field, an undefined outcome and a batch size above the queue limit are
        // each refused with the exception type shown.
        Assert.Throws<ArgumentException>(() => Create(new ValidationEvidenceDraft("d", "c", "p", ValidationEvidenceOutcome.RecoveryRequired, RecoveryMethod: " ")));
        Assert.Equal("restart", Create(new ValidationEvidenceDraft("d", "c", "p", ValidationEvidenceOutcome.RecoveryRequired, RecoveryMethod: " restart ")).RecoveryMethod);
        Assert.Throws<ArgumentException>(() => Create(new ValidationEvidenceDraft("has space", "c", "p", ValidationEvidenceOutcome.Failed)));
        Assert.Throws<ArgumentOutOfRangeException>(() => Create(new ValidationEvidenceDraft("d", "c", "p", (ValidationEvidenceOutcome)9)));
        Assert.Throws<InvalidOperationException>(() => ValidationEvidencePrivacy.CreateEnvelope(
            new ValidationEvidenceDraft("d", "c", "p", ValidationEvidenceOutcome.Failed), new ValidationEvidenceOptions { BatchSize = 10, MaxQueueEntries = 5 }, "i", Now));
    }
}
