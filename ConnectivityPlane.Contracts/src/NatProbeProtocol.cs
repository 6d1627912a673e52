/*
 * Builds and parses small UDP probe packets: a request holding a message type byte and a 16-byte
 * nonce, and a response that echoes the nonce and adds the IPv4 endpoint the server saw.
 * WriteResponse reuses WriteRequest for its first 21 bytes. Every reader checks the magic prefix
 * through IsProbe before reading any field. Writers throw on short buffers; readers return false.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;

namespace ConnectivityPlane.Contracts;

/// <summary>
/// Protocole minimal UDP avant REALITY : le serveur apprend l'IP/port source
/// observé sans révéler la clé Gateway ou des primitives de découverte ami.
/// </summary>
public static class NatProbeProtocol
{
    public const int MagicLength = 4;
    public const int NonceLength = 16;
    /// <summary>
    /// A request is the magic, one type byte, then the nonce: 4 + 1 + 16 = 21 bytes.
    /// </summary>
    public const int RequestSize = MagicLength + sizeof(byte) + NonceLength;
    /// <summary>
    /// A response adds an address-length byte, four IPv4 bytes and a big-endian port to the request
    /// layout: 21 + 1 + 4 + 2 = 28 bytes.
    /// </summary>
    public const int ResponseSize = RequestSize + sizeof(byte) + 4 + sizeof(ushort);

    public static ReadOnlySpan<byte> Magic => "RFXP"u8;

    /// <summary>
    /// Only the magic and type byte (5 bytes) are required here; callers that read the nonce check
    /// for the full 21 bytes.
    /// </summary>
    public static bool IsProbe(ReadOnlySpan<byte> packet)
        => packet.Length >= MagicLength + sizeof(byte) && packet[..MagicLength].SequenceEqual(Magic);

    public static bool TryReadType(ReadOnlySpan<byte> packet, out MessageType type)
    {
        if (!IsProbe(packet))
        {
            type = default;
            return false;
        }

        type = (MessageType)packet[MagicLength];
        // A type byte outside 1..3 returns false, yet type is still set to that raw value.
        return Enum.IsDefined(type);
    }

    public static int WriteRequest(Span<byte> destination, MessageType type, ReadOnlySpan<byte> nonce)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(destination.Length, RequestSize);
        ArgumentOutOfRangeException.ThrowIfNotEqual(nonce.Length, NonceLength);

        Magic.CopyTo(destination);
        destination[MagicLength] = (byte)type;
        nonce.CopyTo(destination[(MagicLength + sizeof(byte))..]);
        return RequestSize;
    }

    public static int WriteResponse(Span<byte> destination, ReadOnlySpan<byte> nonce, IPEndPoint observed)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(destination.Length, ResponseSize);

        // Writes the request layout with type Response so the nonce is echoed; this throws unless
        // the nonce is exactly 16 bytes.
        WriteRequest(destination, MessageType.Response, nonce);
        var offset = RequestSize;
        destination[offset++] = 4;
        // An IPv6 address either fails to fit or writes 16 bytes, so both cases throw.
        if (!observed.Address.TryWriteBytes(destination[offset..], out var bytesWritten) || bytesWritten != 4)
        {
            throw new ArgumentException("Observed address must be IPv4", nameof(observed));
        }

        offset += 4;
        BinaryPrimitives.WriteUInt16BigEndian(destination[offset..], (ushort)observed.Port);
        return ResponseSize;
    }

    public static bool TryReadNonce(ReadOnlySpan<byte> packet, Span<byte> nonce)
    {
        if (!IsProbe(packet) || packet.Length < RequestSize || nonce.Length < NonceLength)
        {
            return false;
        }

        packet.Slice(MagicLength + sizeof(byte), NonceLength).CopyTo(nonce);
        return true;
    }

    public static bool TryReadObservedEndpoint(ReadOnlySpan<byte> packet, out IPEndPoint? endpoint)
    {
        endpoint = null;
        if (!TryReadType(packet, out var type) || type != MessageType.Response)
        {
            return false;
        }

        // Fails on a packet shorter than 28 bytes or an address-length byte other than 4, leaving
        // endpoint null.
        if (packet.Length < ResponseSize || packet[RequestSize] != 4)
        {
            return false;
        }

        var address = new IPAddress(packet.Slice(RequestSize + sizeof(byte), 4));
        var port = BinaryPrimitives.ReadUInt16BigEndian(packet[(RequestSize + sizeof(byte) + 4)..]);
        endpoint = new IPEndPoint(address, port);
        return true;
    }

    public enum MessageType : byte
    {
        Request = 1,
        Response = 2,
        Punch = 3
    }
}
