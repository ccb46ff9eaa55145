/*
 * Produces the ordered list of ports a diagnostics listener should try. It first yields a
 * consecutive block starting at the requested port or 61001, then ports the operating system hands
 * out on loopback. Ports are yielded lazily and never repeated.
 */
using System.Net;
using System.Net.Sockets;

namespace BrinoRex.Core.Services.Diagnostics;

internal static class DiagnosticsPortAllocator
{
    internal const int DefaultStartingPort = 61001;
    internal const int SequentialFallbackCount = 20;
    internal const int RandomFallbackCount = 8;

    /// <summary>
    /// As an iterator, the argument checks run on the first MoveNext, not at the call. A null or 0
    /// request with the defaults yields 61001 through 61021, 21 ports because the end is inclusive,
    /// then up to 8 system ports. A request of 65530 stops at 65535. Repeated system ports are
    /// skipped, so fewer than randomFallbackCount may follow.
    /// </summary>
    public static IEnumerable<int> BuildCandidatePorts(
        int? requestedPort,
        int sequentialFallbackCount = SequentialFallbackCount,
        int randomFallbackCount = RandomFallbackCount)
    {
        if (requestedPort is < 0 or > IPEndPoint.MaxPort)
        {
            throw new ArgumentOutOfRangeException(
                nameof(requestedPort),
                requestedPort,
                "Diagnostics port must be between 0 and 65535.");
        }

        if (sequentialFallbackCount < 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(sequentialFallbackCount),
                sequentialFallbackCount,
                "Sequential fallback count must be non-negative.");
        }

        if (randomFallbackCount < 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(randomFallbackCount),
                randomFallbackCount,
                "Random fallback count must be non-negative.");
        }

        // A positive explicit request is tried first, followed by the ports
        // after it and then by ports assigned by the operating system.
        var seen = new HashSet<int>();
        var sequentialStart = requestedPort is > 0
            ? requestedPort.Value
            : DefaultStartingPort;
        var maxSequentialPort = Math.Min(
            IPEndPoint.MaxPort,
            sequentialStart + sequentialFallbackCount);
        for (var candidatePort = sequentialStart;
            candidatePort <= maxSequentialPort;
            candidatePort++)
        {
            if (seen.Add(candidatePort))
            {
                yield return candidatePort;
            }
        }

        for (var index = 0; index < randomFallbackCount; index++)
        {
            var randomPort = GetAvailablePort();
            if (seen.Add(randomPort))
            {
                yield return randomPort;
            }
        }
    }

    /// <summary>
    /// Binding loopback port 0 makes the system pick a free port; the listener is stopped on
    /// dispose, releasing the port before the caller binds it.
    /// </summary>
    private static int GetAvailablePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }
}
