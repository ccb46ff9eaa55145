// Stand-in for the app's WebView page, which the MAUI host and its UI provide: one small in-memory
// page (a route, a title, a few controls) that the stand-in UI services in this folder share.
using BrinoRex.Core.Services.Diagnostics;

namespace BrinoRex.Stubs;

public sealed class StubPage
{
    public sealed class Control(string objectId, string kind, string role, string name, VirtualInputTargetRect rect, string? route = null, IReadOnlyList<string>? requiresCapabilities = null)
    {
        public string ObjectId { get; } = objectId;
        public string Kind { get; } = kind;
        public string Role { get; } = role;
        public string Name { get; } = name;
        public string Selector => "#" + ObjectId;
        public VirtualInputTargetRect Rect { get; } = rect;
        /// <summary>The route a link opens.</summary>
        public string? Route { get; } = route;
        public IReadOnlyList<string>? RequiresCapabilities { get; } = requiresCapabilities;
        public string Value { get; set; } = "";
        public bool? Checked { get; set; } = kind == "checkbox" ? false : null;
        public int ClickCount { get; set; }
    }

    public static readonly IReadOnlyDictionary<string, string> Routes = new Dictionary<string, string>
    {
        ["/"] = "Home",
        ["/library"] = "Library",
        ["/settings"] = "Settings",
    };

    private readonly IPerfMonitorService _perfMonitor;

    public StubPage(IPerfMonitorService perfMonitor)
    {
        _perfMonitor = perfMonitor;
        Controls =
        [
            new("nav-home", "link", "link", "Home", new(0, 0, 120, 40), "/"),
            new("nav-library", "link", "link", "Library", new(120, 0, 120, 40), "/library"),
            new("nav-settings", "link", "link", "Settings", new(240, 0, 120, 40), "/settings"),
            new("search", "textbox", "textbox", "Search", new(20, 60, 300, 32)),
            new("save", "button", "button", "Save", new(20, 110, 100, 32)),
            new("notify", "checkbox", "checkbox", "Enable notifications", new(20, 160, 24, 24), requiresCapabilities: [SystemCapabilityIds.Notifications]),
            new("dictate", "button", "button", "Dictate", new(140, 110, 100, 32), requiresCapabilities: [SystemCapabilityIds.MicrophoneCapture, SystemCapabilityIds.SpeechRecognition]),
        ];
    }

    public object Gate { get; } = new();

    public string Route { get; private set; } = "/";

    public string Title => Routes[Route];

    public IReadOnlyList<Control> Controls { get; }

    public Control? Focused { get; set; }

    public double ScrollX { get; set; }

    public double ScrollY { get; set; }

    /// <summary>
    /// Changes the route as the app's router does, reporting the navigation to the perf monitor.
    /// </summary>
    public bool Navigate(string route)
    {
        if (!Routes.ContainsKey(route))
        {
            return false;
        }

        _perfMonitor.BeginNavigation(route);
        Route = route;
        _perfMonitor.SetCurrentPath(route);
        _perfMonitor.EndNavigation(route);
        _perfMonitor.NotifyRender();
        return true;
    }

    public Control? Find(VirtualInputTarget? target)
    {
        bool Matches(string? value, string? wanted) => wanted is not null && value is not null &&
            (target!.Exact ? value.Equals(wanted, StringComparison.Ordinal) : value.Contains(wanted, StringComparison.OrdinalIgnoreCase));
        return target?.KindOrDefault() switch
        {
            null or "active" => Focused,
            "selector" => Controls.FirstOrDefault(control => control.Selector == target.Selector),
            "object" => Controls.FirstOrDefault(control => control.ObjectId == target.ObjectId),
            "text" => Controls.FirstOrDefault(control => Matches(control.Name, target.Text) || Matches(control.Value, target.Text)),
            "label" => Controls.FirstOrDefault(control => Matches(control.Name, target.Name ?? target.Text)),
            "role" => Controls.FirstOrDefault(control => control.Role == target.Role && (target.Name is null || Matches(control.Name, target.Name))),
            "point" => Controls.FirstOrDefault(control => target.X >= control.Rect.X && target.X <= control.Rect.X + control.Rect.Width
                && target.Y >= control.Rect.Y && target.Y <= control.Rect.Y + control.Rect.Height),
            _ => null,
        };
    }

    /// <summary>
    /// A click focuses the control; a checkbox toggles, a link navigates.
    /// </summary>
    public string Click(Control control)
    {
        Focused = control;
        control.ClickCount++;
        if (control.Checked is bool isChecked)
        {
            control.Checked = !isChecked;
        }

        if (control.Route is not null)
        {
            Navigate(control.Route);
        }

        return $"Clicked '{control.Name}'.";
    }

    public Dictionary<string, object?> Observe(Control control) => new()
    {
        ["objectId"] = control.ObjectId,
        ["value"] = control.Value,
        ["checked"] = control.Checked,
        ["clickCount"] = control.ClickCount,
        ["route"] = Route,
    };
}
