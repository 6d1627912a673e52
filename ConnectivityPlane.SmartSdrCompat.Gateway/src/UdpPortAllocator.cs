using System.Collections.Concurrent;
using ConnectivityPlane.Contracts;

namespace ConnectivityPlane.SmartSdrCompat.Gateway;

/// <summary>
/// Per-session UDP port bindings: the gateway port the radio streams a session's VITA to, and the
/// port the operator's program asked for with <c>client udpport</c>.
/// </summary>
public sealed class UdpPortAllocator
{
    private readonly ConcurrentDictionary<Guid, UdpPortAllocation> _allocations = new();

    public UdpPortAllocator(UdpPortRange range)
    {
        Range = range;
    }

    /// <summary>Range for ports handed out per session; fixed registrations may lie outside it.</summary>
    public UdpPortRange Range { get; }

    /// <summary>
    /// Binds the session to a fixed gateway port, replacing its earlier binding. Several sessions
    /// may share one port; 0 for the client port means the program has not named one yet.
    /// </summary>
    public UdpPortAllocation RegisterFixedPort(Guid sessionId, int serverPort, int clientRequestedPort)
    {
        var allocation = new UdpPortAllocation
        {
            SessionId = sessionId,
            ClientRequestedPort = clientRequestedPort,
            ServerAllocatedPort = serverPort,
            AllocatedAt = DateTimeOffset.UtcNow
        };
        _allocations[sessionId] = allocation;
        return allocation;
    }

    public UdpPortAllocation? GetAllocation(Guid sessionId) => _allocations.GetValueOrDefault(sessionId);

    public void ReleaseSession(Guid sessionId) => _allocations.TryRemove(sessionId, out _);
}
