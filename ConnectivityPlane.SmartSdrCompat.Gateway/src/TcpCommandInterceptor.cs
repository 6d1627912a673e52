using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using ConnectivityPlane.Contracts;
using Microsoft.Extensions.Logging;

namespace ConnectivityPlane.SmartSdrCompat.Gateway;

/// <summary>
/// Applies the station's per-session rules to the radio's TCP API as <see cref="GatewayTcpBridge"/>
/// relays it: <c>client udpport</c> is pointed at the session's VITA port, keying and
/// station-control commands are refused while TX is blocked, tuning is held to the allowed bands,
/// and keying is reported through <see cref="OnTxStateChanged"/>. From the radio's side it learns
/// the session's DAX RX streams; from the program's side its meter subscription.
/// </summary>
public sealed partial class TcpCommandInterceptor
{
    /// <summary>Amateur bands by name, in kHz, as <see cref="TxBand"/> lists them.</summary>
    private static readonly (string Name, double LowKHz, double HighKHz)[] Bands =
    [
        ("160m", 1810, 2000), ("80m", 3500, 4000), ("60m", 5330, 5405.5), ("40m", 7000, 7300),
        ("30m", 10100, 10150), ("20m", 14000, 14350), ("17m", 18068, 18168), ("15m", 21000, 21450),
        ("12m", 24890, 24990), ("10m", 28000, 29700), ("6m", 50000, 54000), ("2m", 144000, 148000),
        ("70cm", 420000, 450000)
    ];

    private readonly UdpPortAllocator _portAllocator;
    private readonly ILogger<TcpCommandInterceptor>? _logger;
    private readonly ConcurrentDictionary<Guid, int> _vitaPorts = new();
    private readonly ConcurrentDictionary<Guid, bool> _txBlocked = new();
    private readonly ConcurrentDictionary<Guid, ImmutableHashSet<string>> _allowedBands = new();
    private readonly ConcurrentDictionary<Guid, bool> _meterSubscribers = new();
    private readonly ConcurrentDictionary<Guid, ConcurrentDictionary<uint, bool>> _daxStreams = new();

    public TcpCommandInterceptor(UdpPortAllocator portAllocator, ILogger<TcpCommandInterceptor>? logger = null)
    {
        _portAllocator = portAllocator;
        _logger = logger;
    }

    /// <summary>
    /// Called with the session, true for a keying command and false for an unkeying one, and the
    /// time the command passed to the radio.
    /// </summary>
    public Action<Guid, bool, DateTimeOffset>? OnTxStateChanged { get; init; }

    /// <summary>Port the radio streams this session's VITA to; <c>client udpport</c> is rewritten to it.</summary>
    public void SetSessionVitaPort(Guid sessionId, int port) => _vitaPorts[sessionId] = port;

    /// <summary>Forgets the session's VITA port and the DAX streams learned for it.</summary>
    public void ReleaseSessionVitaPort(Guid sessionId)
    {
        _vitaPorts.TryRemove(sessionId, out _);
        _daxStreams.TryRemove(sessionId, out _);
    }

    public void BlockTxForSession(Guid sessionId) => _txBlocked[sessionId] = true;

    public void UnblockTxForSession(Guid sessionId) => _txBlocked.TryRemove(sessionId, out _);

    /// <summary>Bands (e.g. "20m") the session may tune to; without a call every frequency passes.</summary>
    public void SetAllowedBands(Guid sessionId, ImmutableArray<string> bands) =>
        _allowedBands[sessionId] = bands.Select(b => b.Trim().ToLowerInvariant()).ToImmutableHashSet();

    public void ReleaseSessionBands(Guid sessionId) => _allowedBands.TryRemove(sessionId, out _);

    public void ReleaseSessionMeters(Guid sessionId) => _meterSubscribers.TryRemove(sessionId, out _);

    /// <summary>Whether the session's program subscribed to meters (<c>sub meter</c>).</summary>
    public bool IsMeterSubscribed(Guid sessionId) => _meterSubscribers.ContainsKey(sessionId);

    /// <summary>Whether the radio reported the stream as one of the session's DAX RX streams.</summary>
    public bool IsDaxStream(Guid sessionId, uint streamId) =>
        _daxStreams.TryGetValue(sessionId, out var streams) && streams.ContainsKey(streamId);

