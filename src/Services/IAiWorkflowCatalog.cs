/*
 * Declares the workflow catalog contract, which lists definitions or finds one by workflow id.
 * Providers contribute definitions through a separate interface that only lists them.
 */
using System.Collections.Generic;

namespace BrinoRex.Core.Services
{
    public interface IAiWorkflowCatalog
    {
        IReadOnlyList<AiWorkflowDefinition> GetDefinitions();

        AiWorkflowDefinition Find(string workflowId);
    }

    public interface IAiWorkflowDefinitionProvider
    {
        IReadOnlyList<AiWorkflowDefinition> GetDefinitions();
    }
}
