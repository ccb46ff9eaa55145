/*
 * Turns a caller's evidence draft into an upload envelope, first checking the options and the
 * outcome, then normalizing or redacting every field. Identifiers such as app id, version, domain,
 * capability and protocol must be short tokens or the call throws. Free text is trimmed, stripped
 * of control characters and truncated. Trace fields are capped in count, filtered by
 * classification and name, and their values pass through credential, bearer, email and home-path
 * regexes. Random anonymous install ids are generated separately.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace BrinoRex.Core.ValidationEvidence;

internal static partial class ValidationEvidencePrivacy
{
    public const string Summary = "Opt-in only. Uploads bounded operational metadata and redacted traces; never credentials, user content, or hardware serial numbers.";
    private const int MaxTokenLength = 128;
    private const int MaxTraceValueLength = 256;
    private const int MaxTraceFields = 32;

    public static ValidationEvidenceEnvelope CreateEnvelope(ValidationEvidenceDraft draft, ValidationEvidenceOptions options, string anonymousInstallId, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(draft);
        ValidateOptions(options);
        // Both outcome checks throw before anything is built, so an invalid draft produces no
        // partial envelope.
        if (!Enum.IsDefined(draft.Outcome)) throw new ArgumentOutOfRangeException(nameof(draft), "Validation evidence outcome is invalid.");
        if (draft.Outcome == ValidationEvidenceOutcome.RecoveryRequired && string.IsNullOrWhiteSpace(draft.RecoveryMethod))
            throw new ArgumentException("RecoveryRequired evidence must include a recovery method.", nameof(draft));
        // An id that fails the token rules or exceeds 96 characters is replaced rather than
        // rejected, using a version 7 GUID as 32 hex digits without dashes.
        var evidenceId = NormalizeEvidenceId(draft.EvidenceId) ?? Guid.CreateVersion7().ToString("N");
        // A missing timestamp takes now. With now at 12:00, 12:04 is kept but 12:06 becomes 12:00,
        // and past times are never adjusted.
        var occurredAt = draft.OccurredAtUtc ?? now;
        // Device clocks can be wrong, but an implausible future timestamp is discarded rather than silently trusted.
        if (occurredAt > now.AddMinutes(5)) occurredAt = now;
        // Take runs before the filters, so only the first 32 fields are considered; if any of them
        // are dropped, fewer than 32 survive even when later fields are valid.
        var trace = (draft.Trace ?? [])
            .Take(MaxTraceFields)
            .Where(field => field.Classification != ValidationEvidenceFieldClassification.Sensitive)
            .Where(field => !IsForbiddenFieldName(field.Name))
            .Select(SanitizeTraceField)
            .Where(field => field is not null)
            .Cast<ValidationEvidenceTraceField>()
            .ToArray();
        return new ValidationEvidenceEnvelope(
            evidenceId,
            CreateIdempotencyKey(options.AppId, anonymousInstallId, evidenceId),
            NormalizeRequiredToken(options.AppId, nameof(options.AppId)),
            NormalizeRequiredToken(options.AppVersion, nameof(options.AppVersion)),
            anonymousInstallId,
            NormalizeRequiredToken(draft.Domain, nameof(draft.Domain)),
            NormalizeRequiredToken(draft.Capability, nameof(draft.Capability)),
            NormalizeRequiredToken(draft.Protocol, nameof(draft.Protocol)),
            SanitizeDevice(draft.Device),
            draft.Outcome,
            SanitizeFreeText(draft.RecoveryMethod, MaxTraceValueLength),
            trace,
            occurredAt,
            now,
            1);
    }

    /// <summary>
    /// 16 cryptographically random bytes become 32 lowercase hex characters.
    /// </summary>
    public static string CreateAnonymousInstallId() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    private static void ValidateOptions(ValidationEvidenceOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        if (options.BatchSize is < 1 or > 100) throw new InvalidOperationException("Validation evidence batch size must be between 1 and 100.");
        // Capacity is checked against batch size, so the batch check must pass first for this
        // message to be meaningful.
        if (options.MaxQueueEntries < options.BatchSize) throw new InvalidOperationException("Validation evidence queue capacity must be at least the batch size.");
        if (options.Retention <= TimeSpan.Zero) throw new InvalidOperationException("Validation evidence retention must be positive.");
    }

    private static ValidationEvidenceDevice? SanitizeDevice(ValidationEvidenceDevice? device)
    {
        if (device is null) return null;
        var sanitized = new ValidationEvidenceDevice(
            SanitizeFreeText(device.Vendor, MaxTokenLength),
            SanitizeFreeText(device.Product, MaxTokenLength),
            SanitizeFreeText(device.Model, MaxTokenLength));
        // When all three parts are blank after sanitizing, the device is sent as null rather than
        // empty.
        return sanitized.Vendor is null && sanitized.Product is null && sanitized.Model is null ? null : sanitized;
    }

    private static ValidationEvidenceTraceField? SanitizeTraceField(ValidationEvidenceTraceField field)
    {
        // A name with spaces, a leading symbol or more than 128 characters drops the whole field;
        // the classification passes through unchanged.
        var name = NormalizeOptionalToken(field.Name);
        if (name is null) return null;
        return new ValidationEvidenceTraceField(name, RedactTraceValue(field.Value), field.Classification);
    }

    private static string? RedactTraceValue(string? value)
    {
        // Truncation to 256 happens before redaction, so patterns only see the kept prefix.
        var text = SanitizeFreeText(value, MaxTraceValueLength);
        if (text is null) return null;
        // Keeps the key name but drops the separator and value, e.g. "token=abc" becomes
        // "token<redacted>"; a "Bearer" scheme is taken with the value that follows it.
        text = CredentialPattern().Replace(text, "$1<redacted>");
        // This catches bearer tokens that have no credential key in front, e.g. "sent Bearer
        // abc.def==" becomes "sent Bearer <redacted>".
        text = BearerPattern().Replace(text, "Bearer <redacted>");
        text = EmailPattern().Replace(text, "<redacted-email>");
        // $1 keeps the leading space, '=' or ':', and the path runs to the next whitespace, comma
        // or semicolon. For example, "path=/home/user/x.log" becomes "path=<redacted-path>".
        text = HomePathPattern().Replace(text, "$1<redacted-path>");
        return text;
    }

    private static bool IsForbiddenFieldName(string name) => string.IsNullOrWhiteSpace(name) || ForbiddenFieldNamePattern().IsMatch(name);

    private static string NormalizeRequiredToken(string value, string fieldName) => NormalizeOptionalToken(value) ?? throw new ArgumentException($"{fieldName} is required and must contain only letters, digits, '.', '_', '-', or '/'.", fieldName);

    private static string? NormalizeOptionalToken(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var trimmed = value.Trim();
        // Tokens start with a letter or digit, followed only by letters, digits, '.', '_', '/' or
        // '-'. For example, " core.usb " becomes "core.usb", while ".x" or "a b" give null.
        return trimmed.Length <= MaxTokenLength && TokenPattern().IsMatch(trimmed) ? trimmed : null;
    }

    private static string? NormalizeEvidenceId(string? value)
    {
        var token = NormalizeOptionalToken(value);
        return token is not null && token.Length <= 96 ? token : null;
    }

    private static string? SanitizeFreeText(string? value, int maxLength)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        // Trimming happens first, and control characters are removed anywhere after it, so "a\tb"
        // becomes "ab" with no space inserted.
        var clean = new string(value.Trim().Where(ch => !char.IsControl(ch)).ToArray());
        return clean.Length > maxLength ? clean[..maxLength] : clean;
    }

    private static string CreateIdempotencyKey(string appId, string installId, string evidenceId)
    {
        // The newline separators stop ("ab","c") and ("a","bc") from hashing the same, and the
        // same three inputs always give the same 64-character key.
        var bytes = Encoding.UTF8.GetBytes($"{appId}\n{installId}\n{evidenceId}");
        return Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    }

    [GeneratedRegex("^[A-Za-z0-9][A-Za-z0-9._/-]*$", RegexOptions.CultureInvariant)]
    private static partial Regex TokenPattern();
    [GeneratedRegex("(serial|serialnumber|hardwareid|hardwareuuid|deviceuuid|edid|credential|password|passwd|secret|token|authorization|cookie|usercontent|documentcontent)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ForbiddenFieldNamePattern();
    /// <summary>
    /// Group 1 is the key and group 2 the value, including an optional "Bearer " prefix; the value
    /// ends at a comma, semicolon or whitespace.
    /// </summary>
    [GeneratedRegex("(?i)(password|passwd|secret|token|api[_-]?key|authorization)\\s*[:=]\\s*((?:Bearer\\s+)?[^,;\\s]+)", RegexOptions.CultureInvariant)]
    private static partial Regex CredentialPattern();
    [GeneratedRegex("(?i)Bearer\\s+[A-Za-z0-9._~+/-]+=*", RegexOptions.CultureInvariant)]
    private static partial Regex BearerPattern();
    [GeneratedRegex("[A-Z0-9._%+-]+@[A-Z0-9.-]+\\.[A-Z]{2,}", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex EmailPattern();
    [GeneratedRegex("(^|[\\s=:])(?:/Users/[^/\\s]+|/home/[^/\\s]+|[A-Za-z]:\\\\Users\\\\[^\\\\\\s]+)[^\\s,;]*", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex HomePathPattern();
}
