namespace BrinoRex.Core.Services.Diagnostics;

public record AutomationActionInfo(string Id, string Name, string? Description = null);

/// <summary>
/// One invoke captured while recording.
/// </summary>
public record RecordedAction(string ActionId, Dictionary<string, object>? Args, DateTime TimestampUtc);
