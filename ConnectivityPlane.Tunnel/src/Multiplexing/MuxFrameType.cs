namespace ConnectivityPlane.Tunnel.Multiplexing;

/// <summary>
/// Multiplexer frame types (inner protocol).
/// </summary>
public enum MuxFrameType : byte
{
    /// <summary>
    /// No member is zero, so a default value matches no frame type.
    /// </summary>
    Open = 1,
    OpenAck = 2,

    Data = 16,
    Ack = 17,

    Close = 32,
    CloseAck = 33,

    Reset = 48
}
