/*
 * Records describing a virtual input action: its type, target, source and destination elements,
 * text, key, pointer coordinates, timing and caption settings, all optional but the type. Each
 * record's helper trims its value or falls back to a default when it is blank.
 */
namespace BrinoRex.Core.Services.Diagnostics;

public record VirtualInputTarget(
    string? Kind = null,
    string? Selector = null,
    string? ObjectId = null,
    string? Text = null,
    string? Role = null,
    string? Name = null,
    double? X = null,
    double? Y = null,
    bool Exact = false)
{
    /// <summary>
    /// Returns "active" when Kind is null, empty or only whitespace; otherwise Kind trimmed, so "
    /// css " becomes "css".
    /// </summary>
    public string KindOrDefault()
	{
		if (string.IsNullOrWhiteSpace(Kind))
		{
			return "active";
		}

		return Kind.Trim();
	}
}

public record VirtualInputActionRequest(
    string Type,
    VirtualInputTarget? Target = null,
	VirtualInputTarget? From = null,
	VirtualInputTarget? To = null,
	string? Text = null,
	string? Key = null,
    string? Button = null,
    double? X = null,
    double? Y = null,
    double? DeltaX = null,
    double? DeltaY = null,
    int? DurationMs = null,
    int? Steps = null,
    Dictionary<string, object?>? Options = null,
    bool? Visual = null,
    int? VisualDurationMs = null,
    string? Mode = null,
    string? Caption = null,
    int? CaptionDurationMs = null,
    string? Until = null,
    int? TimeoutMs = null,
    int? IntervalMs = null,
    DiagnosticsOperationRequestMetadata? Operation = null)
{
	/// <summary>
	/// A blank Type such as "  " yields "click", while " drag " yields "drag".
	/// </summary>
	public string TypeOrDefault()
	{
		if (string.IsNullOrWhiteSpace(Type))
		{
			return "click";
		}

		return Type.Trim();
	}
}
