/*
 * Exposes system and identity snapshots, each taking optional diagnostics endpoint runtime info,
 * plus a call that forces garbage collection.
 */
namespace BrinoRex.Core.Services.Diagnostics;

public interface ISystemInfoService
{
    SystemInfoSnapshot GetSnapshot(DiagnosticsEndpointRuntimeInfo? diagnostics = null);
    DiagnosticsIdentitySnapshot GetIdentitySnapshot(DiagnosticsEndpointRuntimeInfo? diagnostics = null);
    void ForceGc();
}
