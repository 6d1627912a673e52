namespace ConnectivityPlane.Contracts;

/// <summary>
/// STUN server for NAT reflexive address discovery.
/// </summary>
public sealed record StunServer
{
    /// <summary>
    /// Server hostname or IP address.
    /// </summary>
    public required string Host { get; init; }

    /// <summary>
    /// Server port (default: 3478).
    /// </summary>
    public required ushort Port { get; init; }

    /// <summary>
    /// Creates a new StunServer.
    /// </summary>
    public static StunServer Create(string host, ushort port = 3478)
    {
        // Port defaults to the standard STUN port 3478. A zero host or port is not rejected, so
        // callers must supply valid values.
        return new StunServer { Host = host, Port = port };
    }
}
