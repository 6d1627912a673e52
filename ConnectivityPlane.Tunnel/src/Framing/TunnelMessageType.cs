namespace ConnectivityPlane.Tunnel.Framing;

/// <summary>
/// Tunnel protocol message types.
/// </summary>
public enum TunnelMessageType : byte
{
    /// <summary>
    /// Values are grouped by range: handshake, liveness, data, then teardown.
    /// </summary>
    ClientHello = 1,
    ServerHello = 2,
    ServerReject = 3,

    Ping = 16,
    Pong = 17,

    Data = 32,

    Close = 240
}
