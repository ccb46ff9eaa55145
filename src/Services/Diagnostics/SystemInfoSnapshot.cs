namespace BrinoRex.Core.Services.Diagnostics;

/// <summary>
/// What the diagnostics endpoint knows of itself.
/// </summary>
public record DiagnosticsEndpointRuntimeInfo(
    bool IsRunning,
    int? Port,
    string? BaseUrl,
    DateTime? StartedAtUtc);

/// <summary>
/// Operating system, runtime and process facts at one moment.
/// </summary>
public record SystemInfoSnapshot(
    DateTime CapturedAtUtc,
    string OsDescription,
    string OsArchitecture,
    string ProcessArchitecture,
    string FrameworkDescription,
    int ProcessId,
    long WorkingSetBytes,
    long ManagedHeapBytes,
    int ThreadCount,
    double UptimeSeconds,
    string MachineName,
    DiagnosticsEndpointRuntimeInfo? Diagnostics);
