/*
 * Declares a settings store contract that gets and sets workflow settings keyed by workflow id.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrinoRex.Core.Services;

public interface IAiWorkflowSettingsStore
{
    AiWorkflowSettings GetSettings(string workflowId);

    void SetSettings(string workflowId, AiWorkflowSettings settings);
}
