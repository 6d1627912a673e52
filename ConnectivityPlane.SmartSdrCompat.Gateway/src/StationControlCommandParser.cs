/*
 * Runs a set of independent regexes over one command line and returns (command, flag) observations
 * in a fixed order: amplifier, tuner mode, tuner bypass, TX antenna, tune, interlock. One line can
 * yield several entries. Only the amplifier and tuner entries carry a parsed on/off flag; the
 * others are always reported as true. A line that matches nothing yields an empty list.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace ConnectivityPlane.SmartSdrCompat.Gateway;

/// <summary>
/// Maps a Flex command sentence onto station-control observations:
/// <c>amplifier set operate=0/1</c>, <c>tgxl set …</c> (mode and bypass),
/// <c>slice set … txant=</c>, tune starts and interlock setting changes.
/// </summary>
public static partial class StationControlCommandParser
{
    /// <summary>
    /// The [^\n]* lets operate= appear anywhere later on the same line, after other key=value
    /// pairs.
    /// </summary>
    [GeneratedRegex(@"\bamplifier\s+set\b[^\n]*\boperate\s*=\s*(\d+)", RegexOptions.IgnoreCase)]
    private static partial Regex AmplifierPattern();

    [GeneratedRegex(@"\btgxl\s+set\b", RegexOptions.IgnoreCase)]
    private static partial Regex TunerSetPattern();

    [GeneratedRegex(@"\bmode\s*=\s*(\d+)", RegexOptions.IgnoreCase)]
    private static partial Regex TunerModePattern();

    [GeneratedRegex(@"\bbypass\s*=\s*(\d+)", RegexOptions.IgnoreCase)]
    private static partial Regex TunerBypassPattern();

    /// <summary>
    /// Accepts the short form "slice s". Only the presence of txant= counts; its value is not read.
    /// </summary>
    [GeneratedRegex(@"\bslice\s+(?:set|s)\s+\S+[^\n]*\btxant\s*=", RegexOptions.IgnoreCase)]
    private static partial Regex TxAntennaPattern();

    // atu start, tgxl autotune, or transmit set tune switched on.
    [GeneratedRegex(@"\batu\s+start\b|\btgxl\s+autotune\b|\btransmit\s+(?:set\s+)?tune\s*=?\s*0*1\b", RegexOptions.IgnoreCase)]
    private static partial Regex TunePattern();

    // Interlock fields ending in _enable(d), _delay or _polarity.
    [GeneratedRegex(@"\binterlock\s+(?:set\s+)?[^\n]*\b\w*(?:_enabled?|_delay|_polarity)\s*=", RegexOptions.IgnoreCase)]
    private static partial Regex InterlockPattern();

    /// <summary>
    /// Any nonzero digit means on. "0" and "000" trim to empty and give false, while "01" and "10"
    /// both trim to "1" and give true.
    /// </summary>
    private static bool IsOn(string digits) => digits.Trim('0').Length > 0;

    public static IReadOnlyList<(StationControlCommand Command, bool Value)> Parse(string line)
    {
        // The list is created on the first match, so a line with no matches allocates nothing
        // here.
        List<(StationControlCommand, bool)>? found = null;

        var amplifier = AmplifierPattern().Match(line);
        if (amplifier.Success)
        {
            (found ??= []).Add((StationControlCommand.AmplifierOperate, IsOn(amplifier.Groups[1].Value)));
        }

        // Mode and bypass are read only inside a tgxl set command, so a mode= on any other command
        // is not taken as a tuner mode.
        if (TunerSetPattern().IsMatch(line))
        {
            var mode = TunerModePattern().Match(line);
            if (mode.Success)
            {
                (found ??= []).Add((StationControlCommand.TunerOperate, IsOn(mode.Groups[1].Value)));
            }

            var bypass = TunerBypassPattern().Match(line);
            if (bypass.Success)
            {
                (found ??= []).Add((StationControlCommand.TunerBypass, IsOn(bypass.Groups[1].Value)));
            }
        }

        if (TxAntennaPattern().IsMatch(line))
        {
            (found ??= []).Add((StationControlCommand.RadioTxAntenna, true));
        }

        if (TunePattern().IsMatch(line))
        {
            (found ??= []).Add((StationControlCommand.Tune, true));
        }

        if (InterlockPattern().IsMatch(line))
        {
            (found ??= []).Add((StationControlCommand.InterlockSetting, true));
        }

        // With no matches, an empty collection expression of the declared type is returned instead
        // of null.
        return found ?? (IReadOnlyList<(StationControlCommand, bool)>)[];
    }
}
