/*
 * Controls a realtime hint service through asynchronous start, restart and stop calls, and reports
 * whether it is running.
 */
using BrinoRex.Core.Storage;

namespace BrinoRex.Core.Sync;

public interface ISyncRealtimeHintService
{
    bool IsRunning { get; }

    Task StartAsync(CancellationToken cancellationToken = default);

    Task RestartAsync(CancellationToken cancellationToken = default);

    Task StopAsync(CancellationToken cancellationToken = default);
}
