using System.Net;
using System.Security.Cryptography;
using ConnectivityPlane.Contracts;
using ConnectivityPlane.Tunnel.Transport;
using Microsoft.Extensions.Logging;

namespace ConnectivityPlane.Tunnel.Nat;

/// <summary>
/// Opens a NAT mapping towards a peer by sending punch probes from the tunnel's own socket.
/// Probes are shorter than a tunnel header, so the peer's tunnel drops them.
/// </summary>
public sealed class NatPuncher
{
    private static readonly TimeSpan PunchInterval = TimeSpan.FromMilliseconds(100);

    private readonly ITunnelTransport _transport;
    private readonly ILogger? _logger;

    public NatPuncher(ITunnelTransport transport, ILogger? logger = null)
    {
        _transport = transport;
        _logger = logger;
    }

    /// <summary>
    /// Sends punch probes to <paramref name="target"/> until <paramref name="duration"/> has passed.
    /// </summary>
    public async Task PunchAsync(IPEndPoint target, TimeSpan duration, CancellationToken ct = default)
    {
        var probe = new byte[NatProbeProtocol.RequestSize];
        NatProbeProtocol.WriteRequest(probe, NatProbeProtocol.MessageType.Punch, RandomNumberGenerator.GetBytes(NatProbeProtocol.NonceLength));
        _logger?.LogDebug("Punching towards {Target} for {Duration}", target, duration);

        var end = DateTimeOffset.UtcNow + duration;
        var sent = 0;
        while (DateTimeOffset.UtcNow < end)
        {
            await _transport.SendAsync(probe, target, ct).ConfigureAwait(false);
            sent++;
            await Task.Delay(PunchInterval, ct).ConfigureAwait(false);
        }

        _logger?.LogDebug("Sent {Count} punch probes to {Target}", sent, target);
    }

    /// <summary>
    /// Parses an "ip:port" endpoint; host names and missing ports are refused.
    /// </summary>
    public static bool TryParseEndpoint(string value, out IPEndPoint? endpoint)
    {
        if (IPEndPoint.TryParse(value, out endpoint) && endpoint.Port != 0)
        {
            return true;
        }

        endpoint = null;
        return false;
    }
}
