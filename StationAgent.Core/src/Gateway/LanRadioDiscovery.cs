using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.Logging;

namespace StationAgent.Core.Gateway;

/// <summary>
/// A radio visible over the LAN, for the "available to my radio" list.
/// </summary>
public sealed record LanRadio
{
    /// <summary>Serial number — the radio's stable identity.</summary>
    public required string SerialNumber { get; init; }

    /// <summary>Hardware model, e.g. <c>FLEX-6400</c>.</summary>
    public required string Model { get; init; }

    /// <summary>The radio's address on the LAN.</summary>
    public required string IpAddress { get; init; }

    /// <summary>The operator-visible nickname; may be empty.</summary>
    public string Nickname { get; init; } = "";

    /// <summary>When the radio was last heard. Entries age out so that a power-cycled radio
    /// disappears from the list rather than lingering.</summary>
    public DateTimeOffset LastSeen { get; init; }
}

/// <summary>
/// Listens for the UDP broadcasts a nearby radio already sends on port 4992, so that a
/// station running the agent can show the operator which radios are on the LAN.
///
/// This is a second listener, not another SmartSDR: two processes may both receive each
/// broadcast (datagram sockets fan out), and UDP has no per-port session. Binding 4992
/// itself does not conflict with a running SmartSDR.
///
/// Discovery is only useful when the agent shares a subnet with the radio. Across a subnet
/// a broadcast is not delivered — that limitation is inherent to the technique, and is why
/// the rendezvous advertisement remains the authoritative route to a remote station.
/// </summary>
public sealed class LanRadioDiscovery : IAsyncDisposable
{
    /// <summary>The port FlexRadio discovery broadcasts use.</summary>
    public const int DiscoveryPort = 4992;

    /// <summary>
    /// A radio not heard for this long drops out of GetRadios; its entry stays in the dictionary
    /// and reappears on its next broadcast.
    /// </summary>
    private static readonly TimeSpan StaleAfter = TimeSpan.FromSeconds(30);

    private readonly ILogger _logger;
    /// <summary>
    /// Keyed by serial number without regard to case, so one radio announced with differing case
    /// stays a single entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, LanRadio> _radios = new(StringComparer.OrdinalIgnoreCase);
    private readonly CancellationTokenSource _cts = new();

    private UdpClient? _socket;
    private Task? _receiveLoop;

    public LanRadioDiscovery(ILogger logger)
    {
        _logger = logger;
    }

    /// <summary>Fired when the set of discovered radios changes (someone appeared or
    /// re-addressed).</summary>
    public event Action? RadiosChanged;

