using System;
using System.Text;
using System.Text.RegularExpressions;

namespace ConnectivityPlane.Contracts;

/// <summary>
/// UDP control port command payload following the gateway control port pattern.
/// Represents a client request to allocate/reserve a UDP port on the gateway.
/// </summary>
public sealed record UdpPortCommand
{
    /// <summary>
    /// Requested UDP port number (1-65535). Gateway command payload: "client udpport {PORT}".
    /// </summary>
    public required int RequestedPort { get; init; }

    /// <summary>
    /// Zero-indexed offset in original data where command was detected.
    /// </summary>
    public required int OriginalOffset { get; init; }

    /// <summary>
    /// Length of the matched command string (for buffer consumption calculation).
    /// </summary>
    public required int OriginalLength { get; init; }

    /// <summary>
    /// Parses raw byte data for the "client udpport {PORT}" pattern.
    /// </summary>
    public static bool TryParse(ReadOnlySpan<byte> data, out UdpPortCommand? command)
    {
        command = null;

        if (data.IsEmpty)
            return false;

        // Offset and length come from the decoded string; ASCII maps one byte to one char, so they
        // also index the byte span.
        var asciiDataOwned = Encoding.ASCII.GetString(data);
        var match = UdpPortPattern.Match(asciiDataOwned);

        if (!match.Success)
            return false;

        // Digit runs too long for int fail TryParse and are rejected, as are 0 and values above
        // 65535.
        if (!int.TryParse(match.Groups[1].Value, out var port) || port < 1 || port > 65535)
            return false;

        command = new UdpPortCommand
        {
            RequestedPort = port,
            OriginalOffset = match.Index,
            OriginalLength = match.Length
        };

        return true;
    }

    /// <summary>
    /// Only the first match is used; matching ignores case and allows any whitespace between words,
    /// so "CLIENT  UDPPORT 5000" parses.
    /// </summary>
    private static readonly Regex UdpPortPattern = new(@"client\s+udpport\s+(\d+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
}
