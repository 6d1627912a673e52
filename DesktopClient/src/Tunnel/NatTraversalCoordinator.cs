using System.Net;
using System.Net.Sockets;
using ConnectivityPlane.Contracts;
using ConnectivityPlane.Tunnel.Nat;
using ConnectivityPlane.Tunnel.Transport;
using DesktopClient.Api;
using Microsoft.Extensions.Logging;

namespace DesktopClient.Tunnel;

/// <summary>
/// Client side of NAT traversal.
///
/// Three steps, in the order that matters:
/// 1. Open a UDP socket ourselves and ask a reflector what public endpoint it sees.
/// 2. Report that endpoint to the station agent so it can punch back.
/// 3. Punch each of its UDP candidates from that same socket.
///
/// The socket returned is handed to the caller, so the traversed binding is the one that carries traffic.
/// </summary>
public sealed class NatTraversalCoordinator
{
    private static readonly TimeSpan ClientPunchDuration = TimeSpan.FromSeconds(3);

    private readonly ILogger? logger;

    public NatTraversalCoordinator(ILogger? logger = null)
    {
        this.logger = logger;
    }

    /// <summary>
    /// Returns a traversed transport, or null.
    /// NOT disposed: ownership passes to the caller.
    /// </summary>
    public async Task<UdpTransport?> PrepareAsync(
        IReadOnlyList<IceCandidateDto> keyedCandidates,
        NatTraversalContext context,
        CancellationToken ct = default)
    {
        // Keep only UDP candidates with a parseable, routable address.
        var udpTargets = keyedCandidates
            .Where(c => !c.IsTcp && !c.IsTcpTls)
            .Select(c => IPAddress.TryParse(c.Address, out var ip) ? new IPEndPoint(ip, c.Port) : null)
            .Where(e => e is not null && LocalReachability.IsRoutable(e.Address))
            .Select(e => e!)
            .ToList();

        if (udpTargets.Count == 0)
        {
            logger?.LogDebug("No routable agent UDP candidates; skipping NAT traversal");
            return null;
        }

        if (!NatPuncher.TryParseEndpoint(context.ReflectorEndpoint, out var reflector)
            && !TryResolve(context.ReflectorEndpoint, out reflector))
        {
            logger?.LogDebug("Reflector endpoint '{Endpoint}' unusable; skipping NAT traversal", context.ReflectorEndpoint);
            return null;
        }

        // Our own socket, bound to an ephemeral port.
        var transport = new UdpTransport();
        // Binding is IPv4 only, which matches TryResolve keeping only IPv4 addresses.
        transport.BindAny(AddressFamily.InterNetwork);

        var discovery = new ReflexiveEndpointDiscovery(transport, logger);

        using var pump = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The pump must be running before discovery starts, because reflector replies only reach
        // the discovery through TryHandleResponse in this loop.
        var pumpTask = PumpAsync(transport, discovery, pump.Token);

        try
        {
            var publicEndpoint = await discovery.DiscoverAsync(reflector, attempts: 3, ct: ct);
            if (publicEndpoint is null)
            {
                logger?.LogInformation("No public endpoint discovered; connecting without NAT traversal");
                // The bound socket is still returned, and the caller owns it even without a public
                // endpoint.
                return transport;
            }

            // Report it before punching, so the agent can punch back towards it.
            try
            {
                await context.ReportEndpointAsync(publicEndpoint, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                logger?.LogWarning(ex, "Could not ask the station agent to punch back; trying one-sided anyway");
            }

            var puncher = new NatPuncher(transport, logger);
            foreach (var target in udpTargets)
            {
                // Punches run one after another, so four targets take about 4 × 3 s = 12 s.
                await puncher.PunchAsync(target, ClientPunchDuration, ct);
            }

            return transport;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            await transport.DisposeAsync();
            throw;
        }
        catch (Exception ex)
        {
            logger?.LogWarning(ex, "NAT traversal failed; connecting without it");
            await transport.DisposeAsync();
            return null;
        }
        finally
        {
            // This runs on every path, including success, so no background reader is left on the
            // socket once the caller owns it.
            await pump.CancelAsync();
            // Awaiting the pump ensures it has stopped before the socket is returned or disposed.
            // Its expected cancellation is swallowed here.
            try { await pumpTask; } catch (OperationCanceledException) { }
        }
    }

    /// <summary>
    /// Reads the traversal socket until cancelled and passes probe replies to the discovery.
    /// </summary>
    private static async Task PumpAsync(UdpTransport transport, ReflexiveEndpointDiscovery discovery, CancellationToken ct)
    {
        var buffer = new byte[2048];
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var result = await transport.ReceiveAsync(buffer, ct);
                var datagram = buffer.AsSpan(0, result.BytesReceived);

                // Only probes are handled here; everything else is dropped.
                if (NatProbeProtocol.IsProbe(datagram))
                {
                    discovery.TryHandleResponse(datagram);
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch
            {
                // A transient receive/handle error should not stop the pump.
            }
        }
    }

    private static bool TryResolve(string value, out IPEndPoint? endpoint)
    {
        endpoint = null;
        var colon = value.LastIndexOf(':');
        // The last colon splits host from port, so "host:3478" gives port 3478. An empty host or a
        // port outside 0–65535 is rejected.
        if (colon <= 0 || !ushort.TryParse(value[(colon + 1)..], out var port))
        {
            return false;
        }

        try
        {
            var address = Dns.GetHostAddresses(value[..colon])
                .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
            if (address is null)
            {
                return false;
            }

            endpoint = new IPEndPoint(address, port);
            return true;
        }
        catch
        {
            return false;
        }
    }
}
