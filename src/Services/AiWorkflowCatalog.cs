/*
 * Declares enums and constant ids for AI workflows: the workflow mode, the execution mode, the
 * agent permission level and the kinds of events an agent run reports.
 */
using System.Collections.Generic;

namespace BrinoRex.Core.Services
{
    public enum AiWorkflowMode
    {
        Auto,
        Custom
    }

    public static class WellKnownAiWorkflowIds
    {
        public const string Translation = "translation";
        public const string Digest = "digest";
        public const string Dictionary = "dictionary";
    }

    public enum AiWorkflowExecutionMode
    {
        Auto,
        ApiCall,
        AgentRun
    }

    /// <summary>
    /// Values follow declaration order (ReadOnly 0, WorkspaceWrite 1, FullAccess 2), so any numeric
    /// comparison depends on keeping this order.
    /// </summary>
    public enum AiAgentPermissionMode
    {
        ReadOnly,
        WorkspaceWrite,
        FullAccess
    }

    public enum AiAgentRunEventKind
    {
        Started,
        Output,
        Error,
        Completed,
        Failed
    }
}
