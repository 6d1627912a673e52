using System.Buffers.Binary;
using ConnectivityPlane.Contracts;

namespace ConnectivityPlane.Tunnel.Multiplexing;

/// <summary>
/// Header of a multiplexer frame (9 bytes): version, frame type, flags,
/// channel ID (big-endian u16), sequence (big-endian u32).
/// </summary>
public readonly record struct MuxFrameHeader(
    byte Version,
    MuxFrameType FrameType,
    byte Flags,
    ChannelId ChannelId,
    uint Sequence)
{
    public const int HeaderSize = 9;
    public const byte CurrentVersion = 1;

    /// <summary>
    /// Flag bit 1 marks an LZ4-compressed payload.
    /// </summary>
    public bool IsCompressed => (Flags & 1) != 0;
}

/// <summary>
/// A multiplexer frame: header plus payload, carried in one tunnel data packet.
/// </summary>
public sealed class MuxFrame
{
    public MuxFrameHeader Header { get; }
    public ReadOnlyMemory<byte> Payload { get; }

    public int TotalSize => MuxFrameHeader.HeaderSize + Payload.Length;

    private MuxFrame(MuxFrameHeader header, ReadOnlyMemory<byte> payload)
    {
        Header = header;
        Payload = payload;
    }

    public static MuxFrame Create(ChannelId channelId, MuxFrameType type, uint sequence, ReadOnlyMemory<byte> payload, byte flags = 0)
        => new(new MuxFrameHeader(MuxFrameHeader.CurrentVersion, type, flags, channelId, sequence), payload);

    public static MuxFrame CreateData(ChannelId channelId, uint sequence, ReadOnlyMemory<byte> payload)
        => Create(channelId, MuxFrameType.Data, sequence, payload);

    /// <summary>
    /// OPEN payload: channel type, direction, initial window (big-endian u32).
    /// </summary>
    public static MuxFrame CreateOpen(ChannelId channelId, uint sequence, ChannelType type, ChannelDirection direction, uint window)
    {
        var payload = new byte[6];
        payload[0] = (byte)type;
        payload[1] = (byte)direction;
        BinaryPrimitives.WriteUInt32BigEndian(payload.AsSpan(2), window);
        return Create(channelId, MuxFrameType.Open, sequence, payload);
    }

    public static MuxFrame CreateOpenAck(ChannelId channelId, uint sequence, uint window)
    {
        var payload = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(payload, window);
        return Create(channelId, MuxFrameType.OpenAck, sequence, payload);
    }

    public static MuxFrame CreateClose(ChannelId channelId, uint sequence, int reasonCode)
        => Create(channelId, MuxFrameType.Close, sequence, ReasonPayload(reasonCode));

    public static MuxFrame CreateCloseAck(ChannelId channelId, uint sequence)
        => Create(channelId, MuxFrameType.CloseAck, sequence, ReadOnlyMemory<byte>.Empty);

    public static MuxFrame CreateReset(ChannelId channelId, uint sequence, int reasonCode)
        => Create(channelId, MuxFrameType.Reset, sequence, ReasonPayload(reasonCode));

    private static byte[] ReasonPayload(int reasonCode)
    {
        var payload = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(payload, reasonCode);
        return payload;
    }

    /// <summary>
    /// Reads the reason code of a CLOSE or RESET frame; 6200 when the payload holds none.
    /// </summary>
    public int ParseReasonCode()
        => Payload.Length >= 4 ? BinaryPrimitives.ReadInt32BigEndian(Payload.Span) : ReasonCodes.Close.NormalClose;

    /// <summary>
    /// Reads the payload of an OPEN frame.
    /// </summary>
    public (ChannelType Type, ChannelDirection Direction, uint Window) ParseOpenPayload()
    {
        var span = Payload.Span;
        if (span.Length < 6)
            throw new InvalidOperationException("OPEN payload too short");

        return ((ChannelType)span[0], (ChannelDirection)span[1], BinaryPrimitives.ReadUInt32BigEndian(span[2..]));
    }

    public void WriteTo(Span<byte> destination)
    {
        destination[0] = Header.Version;
        destination[1] = (byte)Header.FrameType;
        destination[2] = Header.Flags;
        BinaryPrimitives.WriteUInt16BigEndian(destination[3..], Header.ChannelId.Value);
        BinaryPrimitives.WriteUInt32BigEndian(destination[5..], Header.Sequence);
        Payload.Span.CopyTo(destination[MuxFrameHeader.HeaderSize..]);
    }

    /// <summary>
    /// Parses a frame. The payload is copied, so the frame outlives the receive buffer.
    /// </summary>
    public static bool TryParse(ReadOnlySpan<byte> data, out MuxFrame? frame)
    {
        if (data.Length < MuxFrameHeader.HeaderSize)
        {
            frame = null;
            return false;
        }

        var header = new MuxFrameHeader(
            data[0],
            (MuxFrameType)data[1],
            data[2],
            new ChannelId(BinaryPrimitives.ReadUInt16BigEndian(data[3..])),
            BinaryPrimitives.ReadUInt32BigEndian(data[5..]));
        frame = new MuxFrame(header, data[MuxFrameHeader.HeaderSize..].ToArray());
        return true;
    }
}