    /// <summary>
    /// Checks one line from the program (without its newline). Returns the line to send to the
    /// radio, possibly rewritten, or null when it is refused; <paramref name="reply"/> then holds
    /// the error reply for the program. Lines that are no <c>C&lt;seq&gt;|</c> command pass as they are.
    /// </summary>
    public string? InterceptCommand(Guid sessionId, string line, out string? reply)
    {
        reply = null;
        var match = CommandRegex().Match(line);
        if (!match.Success)
            return line;

        var sequence = match.Groups[1].Value;
        var command = match.Groups[2].Value;

        if (_txBlocked.ContainsKey(sessionId) &&
            (RadioController.KeyCommandRegex().IsMatch(command) || StationControlCommandParser.Parse(command).Count > 0))
        {
            _logger?.LogWarning("Refused '{Command}' for session {SessionId}: TX blocked", command, sessionId);
            reply = ErrorReply(sequence, ReasonCodes.FlexTx.NotAuthorized, "Transmit is not permitted for this session");
            return null;
        }

        var tune = TuneFrequencyRegex().Match(command);
        if (tune.Success && _allowedBands.TryGetValue(sessionId, out var bands) && !IsInBands(tune.Groups[1].Value, bands))
        {
            _logger?.LogWarning("Refused '{Command}' for session {SessionId}: outside allowed bands", command, sessionId);
            reply = ErrorReply(sequence, ReasonCodes.FlexTx.BandNotAllowed, "Frequency is outside the bands permitted for this session");
            return null;
        }

        // The program names the port it listens on; the radio is told to stream to the session's
        // VITA port instead, and the program's port is kept as the destination of the media.
        if (_vitaPorts.TryGetValue(sessionId, out var vitaPort) &&
            UdpPortCommand.TryParse(Encoding.Latin1.GetBytes(line), out var udpPort) && udpPort is not null)
        {
            _portAllocator.RegisterFixedPort(sessionId, vitaPort, udpPort.RequestedPort);
            line = line[..udpPort.OriginalOffset] + $"client udpport {vitaPort}" +
                   line[(udpPort.OriginalOffset + udpPort.OriginalLength)..];
        }

        if (MeterSubscribeRegex().IsMatch(command))
            _meterSubscribers[sessionId] = true;
        else if (MeterUnsubscribeRegex().IsMatch(command))
            _meterSubscribers.TryRemove(sessionId, out _);

        if (RadioController.KeyCommandRegex().IsMatch(command))
            OnTxStateChanged?.Invoke(sessionId, true, DateTimeOffset.UtcNow);
        else if (UnkeyCommandRegex().IsMatch(command))
            OnTxStateChanged?.Invoke(sessionId, false, DateTimeOffset.UtcNow);

        return line;
    }

    /// <summary>Reads one line from the radio (without its newline) for the session's DAX RX streams.</summary>
    public void ObserveRadioLine(Guid sessionId, string line)
    {
        var dax = RadioController.DaxChannelRegex().Match(line);
        if (dax.Success && uint.TryParse(dax.Groups[1].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var streamId))
            _daxStreams.GetOrAdd(sessionId, _ => new ConcurrentDictionary<uint, bool>())[streamId] = true;
    }

    private static bool IsInBands(string megahertz, ImmutableHashSet<string> allowed)
    {
        var kilohertz = double.Parse(megahertz, CultureInfo.InvariantCulture) * 1000;
        return Bands.Any(b => kilohertz >= b.LowKHz && kilohertz <= b.HighKHz && allowed.Contains(b.Name));
    }

    private static string ErrorReply(string sequence, int code, string message) => $"R{sequence}|{code:X8}|{message}";

    /// <summary><c>C&lt;seq&gt;|command</c>, also with letters after the C (e.g. <c>CD</c>).</summary>
    [GeneratedRegex(@"^C[A-Z]*(\d+)\|(.*)$", RegexOptions.IgnoreCase)]
    private static partial Regex CommandRegex();

    /// <summary>The frequency in MHz of <c>slice tune N f</c>, <c>slice m f</c> or a <c>freq=</c> on a slice.</summary>
    [GeneratedRegex(@"\bslice\s+(?:(?:tune\s+\d+|m)\s+|(?:set|s|create)\b.*?\bfreq=)(\d+(?:\.\d+)?)", RegexOptions.IgnoreCase)]
    private static partial Regex TuneFrequencyRegex();

    [GeneratedRegex(@"\b(?:xmit|mox|transmit|ptt)\s*=?\s*0+\b", RegexOptions.IgnoreCase)]
    private static partial Regex UnkeyCommandRegex();

    [GeneratedRegex(@"^\s*sub\s+meter\b", RegexOptions.IgnoreCase)]
    private static partial Regex MeterSubscribeRegex();

    [GeneratedRegex(@"^\s*unsub\s+meter\s+all\b", RegexOptions.IgnoreCase)]
    private static partial Regex MeterUnsubscribeRegex();
}
