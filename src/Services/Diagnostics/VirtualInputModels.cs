/*
 * Records describing a virtual input run: a request listing actions with shared delay, failure and
 * display options, results per action and for the whole sequence, and a target lookup request
 * whose limits are optional.
 */
namespace BrinoRex.Core.Services.Diagnostics;

public record VirtualInputSequenceRequest(
	IReadOnlyList<VirtualInputActionRequest> Actions,
	int? DefaultDelayMs = null,
	bool StopOnFailure = true,
	bool? Visual = null,
	int? VisualDurationMs = null,
	string? Mode = null,
	string? Caption = null,
	int? CaptionDurationMs = null,
	DiagnosticsOperationRequestMetadata? Operation = null);

public record VirtualInputSequenceResult(
	bool Succeeded,
	IReadOnlyList<VirtualInputActionResult> Results,
	string? Error = null)
{
	/// <summary>
	/// Builds a failed result with an empty Results array rather than null, so callers can still
	/// iterate Results when no action ran.
	/// </summary>
	public static VirtualInputSequenceResult Failed(string error)
	{
		return new VirtualInputSequenceResult(false, Array.Empty<VirtualInputActionResult>(), error);
	}
}

public record VirtualInputActionResult(
	bool Succeeded,
	string ActionType,
	string? TargetKind = null,
	string? Summary = null,
	Dictionary<string, object?>? Observation = null,
	Dictionary<string, object?>? Scroll = null,
	string? Error = null,
	Dictionary<string, object?>? ActionTiming = null)
{
	/// <summary>
	/// Sets only Succeeded, ActionType, TargetKind and Error, so Summary, Observation, Scroll and
	/// ActionTiming stay null.
	/// </summary>
	public static VirtualInputActionResult Failed(string actionType, string error, string? targetKind = null)
	{
		return new VirtualInputActionResult(false, actionType, targetKind, Error: error);
	}
}

public record VirtualInputTargetsRequest(
	string? RootSelector = null,
	string? Query = null,
	bool IncludeDisabled = false,
	int? MaxResults = null,
	int? MaxScanElements = null,
	int? MaxPayloadBytes = null);
