// Stand-in for the app's interaction map, which the WebView UI builds in the real app: it lists
// the shared StubPage's controls, links and routes.
using BrinoRex.Core.Services.Diagnostics;

namespace BrinoRex.Stubs;

public sealed class StubInteractionMapService(StubPage page) : IInteractionMapService
{
    public Task<InteractionMapResult> GetMapAsync(InteractionMapRequest request, CancellationToken cancellationToken = default)
    {
        bool Wanted(string name) => string.IsNullOrWhiteSpace(request.Query) || name.Contains(request.Query, StringComparison.OrdinalIgnoreCase);
        lock (page.Gate)
        {
            var navigation = page.Controls
                .Where(control => control.Route is not null && Wanted(control.Name))
                .Take(request.MaxNavigation ?? int.MaxValue)
                .Select(control => new InteractionNavigationItem(control.ObjectId, control.Name, control.Name, "#" + control.Route, control.Route, control.Selector,
                    control.Rect, Visible: true, Current: control.Route == page.Route, Group: "main"))
                .ToArray();
            var controls = page.Controls
                .Where(control => control.Route is null && Wanted(control.Name))
                .Take(request.MaxControls ?? int.MaxValue)
                .Select(control => new InteractionControlInfo(control.ObjectId, control.Kind, control.Role, control.Name, control.Value, control.Selector,
                    control.Rect, Visible: true, Actions: ["click"], Scope: page.Route,
                    State: new InteractionTargetState(Checked: control.Checked, Value: control.Value), RequiresCapabilities: control.RequiresCapabilities))
                .ToArray();
            var staticPages = request.IncludeStaticPages
                ? StubPage.Routes.Where(route => Wanted(route.Value)).Take(request.MaxStaticPages ?? int.MaxValue)
                    .Select(route => new InteractionStaticPageInfo(route.Key, route.Value, "router")).ToArray()
                : null;
            return Task.FromResult(new InteractionMapResult(
                true,
                new InteractionPageInfo(page.Route, page.Title, page.Title, ActiveElementName: page.Focused?.Name, ActiveElementRole: page.Focused?.Role),
                navigation,
                [],
                [],
                controls,
                staticPages));
        }
    }
}