    /// <summary>The radios currently considered present — heard recently.</summary>
    public IReadOnlyList<LanRadio> GetRadios()
    {
        // Filtering at read time means staleness needs no timer; a radio heard 31 seconds ago is
        // omitted, one heard 29 seconds ago is kept.
        var cutoff = DateTimeOffset.UtcNow - StaleAfter;
        return _radios.Values
            .Where(r => r.LastSeen >= cutoff)
            .OrderBy(r => r.SerialNumber, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public void Start()
    {
        // A second call after a successful start is ignored; after a failed bind _socket stays
        // null, so Start may try again.
        if (_socket is not null) return;

        UdpClient? socket = null;
        try
        {
            socket = new UdpClient();
            // A second listener on a port something else has bound: this is what allows a
            // machine with SmartSDR already running on 4992 to listen at all.
            socket.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            // Bound on all interfaces so a broadcast arriving on any adapter is received.
            socket.Client.Bind(new IPEndPoint(IPAddress.Any, DiscoveryPort));
            socket.EnableBroadcast = true;
            _socket = socket;

            // The loop reads _socket, so the field must be assigned before the task starts.
            _receiveLoop = Task.Run(() => ReceiveLoopAsync(_cts.Token));
            _logger.LogInformation("LAN radio discovery listening on UDP {Port}", DiscoveryPort);
        }
        catch (Exception ex)
        {
            // The socket that could not be set up is released, so a later Start binds afresh.
            socket?.Dispose();
            // Discovery is a convenience. If the port cannot be bound the agent still works
            // for a remote radio; it just cannot enumerate the LAN.
            _logger.LogWarning(ex, "Could not listen for radio discovery on UDP {Port}; no local radios will be offered",
                DiscoveryPort);
        }
    }

    private async Task ReceiveLoopAsync(CancellationToken ct)
    {
        var socket = _socket!;

        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Cancellation surfaces here as OperationCanceledException and ends the loop.
                var result = await socket.ReceiveAsync(ct);
                var radio = TryParse(result.Buffer);
                if (radio is null) continue;

                // TryGetValue is true when the serial was already held, so the event below fires
                // for a serial not held before or for a changed address.
                var isNew = _radios.TryGetValue(radio.SerialNumber, out var prior);
                // Every datagram replaces the entry, which refreshes LastSeen even when nothing is
                // announced.
                _radios[radio.SerialNumber] = radio;

                // Announce only when something the operator would see has changed; a routine
                // status heartbeat should not make the selector redraw.
                if (!isNew || prior!.IpAddress != radio.IpAddress)
                {
                    _logger.LogInformation("Discovered radio {Model} {Serial} at {Ip}",
                        radio.Model, radio.SerialNumber, radio.IpAddress);
                    RadiosChanged?.Invoke();
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                // A single bad receive is logged and the loop carries on, so one failure does not
                // stop discovery.
                _logger.LogDebug(ex, "Discovery receive failed");
            }
        }
    }

    /// <summary>
    /// Parses a discovery datagram. The format is a 28-byte binary header followed by a
    /// space-separated run of <c>key=value</c> pairs within a null-padded field.
    /// </summary>
    internal static LanRadio? TryParse(byte[] datagram)
    {
        // Everything of interest is in the text tail; a datagram without it is not a radio
        // announcement.
        if (datagram.Length <= 28) return null;

        // Bytes after the 28-byte header are read as ASCII; the trailing null padding is removed
        // before splitting.
        var tail = Encoding.ASCII.GetString(datagram, 28, datagram.Length - 28).TrimEnd('\0');
        // A cheap check that drops datagrams with no serial before building the dictionary.
        if (!tail.Contains("serial=", StringComparison.OrdinalIgnoreCase)) return null;

        var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in tail.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = pair.IndexOf('=');
            // A pair with no '=' or starting with '=' is skipped; a repeated key keeps its last
            // value, and the value may be empty.
            if (eq > 0) fields[pair[..eq]] = pair[(eq + 1)..];
        }

        if (!fields.TryGetValue("serial", out var serial) || string.IsNullOrWhiteSpace(serial))
            return null;
        // The address must parse as an IP address, or the datagram is dropped rather than listed
        // with a bad address.
        if (!fields.TryGetValue("ip", out var ip) || !IPAddress.TryParse(ip, out _))
            return null;

        return new LanRadio
        {
            SerialNumber = serial,
            Model = fields.GetValueOrDefault("model", "FLEX"),
            IpAddress = ip,
            // Nicknames may contain spaces, which the discovery format cannot carry raw.
            Nickname = fields.GetValueOrDefault("nickname", "").Replace('_', ' '),
            LastSeen = DateTimeOffset.UtcNow,
        };
    }

    public async ValueTask DisposeAsync()
    {
        // Cancel before closing the socket so the loop sees cancellation and exits instead of
        // logging the failure.
        if (!_cts.IsCancellationRequested) await _cts.CancelAsync();

        // Closing the socket is what unblocks ReceiveAsync.
        _socket?.Dispose();
        _socket = null;

        if (_receiveLoop is not null)
        {
            // Waiting for the loop ensures no callback runs after the token source is disposed
            // below.
            try { await _receiveLoop; }
            catch (OperationCanceledException) { }
        }

        _cts.Dispose();
    }
}
