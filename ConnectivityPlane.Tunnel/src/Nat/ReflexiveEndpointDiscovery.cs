using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using ConnectivityPlane.Contracts;
using ConnectivityPlane.Tunnel.Transport;
using Microsoft.Extensions.Logging;

namespace ConnectivityPlane.Tunnel.Nat;

/// <summary>
/// Learns the public endpoint of a transport by probing a reflector with
/// <see cref="NatProbeProtocol"/>. The reflector's replies arrive on the transport, which
/// another loop reads; that loop passes them to <see cref="TryHandleResponse"/>.
/// </summary>
public sealed class ReflexiveEndpointDiscovery
{
    private static readonly TimeSpan AttemptTimeout = TimeSpan.FromSeconds(1);

    private readonly ITunnelTransport _transport;
    private readonly ILogger? _logger;
    private readonly ConcurrentDictionary<string, TaskCompletionSource<IPEndPoint>> _pending = new();

    public ReflexiveEndpointDiscovery(ITunnelTransport transport, ILogger? logger = null)
    {
        _transport = transport;
        _logger = logger;
    }

    /// <summary>
    /// Sends up to <paramref name="attempts"/> probes, each with a fresh nonce, and returns the
    /// endpoint the reflector observed, or null when none is answered.
    /// </summary>
    public async Task<IPEndPoint?> DiscoverAsync(EndPoint reflector, int attempts = 3, CancellationToken ct = default)
    {
        for (var attempt = 1; attempt <= attempts; attempt++)
        {
            var nonce = RandomNumberGenerator.GetBytes(NatProbeProtocol.NonceLength);
            var key = Convert.ToHexString(nonce);
            var tcs = new TaskCompletionSource<IPEndPoint>(TaskCreationOptions.RunContinuationsAsynchronously);
            _pending[key] = tcs;

            try
            {
                var request = new byte[NatProbeProtocol.RequestSize];
                NatProbeProtocol.WriteRequest(request, NatProbeProtocol.MessageType.Request, nonce);
                await _transport.SendAsync(request, reflector, ct).ConfigureAwait(false);

                var observed = await tcs.Task.WaitAsync(AttemptTimeout, ct).ConfigureAwait(false);
                _logger?.LogInformation("Reflector {Reflector} observed endpoint {Endpoint}", reflector, observed);
                return observed;
            }
            catch (TimeoutException)
            {
                _logger?.LogDebug("No reflector answer (attempt {Attempt}/{Attempts})", attempt, attempts);
            }
            finally
            {
                _pending.TryRemove(key, out _);
            }
        }

        return null;
    }

    /// <summary>
    /// Takes a probe reply; true when it answers a pending probe of this discovery.
    /// </summary>
    public bool TryHandleResponse(ReadOnlySpan<byte> packet)
    {
        Span<byte> nonce = stackalloc byte[NatProbeProtocol.NonceLength];
        if (!NatProbeProtocol.TryReadObservedEndpoint(packet, out var observed) || observed == null
            || !NatProbeProtocol.TryReadNonce(packet, nonce)
            || !_pending.TryGetValue(Convert.ToHexString(nonce), out var tcs))
        {
            return false;
        }

        return tcs.TrySetResult(observed);
    }
}
