/*
 * Builds point-in-time snapshots of the operating system, runtime and current process, and an
 * identity snapshot from the entry assembly and the process. Each takes the endpoint's runtime
 * info from the caller. ForceGc runs a full blocking collection on request.
 */
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;

namespace BrinoRex.Core.Services.Diagnostics;

/// <summary>
/// Reads operating system, runtime, process and entry-assembly facts of the running process.
/// </summary>
public sealed class SystemInfoService : ISystemInfoService
{
    public SystemInfoSnapshot GetSnapshot(DiagnosticsEndpointRuntimeInfo? diagnostics = null)
    {
        // The handle is disposed when the call ends; the working set, thread count and StartTime
        // are read from it.
        using var process = Process.GetCurrentProcess();
        // Uptime is now minus the process start converted to UTC, and the managed heap figure is
        // read without forcing a collection.
        return new SystemInfoSnapshot(
            DateTime.UtcNow,
            RuntimeInformation.OSDescription,
            RuntimeInformation.OSArchitecture.ToString(),
            RuntimeInformation.ProcessArchitecture.ToString(),
            RuntimeInformation.FrameworkDescription,
            Environment.ProcessId,
            process.WorkingSet64,
            GC.GetTotalMemory(forceFullCollection: false),
            process.Threads.Count,
            (DateTime.UtcNow - process.StartTime.ToUniversalTime()).TotalSeconds,
            Environment.MachineName,
            diagnostics);
    }

    /// <summary>
    /// App facts beyond the entry assembly's name (app key, bundle) belong to the host and stay null here.
    /// </summary>
    public DiagnosticsIdentitySnapshot GetIdentitySnapshot(DiagnosticsEndpointRuntimeInfo? diagnostics = null)
    {
        var entry = Assembly.GetEntryAssembly();
        var name = entry?.GetName();
        // Location can be empty, as for a single-file app; it then becomes null, and no last-write
        // time is read.
        var location = string.IsNullOrEmpty(entry?.Location) ? null : entry.Location;
        using var process = Process.GetCurrentProcess();
        // Unlike GetSnapshot, a missing endpoint info is replaced by one that reports the endpoint
        // as not running, with no port, URL or start time.
        return new DiagnosticsIdentitySnapshot(
            new DiagnosticsAppIdentityInfo(null, null, null, null, name?.Name, null, null, null, null, null),
            new DiagnosticsProcessIdentityInfo(
                Environment.ProcessId,
                Environment.ProcessPath,
                Environment.CurrentDirectory,
                AppContext.BaseDirectory,
                null,
                process.StartTime.ToUniversalTime(),
                Environment.MachineName),
            new DiagnosticsBuildIdentityInfo(
                name?.Name,
                name?.Version?.ToString(),
                entry?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion,
                entry?.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version,
                location,
                location is null ? null : File.GetLastWriteTimeUtc(location)),
            diagnostics ?? new DiagnosticsEndpointRuntimeInfo(false, null, null, null));
    }

    public void ForceGc()
    {
        // The second collection reclaims objects whose finalizers ran during the wait.
        GC.Collect();
        GC.WaitForPendingFinalizers();
        GC.Collect();
    }
}
