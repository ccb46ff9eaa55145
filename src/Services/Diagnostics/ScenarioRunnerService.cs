/*
 * Runs a scenario's steps in order against the automation and capture services, timing each step
 * and the whole run, and stops at the first failing step. Scenarios can be parsed from camelCase
 * JSON, and fixed window size presets are also offered.
 */
using System.Diagnostics;
using System.Text.Json;

namespace BrinoRex.Core.Services.Diagnostics;

/// <summary>
/// Service for running diagnostic scenarios.
/// </summary>
public class ScenarioRunnerService : IScenarioRunnerService
{
    private readonly IAutomationService _automation;
    private readonly IDiagnosticsCaptureService _capture;

    public ScenarioRunnerService(IAutomationService automation, IDiagnosticsCaptureService capture)
    {
        _automation = automation;
        _capture = capture;
    }

    /// <summary>
    /// Each step yields a StepResult with its zero-based index and elapsed milliseconds; if the
    /// second of three steps throws, two results come back and success is false.
    /// </summary>
    public async Task<ScenarioResult> RunAsync(Scenario scenario)
    {
        var sw = Stopwatch.StartNew();
        var stepResults = new List<StepResult>();

        for (int i = 0; i < scenario.Steps.Count; i++)
        {
            var step = scenario.Steps[i];
            var stepSw = Stopwatch.StartNew();
            string? error = null;
            bool success = true;

            try
            {
                // Types match case-insensitively. An invoke without ActionId, or a delay or wait
                // without DelayMs, does nothing yet counts as success.
                switch (step.Type.ToLowerInvariant())
                {
                    case "invoke":
                        if (step.ActionId != null)
                        {
                            await _automation.InvokeAsync(step.ActionId, step.Args);
                        }
                        break;
                    case "delay":
                        if (step.DelayMs.HasValue)
                            await Task.Delay(step.DelayMs.Value);
                        break;
                    case "capture":
                        await _capture.CaptureAsync();
                        break;
                    case "wait":
                        if (step.DelayMs.HasValue)
                            await Task.Delay(step.DelayMs.Value);
                        break;
                    default:
                        error = $"Unknown step type: {step.Type}";
                        success = false;
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any exception in the step, including one from Task.Delay, becomes a failed step
                // carrying its message.
                error = ex.Message;
                success = false;
            }

            stepSw.Stop();
            stepResults.Add(new StepResult(i, step.Type, success, error, stepSw.Elapsed.TotalMilliseconds));

            if (!success)
                break;
        }

        sw.Stop();
        // All is true on an empty list, so a scenario with no steps succeeds.
        return new ScenarioResult(scenario.Name, stepResults.All(s => s.Success), stepResults, sw.Elapsed);
    }

    public Scenario ParseJson(string json)
    {
        // A JSON null yields the InvalidOperationException; malformed JSON throws from the
        // deserializer itself.
        return JsonSerializer.Deserialize<Scenario>(json, new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        }) ?? throw new InvalidOperationException("Failed to parse scenario JSON.");
    }

    public IReadOnlyList<WindowPreset> GetWindowPresets()
    {
        // Builds a new array per call; each label repeats the preset's third argument.
        return new[]
        {
            new WindowPreset("ultraNarrow", "Ultra Narrow (320)", 320, 568),
            new WindowPreset("narrow", "Narrow (375)", 375, 667),
            new WindowPreset("medium", "Medium (768)", 768, 1024),
            new WindowPreset("wide", "Wide (1024)", 1024, 768),
            new WindowPreset("desktop", "Desktop (1280)", 1280, 800),
            new WindowPreset("ultraWide", "Ultra Wide (1920)", 1920, 1080)
        };
    }
}
