/*
 * Packs and unpacks the fixed 24-byte control message header. Create stamps CurrentVersion onto a
 * new header, WriteTo lays its fields into a caller's buffer, and ReadFrom or TryReadFrom rebuild
 * a header from received bytes; TryReadFrom reports a short buffer with false instead of an
 * exception.
 */
using System.Buffers.Binary;

namespace ConnectivityPlane.Contracts;

/// <summary>
/// Header for all control channel messages (24 bytes fixed).
/// Encoding:
///   [0]     version
///   [1]     message type
///   [2-3]   flags (ushort, big-endian)
///   [4-19]  correlation ID (Guid, 16 bytes)
///   [20-23] payload length (uint, big-endian)
/// </summary>
public readonly record struct ControlMessageHeader
{
    public const int Size = 24;
    public const byte CurrentVersion = 1;

    public byte Version { get; init; }
    public ControlMessageType MessageType { get; init; }
    public ushort Flags { get; init; }
    public Guid CorrelationId { get; init; }
    public uint PayloadLength { get; init; }

    public static ControlMessageHeader Create(
        ControlMessageType messageType,
        Guid correlationId,
        uint payloadLength,
        ushort flags = 0)
    {
        return new ControlMessageHeader
        {
            Version = CurrentVersion,
            MessageType = messageType,
            Flags = flags,
            CorrelationId = correlationId,
            PayloadLength = payloadLength
        };
    }

    public void WriteTo(Span<byte> buffer)
    {
        // Only a minimum length is enforced; bytes past offset 23 are left untouched, so a larger
        // buffer can hold the payload right after the header.
        if (buffer.Length < Size)
            throw new ArgumentException($"Buffer too small. Need {Size} bytes, got {buffer.Length}");

        buffer[0] = Version;
        // The enum is stored as its underlying byte; ReadFrom casts any byte back, even one the
        // enum does not name.
        buffer[1] = (byte)MessageType;
        BinaryPrimitives.WriteUInt16BigEndian(buffer[2..], Flags);
        // The Guid uses .NET's own 16-byte layout, not big-endian; new Guid(span) in ReadFrom
        // reads that same layout, so a written header reads back unchanged.
        CorrelationId.TryWriteBytes(buffer[4..]);
        BinaryPrimitives.WriteUInt32BigEndian(buffer[20..], PayloadLength);
    }

    public static ControlMessageHeader ReadFrom(ReadOnlySpan<byte> buffer)
    {
        if (buffer.Length < Size)
            throw new ArgumentException($"Buffer too small. Need {Size} bytes, got {buffer.Length}");

        return new ControlMessageHeader
        {
            Version = buffer[0],
            MessageType = (ControlMessageType)buffer[1],
            Flags = BinaryPrimitives.ReadUInt16BigEndian(buffer[2..]),
            CorrelationId = new Guid(buffer[4..20]),
            PayloadLength = BinaryPrimitives.ReadUInt32BigEndian(buffer[20..])
        };
    }

    public static bool TryReadFrom(ReadOnlySpan<byte> buffer, out ControlMessageHeader header)
    {
        if (buffer.Length < Size)
        {
            // The out header is all zeros here, so callers must check the return value before
            // using it.
            header = default;
            return false;
        }

        header = ReadFrom(buffer);
        return true;
    }
}
