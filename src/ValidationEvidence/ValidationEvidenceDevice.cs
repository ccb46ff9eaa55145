namespace BrinoRex.Core.ValidationEvidence;

/// <summary>
/// Coarse device facts; never a serial number or other hardware identifier.
/// </summary>
public sealed record ValidationEvidenceDevice(string? Vendor, string? Product, string? Model);

/// <summary>
/// One named trace value; Sensitive fields are dropped before upload.
/// </summary>
public sealed record ValidationEvidenceTraceField(
    string Name,
    string? Value,
    ValidationEvidenceFieldClassification Classification = ValidationEvidenceFieldClassification.Operational);
