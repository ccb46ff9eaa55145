// Stand-in for the app's diagnostics navigation, which the WebView router performs in the real
// app: it changes the shared StubPage's route, reporting begin and end to the perf monitor.
using BrinoRex.Core.Services.Diagnostics;

namespace BrinoRex.Stubs;

public sealed class StubNavigationService(StubPage page) : IDiagnosticsNavigationService
{
    public Task<DiagnosticsNavigationResult> NavigateAsync(DiagnosticsNavigationRequest request, CancellationToken cancellationToken = default)
    {
        var route = request.Route?.Trim() ?? "";
        lock (page.Gate)
        {
            return Task.FromResult(page.Navigate(route)
                ? new DiagnosticsNavigationResult(true, route)
                : DiagnosticsNavigationResult.Failed($"Unknown route '{route}'.", route));
        }
    }
}
