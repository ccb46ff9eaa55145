/*
 * Declares a contract that resolves a workflow id to its resolved profile.
 */
using BrinoRex.AI.Abstractions;
using BrinoRex.Core.Localization;
using BrinoRex.Core.Services.Diagnostics;

namespace BrinoRex.Core.Services;

public interface IAiWorkflowProfileResolver
{
    AiWorkflowResolvedProfile Resolve(string workflowId);
}
