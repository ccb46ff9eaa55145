namespace BrinoRex.Core.Services.Diagnostics;

/// <summary>
/// A named list of steps for ScenarioRunnerService.
/// </summary>
public record Scenario
{
    public string Name { get; init; } = "";
    public IReadOnlyList<ScenarioStep> Steps { get; init; } = [];
}

/// <summary>
/// Type is "invoke", "delay", "wait" or "capture"; ActionId and Args serve invoke, DelayMs delay and wait.
/// </summary>
public record ScenarioStep(
    string Type,
    string? ActionId = null,
    Dictionary<string, object>? Args = null,
    int? DelayMs = null);

public record StepResult(int Index, string Type, bool Success, string? Error, double DurationMs);

public record ScenarioResult(string Name, bool Success, IReadOnlyList<StepResult> Steps, TimeSpan Duration);

public record WindowPreset(string Id, string Name, int Width, int Height);
