/*
 * Declares the automation contract. Actions are registered by id with an async handler that takes
 * a name-to-object argument dictionary. They can be listed and invoked by id. Recording runs from
 * StartRecording to StopRecording, which returns a list that PlaybackAsync accepts.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;

namespace BrinoRex.Core.Services.Diagnostics;

public interface IAutomationService
{
    void RegisterAction(string id, string name, Func<Dictionary<string, object>, Task> handler, string? description = null);

    IReadOnlyList<AutomationActionInfo> GetActions();

    Task InvokeAsync(string actionId, Dictionary<string, object>? args = null);

    bool IsRecording { get; }

    void StartRecording();

    IReadOnlyList<RecordedAction> StopRecording();

    Task PlaybackAsync(IReadOnlyList<RecordedAction> actions);
}
