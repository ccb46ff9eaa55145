/*
 * Describes the outcome of submitting a natural-language run to the diagnostics assistant. The two
 * factory methods keep the flags consistent. Success sets Succeeded and Submitted to true and
 * leaves Error null, while Failed sets both to false and requires an error message. Both factories
 * pass through whether a running run was replaced, whether the assistant became idle, and details
 * of an operation record.
 */
namespace BrinoRex.Core.Services.Diagnostics;

/// <summary>
/// Result of asking the central diagnostics assistant to submit a natural-language run.
/// </summary>
public sealed record DiagnosticsAssistantSubmitResult(
    bool Succeeded,
    bool Submitted,
    bool ReplacedRunningRun = false,
    bool BecameIdle = true,
    string? Mode = null,
    string? AssistantStatus = null,
    string? AssistantError = null,
    string? Error = null,
    string? OperationRecordId = null,
    string? OperationStatus = null,
    string? OperationSummary = null,
    string? OperationError = null,
    string? OperationTargetRoute = null)
{
    /// <summary>
    /// Creates a successful submit result for the current assistant state.
    /// </summary>
    public static DiagnosticsAssistantSubmitResult Success(
        bool replacedRunningRun = false,
        bool becameIdle = true,
        string? mode = null,
        string? assistantStatus = null,
        string? assistantError = null,
        string? operationRecordId = null,
        string? operationStatus = null,
        string? operationSummary = null,
        string? operationError = null,
        string? operationTargetRoute = null)
    {
        // Error is always null here; any error reported by the assistant travels separately in
        // AssistantError, so a successful submit can still describe an assistant-side problem.
        return new DiagnosticsAssistantSubmitResult(
            Succeeded: true,
            Submitted: true,
            ReplacedRunningRun: replacedRunningRun,
            BecameIdle: becameIdle,
            Mode: mode,
            AssistantStatus: assistantStatus,
            AssistantError: assistantError,
            Error: null,
            OperationRecordId: operationRecordId,
            OperationStatus: operationStatus,
            OperationSummary: operationSummary,
            OperationError: operationError,
            OperationTargetRoute: operationTargetRoute);
    }

    /// <summary>
    /// Creates a failed submit result with a user-facing error.
    /// </summary>
    public static DiagnosticsAssistantSubmitResult Failed(
        string error,
        bool replacedRunningRun = false,
        bool becameIdle = true,
        string? mode = null,
        string? operationRecordId = null,
        string? operationStatus = null,
        string? operationSummary = null,
        string? operationError = null,
        string? operationTargetRoute = null)
    {
        // AssistantStatus and AssistantError are always null on failure, but the operation fields
        // still pass through, so a failed submit can still point at an operation record and its
        // target route.
        return new DiagnosticsAssistantSubmitResult(
            Succeeded: false,
            Submitted: false,
            ReplacedRunningRun: replacedRunningRun,
            BecameIdle: becameIdle,
            Mode: mode,
            AssistantStatus: null,
            AssistantError: null,
            Error: error,
            OperationRecordId: operationRecordId,
            OperationStatus: operationStatus,
            OperationSummary: operationSummary,
            OperationError: operationError,
            OperationTargetRoute: operationTargetRoute);
    }
}
