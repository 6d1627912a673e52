using System;

namespace ConnectivityPlane.Contracts;

/// <summary>
/// Immutable value object for port range constraints.
/// </summary>
public readonly record struct UdpPortRange
{
    /// <summary>
    /// Minimum port in allocatable range.
    /// </summary>
    public int MinPort { get; }

    /// <summary>
    /// Maximum port in allocatable range.
    /// </summary>
    public int MaxPort { get; }

    /// <summary>
    /// Construct port range with validation.
    /// </summary>
    public UdpPortRange(int minPort, int maxPort)
    {
        // Both bounds are validated against 1-65535 before comparing them, so each bad argument
        // gets its own range error.
        if (minPort < 1 || minPort > 65535)
            throw new ArgumentOutOfRangeException(nameof(minPort), "Port must be 1-65535");
        if (maxPort < 1 || maxPort > 65535)
            throw new ArgumentOutOfRangeException(nameof(maxPort), "Port must be 1-65535");
        // Equal bounds are allowed and give a range of exactly one port.
        if (minPort > maxPort)
            throw new ArgumentException("minPort cannot be greater than maxPort");

        // The default struct value skips this constructor, leaving both bounds 0 and Count 1.
        MinPort = minPort;
        MaxPort = maxPort;
    }

    /// <summary>
    /// True if port is within this range (inclusive).
    /// </summary>
    public bool Contains(int port) => port >= MinPort && port <= MaxPort;

    /// <summary>
    /// Number of ports in this range.
    /// </summary>
    public int Count => MaxPort - MinPort + 1;
}
