// Stand-in for the app's AI-native object diagnostics, which the app's UI exposes in the real app:
// the shared StubPage's controls are the objects, with click, setValue and getState members.
using System.Text.Json;
using BrinoRex.Core.Services.Diagnostics;

namespace BrinoRex.Stubs;

public sealed class StubAgentObjectService(StubPage page) : IDiagnosticsAgentObjectService
{
    public Task<DiagnosticsAgentObjectsResult> ListObjectsAsync(CancellationToken cancellationToken = default)
    {
        lock (page.Gate)
        {
            return Task.FromResult(new DiagnosticsAgentObjectsResult(true, [.. page.Controls.Select(Describe)]));
        }
    }

    public Task<DiagnosticsAgentObjectResult> FindObjectAsync(DiagnosticsAgentObjectFindRequest request, CancellationToken cancellationToken = default)
    {
        lock (page.Gate)
        {
            var control = page.Controls.FirstOrDefault(control => control.ObjectId == request.ObjectId)
                ?? (string.IsNullOrWhiteSpace(request.Query) ? null : page.Controls.FirstOrDefault(control =>
                    control.ObjectId.Contains(request.Query, StringComparison.OrdinalIgnoreCase) || control.Name.Contains(request.Query, StringComparison.OrdinalIgnoreCase)));
            return Task.FromResult(control is null
                ? DiagnosticsAgentObjectResult.Failed("No object matches.")
                : new DiagnosticsAgentObjectResult(true, Describe(control)));
        }
    }

    public Task<DiagnosticsAgentObjectInvokeResult> InvokeAsync(DiagnosticsAgentObjectInvokeRequest request, CancellationToken cancellationToken = default)
    {
        lock (page.Gate)
        {
            var control = page.Controls.FirstOrDefault(control => control.ObjectId == request.ObjectId);
            if (control is null)
            {
                return Task.FromResult(DiagnosticsAgentObjectInvokeResult.Failed($"Unknown object '{request.ObjectId}'."));
            }

            switch (request.Member)
            {
                case "click":
                    page.Click(control);
                    break;
                case "setValue" when control.Kind == "textbox":
                    control.Value = (string?)request.Arguments?["value"] ?? "";
                    break;
                case "getState":
                    break;
                default:
                    return Task.FromResult(DiagnosticsAgentObjectInvokeResult.Failed($"'{control.ObjectId}' has no member '{request.Member}'."));
            }

            return Task.FromResult(new DiagnosticsAgentObjectInvokeResult(true, control.ObjectId, request.Member, JsonSerializer.SerializeToNode(page.Observe(control))));
        }
    }

    private static DiagnosticsAgentObjectInfo Describe(StubPage.Control control) =>
        new(control.ObjectId, control.Kind, control.Name, control.Kind == "textbox" ? ["click", "setValue", "getState"] : ["click", "getState"]);
}
