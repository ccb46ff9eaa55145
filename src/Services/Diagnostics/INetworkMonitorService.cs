/*
 * Declares a network monitor contract that exposes the recorded requests and their count, a Clear
 * call, and an event raised with each completed request entry.
 */
using System;
using System.Collections.Generic;

namespace BrinoRex.Core.Services.Diagnostics
{
    public interface INetworkMonitorService
    {
        IReadOnlyList<NetworkRequestEntry> GetRequests();

        void Clear();

        int Count { get; }

        event Action<NetworkRequestEntry> OnRequestCompleted;
    }
}
