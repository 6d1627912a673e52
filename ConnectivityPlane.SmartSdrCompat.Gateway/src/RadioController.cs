/*
 * Source-generated, case-insensitive regexes that spot transmit-keying commands, TX audio stream
 * declarations, and DAX receive streams with their channel.
 */
using System.Text.RegularExpressions;

namespace ConnectivityPlane.SmartSdrCompat.Gateway;

public sealed partial class RadioController
{
    /// <summary>
    /// Matches values like "ptt=1" or "mox 01"; "0" never matches.
    /// </summary>
    [GeneratedRegex(
        @"\bxmit\s*=?\s*0*1\b|\bmox\s*=?\s*0*1\b|\btransmit\s*=?\s*0*1\b|\bptt\s*=?\s*0*1\b|\btransmit\s+(?:set\s+)?tune\s*=?\s*0*1\b|\batu\s+start\b|\btgxl\s+autotune\b|\bcwx\b|\bcw\s+(?:key|ptt)\s*=?\s*0*1\b",
        RegexOptions.IgnoreCase)]
    internal static partial Regex KeyCommandRegex();

    /// <summary>
    /// Group 1 is the hex stream id, group 2 the TX type.
    /// </summary>
    [GeneratedRegex(
        @"\bstream\s+0x([0-9A-Fa-f]+)\s+type=(remote_audio_tx|dax_tx)",
        RegexOptions.IgnoreCase)]
    private static partial Regex DaxStreamRegex();

    /// <summary>
    /// Group 1 is the hex id, group 2 the decimal channel.
    /// </summary>
    [GeneratedRegex(
        @"\b(?:audio_)?stream\s+0x([0-9A-Fa-f]+)\b.*?\btype=dax_rx\b.*?\bdax(?:_channel)?=(\d+)",
        RegexOptions.IgnoreCase)]
    internal static partial Regex DaxChannelRegex();
}
