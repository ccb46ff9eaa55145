/*
 * Declares the scenario runner contract: ParseJson builds a Scenario from JSON, RunAsync runs it
 * to a result, and GetWindowPresets lists the window presets.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;

namespace BrinoRex.Core.Services.Diagnostics;

public interface IScenarioRunnerService
{
    Task<ScenarioResult> RunAsync(Scenario scenario);

    Scenario ParseJson(string json);

    IReadOnlyList<WindowPreset> GetWindowPresets();
}
