/*
 * Sync strategies, also usable as the filter for strategy-limited sync runs: realtime, periodic or
 * manual.
 */
namespace BrinoRex.Core.Sync;

public enum SyncStrategy
{
    Realtime,
    Periodic,
    Manual
}
