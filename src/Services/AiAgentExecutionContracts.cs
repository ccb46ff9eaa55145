/*
 * Immutable records carry an agent run through its stages. A runtime status says whether an engine
 * can run and why not, and a request bundles the prompt with an optional model, command path,
 * working directory, permission mode and timeout. A single result or a stream of events then
 * reports the outcome.
 */
using System;

namespace BrinoRex.Core.Services
{
    public sealed record AiAgentRuntimeStatus(string EngineId, bool IsAvailable, string? Version, string? Reason, string? ExecutablePath = null)
    {
        /// <summary>
        /// Each factory sets only the engine id and a fixed reason, and leaves version and
        /// executable path null.
        /// </summary>
        public static AiAgentRuntimeStatus NotAgent(AiProviderInfo engine) =>
            new(engine.Id, false, null, "This engine is not an agent.");

        public static AiAgentRuntimeStatus Unsupported(AiProviderInfo engine) =>
            new(engine.Id, false, null, "Local CLI agent execution is not supported on this platform.");

        public static AiAgentRuntimeStatus MissingCommand(AiProviderInfo engine) =>
            new(engine.Id, false, null, "Command path is required.");
    }

    public sealed record AiAgentRunRequest(
        AiProviderInfo Engine,
        string Prompt,
        string? ModelId = null,
        string? CommandPath = null,
        string? WorkingDirectory = null,
        AiAgentPermissionMode PermissionMode = AiAgentPermissionMode.ReadOnly,
        TimeSpan? Timeout = null);

    public sealed record AiAgentRunResult(bool Success, string Output, string Error, int ExitCode)
    {
        /// <summary>
        /// Fail leaves Output empty and uses -1 as the exit code unless the caller passes another.
        /// </summary>
        public static AiAgentRunResult Fail(string error, int exitCode = -1) => new(false, string.Empty, error, exitCode);
    }

    public sealed record AiAgentRunEvent(AiAgentRunEventKind Kind, string? Text = null, int? ExitCode = null)
    {
        /// <summary>
        /// Only Completed and Failed count as terminal, and any other kind is not.
        /// </summary>
        public bool IsTerminal => Kind is AiAgentRunEventKind.Completed or AiAgentRunEventKind.Failed;
    }
}
