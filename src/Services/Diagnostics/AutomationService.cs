/*
 * Maps ordinal, case-sensitive ids to async handlers under one lock, and can capture invokes for
 * later replay. InvokeAsync takes the handler and, while recording, appends a copy of the call
 * under the lock, then awaits the handler outside it. StopRecording hands back a copy of the
 * captured list, and PlaybackAsync sends each entry back through InvokeAsync in order.
 */
namespace BrinoRex.Core.Services.Diagnostics;

/// <summary>
/// Registered automation actions, invoked by id, with recording and playback of invokes.
/// </summary>
public sealed class AutomationService : IAutomationService
{
    private readonly object _gate = new();
    private readonly Dictionary<string, (AutomationActionInfo Info, Func<Dictionary<string, object>, Task> Handler)> _actions = new(StringComparer.Ordinal);
    private readonly List<RecordedAction> _recorded = new();

    public bool IsRecording { get; private set; }

    /// <summary>
    /// Registering an id again replaces its action.
    /// </summary>
    public void RegisterAction(string id, string name, Func<Dictionary<string, object>, Task> handler, string? description = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        ArgumentNullException.ThrowIfNull(handler);
        lock (_gate)
        {
            _actions[id] = (new AutomationActionInfo(id, name, description), handler);
        }
    }

    public IReadOnlyList<AutomationActionInfo> GetActions()
    {
        lock (_gate)
        {
            return _actions.Values.Select(action => action.Info).ToArray();
        }
    }

    /// <summary>
    /// An unknown id throws KeyNotFoundException, so a scenario step fails.
    /// </summary>
    public async Task InvokeAsync(string actionId, Dictionary<string, object>? args = null)
    {
        Func<Dictionary<string, object>, Task> handler;
        lock (_gate)
        {
            if (!_actions.TryGetValue(actionId, out var action))
            {
                throw new KeyNotFoundException($"Unknown automation action '{actionId}'.");
            }

            handler = action.Handler;
            if (IsRecording)
            {
                // The args dictionary is copied one level deep, so later changes to the caller's
                // dictionary leave the recording as it was; null args stay null here.
                _recorded.Add(new RecordedAction(actionId, args is null ? null : new Dictionary<string, object>(args), DateTime.UtcNow));
            }
        }

        // A handler given null args receives a new empty dictionary, and it runs without holding
        // the lock.
        await handler(args ?? new Dictionary<string, object>()).ConfigureAwait(false);
    }

    /// <summary>
    /// Starts a new recording; what an earlier one captured is discarded.
    /// </summary>
    public void StartRecording()
    {
        lock (_gate)
        {
            _recorded.Clear();
            IsRecording = true;
        }
    }

    public IReadOnlyList<RecordedAction> StopRecording()
    {
        lock (_gate)
        {
            IsRecording = false;
            return _recorded.ToArray();
        }
    }

    public async Task PlaybackAsync(IReadOnlyList<RecordedAction> actions)
    {
        foreach (var action in actions)
        {
            // Entries run one at a time, and the first failure ends playback; if recording is on,
            // each replayed invoke is recorded again.
            await InvokeAsync(action.ActionId, action.Args).ConfigureAwait(false);
        }
    }
}
