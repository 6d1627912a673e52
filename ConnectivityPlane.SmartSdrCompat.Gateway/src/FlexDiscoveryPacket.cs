using System.Text;
using System.Text.RegularExpressions;

namespace ConnectivityPlane.SmartSdrCompat.Gateway;

/// <summary>
/// The Flex VITA-49 discovery packet: built for a radio the operator should see, and pointed at
/// another address and port on its way to the local radio-control program.
/// </summary>
public static partial class FlexDiscoveryPacket
{
    /// <summary>The VITA-49 header in front of the key=value payload is 7 words.</summary>
    private const int HeaderLength = 28;

    /// <summary>
    /// Build a Flex VITA-49 discovery packet.
    /// 
    /// [VITA-49 Header (28 bytes)] [Payload]
    /// 
    /// The payload contains "discovery_protocol_version=... key=value key=value..."
    /// padded with null bytes to align to 32-bit word boundary.
    /// </summary>
    public static byte[] Build(
        string model,
        string serialNumber,
        string? firmwareVersion,
        string? nickname,
        string? status,
        int maxClients,
        int activeClients,
        string advertiseIp,
        int port,
        int packetCount)
    {
        // Build the payload with the radio info as space-separated key=value pairs
        var payloadText =
            $"discovery_protocol_version=3.1.0.2 " +
            $"model={model} " +
            $"serial={serialNumber} " +
            $"version={firmwareVersion ?? "3.6.5.2"} " +
            $"nickname={(nickname ?? "RemoteFlex").Replace(' ', '_')} " +
            $"callsign= " +
            $"ip={advertiseIp} " +
            $"port={port} " +
            $"status={status ?? "Available"} " +
            $"inuse_ip= " +
            $"inuse_host= " +
            $"max_licensed_version=v4 " +
            $"radio_license_id={GenerateRadioLicenseId(serialNumber)} " +
            $"fpc_mac= " +
            $"wan_connected=1 " +
            $"licensed_clients={maxClients} " +
            $"available_clients={Math.Max(0, maxClients - activeClients)} " +
            $"max_panadapters={Shared.Contracts.Radio.RadioCapabilities.ForModel(Shared.Contracts.Radio.RadioModel.FromName(model)).MaxPanadapters} " +
            $"available_panadapters={Shared.Contracts.Radio.RadioCapabilities.ForModel(Shared.Contracts.Radio.RadioModel.FromName(model)).MaxPanadapters} " +
            $"max_slices={Shared.Contracts.Radio.RadioCapabilities.ForModel(Shared.Contracts.Radio.RadioModel.FromName(model)).MaxSlices} " +
            $"available_slices={Shared.Contracts.Radio.RadioCapabilities.ForModel(Shared.Contracts.Radio.RadioModel.FromName(model)).MaxSlices} ";

        // Pairs are split on spaces, and only the nickname has its spaces replaced. ASCII encoding
        // turns non-ASCII characters into '?'.
        var payloadBytes = Encoding.ASCII.GetBytes(payloadText);

        // Pad to 32-bit boundary
        var paddedPayload = new byte[((payloadBytes.Length + 3) / 4) * 4];
        // The tail stays zero. E.g. a 301-byte payload becomes 304 bytes with three zero bytes.
        Array.Copy(payloadBytes, paddedPayload, payloadBytes.Length);

        // VITA-49 packet length in 32-bit words
        var wordsCount = (7 + paddedPayload.Length / 4);

        // Build 32-bit header
        // bits 31-28 = packet type (0x3), bit 27 = Class ID present, bits 23-20 = 0x5,
        // bits 19-16 = packet count (mod 16), bits 15-0 = packet length (in words)
        uint hdr0 = (uint)(0x3 << 28 | 1 << 27 | 0x5 << 20) | (uint)((packetCount & 0xF) << 16) | (uint)(wordsCount & 0xFFFF);

        // Remaining header words (24 bytes = 6 words)
        uint reserved1 = 0x00000800;
        uint oui = 0x00001C2D;   // OUI 00-1C-2D
        uint reserved2 = 0x534CFFFF;
        uint reserved3 = 0x00000000;
        uint reserved4 = 0x00000000;
        uint reserved5 = 0x00000000;

        // The header is 7 words, 28 bytes. E.g. a 304-byte payload gives wordsCount 7 + 76 = 83.
        using var ms = new System.IO.MemoryStream();
        using var bw = new System.IO.BinaryWriter(ms);

        // Write 32-bit header
        bw.Write(SwapEndian(hdr0));
        // BinaryWriter always writes little-endian, so each swapped word lands on the wire
        // big-endian.
        bw.Write(SwapEndian(reserved1));
        bw.Write(SwapEndian(oui));
        bw.Write(SwapEndian(reserved2));
        bw.Write(SwapEndian(reserved3));
        bw.Write(SwapEndian(reserved4));
        bw.Write(SwapEndian(reserved5));

        // Write payload
        bw.Write(paddedPayload);

        return ms.ToArray();
    }

    /// <summary>
    /// Returns the packet with its <c>ip=</c> and <c>port=</c> values replaced, re-padded and with
    /// the header's word count set to the new length; other bytes are kept. A datagram with no
    /// payload after the header is returned as it is.
    /// </summary>
    public static byte[] Rewrite(byte[] packet, string ip, int port)
    {
        if (packet.Length <= HeaderLength)
            return packet;

        var text = Encoding.Latin1.GetString(packet, HeaderLength, packet.Length - HeaderLength).TrimEnd('\0');
        text = IpValueRegex().Replace(text, ip);
        text = PortValueRegex().Replace(text, port.ToString());

        var payloadBytes = Encoding.Latin1.GetBytes(text);
        var rewritten = new byte[HeaderLength + ((payloadBytes.Length + 3) / 4) * 4];
        Array.Copy(packet, rewritten, HeaderLength);
        Array.Copy(payloadBytes, 0, rewritten, HeaderLength, payloadBytes.Length);

        // Bits 15-0 of the first header word hold the packet length in words.
        var wordsCount = rewritten.Length / 4;
        rewritten[2] = (byte)(wordsCount >> 8);
        rewritten[3] = (byte)wordsCount;
        return rewritten;
    }

    private static uint SwapEndian(uint value)
    {
        // VITA-49 uses big-endian network byte order
        return ((value & 0x000000FFu) << 24) |
               ((value & 0x0000FF00u) << 8) |
               ((value & 0x00FF0000u) >> 8) |
               ((value & 0xFF000000u) >> 24);
    }

    private static string GenerateRadioLicenseId(string serialNumber)
    {
        // Use a hash of the serial number for license ID
        var hash = serialNumber.GetHashCode();

        // Keeps the low 24 bits of the hash, e.g. 0x12345678 gives 34-56-78. string.GetHashCode is
        // randomized per process on .NET, so the ID stays fixed within one run but differs between
        // runs. A null serial throws here.
        var b1 = (byte)((hash >> 16) & 0xFF);
        var b2 = (byte)((hash >> 8) & 0xFF);
        var b3 = (byte)(hash & 0xFF);

        return $"00-1C-2D-{b1:X2}-{b2:X2}-{b3:X2}";
    }

    /// <summary>The word boundary keeps <c>inuse_ip=</c> out of the match.</summary>
    [GeneratedRegex(@"(?<=\bip=)\S*")]
    private static partial Regex IpValueRegex();

    [GeneratedRegex(@"(?<=\bport=)\S*")]
    private static partial Regex PortValueRegex();
}
