/*
 * Shared validation evidence models: a fixed privacy summary text and enums for field
 * classification and outcome, both serialized as strings.
 */
using System.Text.Json.Serialization;

namespace BrinoRex.Core.ValidationEvidence;

public static class ValidationEvidencePrivacySummary
{
    public const string Text =
        "Opt-in only. Uploads bounded operational metadata and redacted traces; never credentials, user content, or hardware serial numbers.";
}

/// <summary>
/// The generic JsonStringEnumConverter writes member names as they are, so renaming a member
/// changes its serialized value.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<ValidationEvidenceFieldClassification>))]
public enum ValidationEvidenceFieldClassification
{
    Operational,
    DeviceMetadata,
    Diagnostic,
    Sensitive,
}

[JsonConverter(typeof(JsonStringEnumConverter<ValidationEvidenceOutcome>))]
public enum ValidationEvidenceOutcome
{
    Succeeded,
    Failed,
    RecoveryRequired,
}
