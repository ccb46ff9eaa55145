// Stand-in for the app's virtual input service, which drives the WebView UI in the real app:
// it acts on the shared StubPage, so clicks and typing change that page's controls.
using BrinoRex.Core.Services.Diagnostics;

namespace BrinoRex.Stubs;

public sealed class StubVirtualInputService(StubPage page) : IVirtualInputService
{
    private static readonly string[] SupportedActions =
    [
        VirtualInputActionTypes.Click, VirtualInputActionTypes.DoubleClick, VirtualInputActionTypes.RightClick, VirtualInputActionTypes.LongPress,
        VirtualInputActionTypes.Touch, VirtualInputActionTypes.Type, VirtualInputActionTypes.Key, VirtualInputActionTypes.Scroll,
        VirtualInputActionTypes.Wheel, VirtualInputActionTypes.Wait, VirtualInputActionTypes.WaitUntil,
    ];

    public Task<VirtualInputCapabilities> GetCapabilitiesAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(new VirtualInputCapabilities(
            true,
            [.. SupportedActions.Select(action => new VirtualInputActionInfo(action, action))],
            [VirtualInputTargetKinds.Selector, VirtualInputTargetKinds.Point, VirtualInputTargetKinds.Object, VirtualInputTargetKinds.Text,
             VirtualInputTargetKinds.Label, VirtualInputTargetKinds.Role, VirtualInputTargetKinds.Active],
            SupportsTrustedNativeInput: false,
            SupportsTargetInspection: true));

    public async Task<VirtualInputActionResult> ExecuteAsync(VirtualInputActionRequest request, CancellationToken cancellationToken = default)
    {
        var type = request.TypeOrDefault();
        var targetKind = request.Target?.KindOrDefault();
        if (type is VirtualInputActionTypes.Wait)
        {
            await Task.Delay(Math.Clamp(request.DurationMs ?? 0, 0, 10_000), cancellationToken);
            return new VirtualInputActionResult(true, type, targetKind, $"Waited {request.DurationMs ?? 0} ms.");
        }

        if (type is VirtualInputActionTypes.WaitUntil)
        {
            // Until is a route or a text the page shows.
            var deadline = DateTime.UtcNow.AddMilliseconds(request.TimeoutMs ?? 2000);
            while (!Shows(request.Until!))
            {
                if (DateTime.UtcNow >= deadline)
                {
                    return VirtualInputActionResult.Failed(type, $"'{request.Until}' did not appear.", targetKind);
                }

                await Task.Delay(request.IntervalMs ?? 50, cancellationToken);
            }

            return new VirtualInputActionResult(true, type, targetKind, $"'{request.Until}' appeared.");
        }

        lock (page.Gate)
        {
            if (type is VirtualInputActionTypes.Scroll or VirtualInputActionTypes.Wheel)
            {
                page.ScrollX = Math.Max(0, page.ScrollX + (request.DeltaX ?? 0));
                page.ScrollY = Math.Max(0, page.ScrollY + (request.DeltaY ?? 0));
                return new VirtualInputActionResult(true, type, targetKind, $"Scrolled to ({page.ScrollX}, {page.ScrollY}).",
                    Scroll: new() { ["x"] = page.ScrollX, ["y"] = page.ScrollY });
            }

            if (!SupportedActions.Contains(type))
            {
                return VirtualInputActionResult.Failed(type, $"'{type}' is not supported by this page.", targetKind);
            }

            var control = page.Find(request.Target);
            if (control is null)
            {
                return VirtualInputActionResult.Failed(type, "No control matches the target.", targetKind);
            }

            string summary;
            if (type is VirtualInputActionTypes.Type)
            {
                page.Focused = control;
                control.Value += request.Text;
                summary = $"Typed into '{control.Name}'.";
            }
            else if (type is VirtualInputActionTypes.Key)
            {
                if (request.Key == "Backspace" && control.Value.Length > 0)
                {
                    control.Value = control.Value[..^1];
                }

                summary = $"Pressed {request.Key} on '{control.Name}'.";
            }
            else
            {
                summary = page.Click(control);
            }

            return new VirtualInputActionResult(true, type, targetKind, summary, page.Observe(control));
        }
    }

    public async Task<VirtualInputSequenceResult> ExecuteSequenceAsync(VirtualInputSequenceRequest request, CancellationToken cancellationToken = default)
    {
        var results = new List<VirtualInputActionResult>();
        foreach (var action in request.Actions)
        {
            if (results.Count > 0 && request.DefaultDelayMs is > 0)
            {
                await Task.Delay(request.DefaultDelayMs.Value, cancellationToken);
            }

            var result = await ExecuteAsync(action, cancellationToken);
            results.Add(result);
            if (!result.Succeeded && request.StopOnFailure)
            {
                break;
            }
        }

        var failed = results.FirstOrDefault(result => !result.Succeeded);
        return new VirtualInputSequenceResult(failed is null, results, failed?.Error);
    }

    public Task<VirtualInputTargetsResult> ListTargetsAsync(VirtualInputTargetsRequest request, CancellationToken cancellationToken = default)
    {
        lock (page.Gate)
        {
            var targets = page.Controls
                .Where(control => string.IsNullOrWhiteSpace(request.Query) || control.Name.Contains(request.Query, StringComparison.OrdinalIgnoreCase))
                .Take(request.MaxResults ?? int.MaxValue)
                .Select(control => new VirtualInputTargetDescriptor(
                    control.ObjectId, control.Kind, control.Selector, control.Role, control.Name, control.Value, control.Rect,
                    Actions: control.Kind == "textbox" ? ["click", "type", "key"] : ["click"],
                    Scope: page.Route,
                    State: new InteractionTargetState(Checked: control.Checked, Value: control.Value),
                    RequiresCapabilities: control.RequiresCapabilities))
                .ToArray();
            return Task.FromResult(new VirtualInputTargetsResult(true, targets));
        }
    }

    private bool Shows(string until)
    {
        lock (page.Gate)
        {
            return page.Route == until || page.Title == until || page.Controls.Any(control => control.Value.Contains(until, StringComparison.Ordinal));
        }
    }
}
