/*
 * Defines the client's TCP tunnel message, its wire form and the channel contract that carries it.
 * Factory methods build one message per kind and fill only the fields that kind uses. ToBytes
 * writes a fixed 45-byte header followed by the payload, and TryParse reads back that same layout.
 * ITcpTunnelChannel sends messages by connection id and returns received ones already parsed.
 */
namespace ConnectivityPlane.SmartSdrCompat.Client;

/// <summary>
/// Client-side implementation of TCP tunnel message types.
/// </summary>
public enum TcpTunnelMessageType : byte
{
    /// <summary>
    /// These byte values are written as the first byte of each serialized message, so renumbering
    /// them changes the wire format.
    /// </summary>
    Connect = 0x01,
    Connected = 0x02,
    Data = 0x03,
    Disconnected = 0x04,
    Error = 0x05
}

/// <summary>Represents a TCP tunnel message exchanged between client and server.</summary>
public sealed class TcpTunnelMessage
{
    public required TcpTunnelMessageType Type { get; init; }
    public required Guid ConnectionId { get; init; }
    public Guid SessionId { get; init; }
    /// <summary>
    /// Only Connect sets Port and SessionId, and only Error sets ReasonCode; fields a factory
    /// leaves unset serialize as zero.
    /// </summary>
    public int Port { get; init; }
    public ReadOnlyMemory<byte> Data { get; init; }
    public int ReasonCode { get; init; }

    public static TcpTunnelMessage Connect(Guid connectionId, Guid sessionId, int port) => new()
    {
        Type = TcpTunnelMessageType.Connect,
        ConnectionId = connectionId,
        SessionId = sessionId,
        Port = port
    };

    public static TcpTunnelMessage Connected(Guid connectionId) => new()
    {
        Type = TcpTunnelMessageType.Connected,
        ConnectionId = connectionId
    };

    public static TcpTunnelMessage DataMessage(Guid connectionId, ReadOnlyMemory<byte> data) => new()
    {
        Type = TcpTunnelMessageType.Data,
        ConnectionId = connectionId,
        Data = data
    };

    public static TcpTunnelMessage Disconnected(Guid connectionId) => new()
    {
        Type = TcpTunnelMessageType.Disconnected,
        ConnectionId = connectionId
    };

    public static TcpTunnelMessage Error(Guid connectionId, int reasonCode) => new()
    {
        Type = TcpTunnelMessageType.Error,
        ConnectionId = connectionId,
        ReasonCode = reasonCode
    };

    public byte[] ToBytes()
    {
        var dataLength = Data.Length;
        // The header is the type byte, two 16-byte Guids, then Port, ReasonCode and payload length
        // as 4-byte ints, so a 10-byte payload gives 45 + 10 = 55 bytes.
        var totalLength = 1 + 16 + 16 + 4 + 4 + 4 + dataLength;
        var bytes = new byte[totalLength];
        var offset = 0;

        bytes[offset++] = (byte)Type;
        // The array is sized exactly for header plus payload, so each fixed-width write fits at
        // its offset.
        ConnectionId.TryWriteBytes(bytes.AsSpan(offset));
        offset += 16;
        SessionId.TryWriteBytes(bytes.AsSpan(offset));
        offset += 16;
        // BitConverter writes in host byte order, so both ends must share that order for TryParse
        // to read the same values.
        BitConverter.TryWriteBytes(bytes.AsSpan(offset), Port);
        offset += 4;
        BitConverter.TryWriteBytes(bytes.AsSpan(offset), ReasonCode);
        offset += 4;
        BitConverter.TryWriteBytes(bytes.AsSpan(offset), dataLength);
        offset += 4;

        // An empty payload leaves a length field of 0 and a header-only 45-byte message.
        if (dataLength > 0)
            Data.Span.CopyTo(bytes.AsSpan(offset));

        return bytes;
    }

    /// <summary>Parses bytes into a TCP tunnel message.</summary>
    public static bool TryParse(ReadOnlySpan<byte> bytes, out TcpTunnelMessage? message)
    {
        message = null;

        // Minimum: 1 + 16 + 16 + 4 + 4 + 4 = 45 bytes
        if (bytes.Length < 45)
            return false;

        var offset = 0;
        // Any byte is accepted as the type, including values with no named member.
        var type = (TcpTunnelMessageType)bytes[offset++];
        var connectionId = new Guid(bytes.Slice(offset, 16));
        offset += 16;
        var sessionId = new Guid(bytes.Slice(offset, 16));
        offset += 16;
        var port = BitConverter.ToInt32(bytes.Slice(offset, 4));
        offset += 4;
        var reasonCode = BitConverter.ToInt32(bytes.Slice(offset, 4));
        offset += 4;
        var dataLength = BitConverter.ToInt32(bytes.Slice(offset, 4));
        offset += 4;

        // Input shorter than the declared payload fails, bytes past the payload are ignored, and a
        // negative length field yields an empty payload.
        if (bytes.Length - offset < dataLength)
            return false;

        // The payload is copied into its own array, so the message stays valid after the input
        // span's buffer is reused.
        var data = dataLength > 0
            ? bytes.Slice(offset, dataLength).ToArray()
            : Array.Empty<byte>();

        message = new TcpTunnelMessage
        {
            Type = type,
            ConnectionId = connectionId,
            SessionId = sessionId,
            Port = port,
            ReasonCode = reasonCode,
            Data = data
        };

        return true;
    }
}

/// <summary>
/// Client-side abstraction for the TCP tunnel control channel.
/// Provides a structured interface for TCP connection management
/// over the multiplexed control transport.
/// </summary>
public interface ITcpTunnelChannel
{
    /// <summary>Sends a TCP connect request.</summary>
    ValueTask SendConnectAsync(Guid connectionId, int port, CancellationToken cancellationToken = default);

    /// <summary>Sends a TCP connected response.</summary>
    ValueTask SendConnectedAsync(Guid connectionId, CancellationToken cancellationToken = default);

    /// <summary>Sends TCP data.</summary>
    ValueTask SendDataAsync(Guid connectionId, ReadOnlyMemory<byte> data, CancellationToken cancellationToken = default);

    /// <summary>Sends a TCP disconnect.</summary>
    ValueTask SendDisconnectAsync(Guid connectionId, CancellationToken cancellationToken = default);

    /// <summary>Receives the next TCP tunnel message.</summary>
    ValueTask<TcpTunnelMessage> ReceiveAsync(CancellationToken cancellationToken = default);

    /// <summary>Whether the channel is currently open.</summary>
    bool IsConnected { get; }
}
