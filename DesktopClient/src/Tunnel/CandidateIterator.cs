/*
 * Picks the first ICE candidate that yields a usable tunnel transport. TryConnectAsync sorts the
 * candidates once by priority and then runs fixed passes: keyed agent candidates on their own
 * transport, then unkeyed TcpTls, native TCP and UDP candidates, and finally TCP retries against
 * the UDP addresses. Each pass hands a candidate to a per-transport helper, which resolves the
 * address, builds a TcpTransport or UdpTransport and reports the outcome as a
 * CandidateConnectionResult with attempt count 0. The caller then stamps the running count onto
 * that result. PunchedTransport is state shared with whoever sets it, and every UDP attempt reuses
 * it when present. GetEndpointsFromCandidates is a separate static helper that lists UDP endpoints
 * without connecting.
 */
using System.Collections.Immutable;
using System.Net;
using System.Net.Sockets;
using DesktopClient.Api;
using ConnectivityPlane.Tunnel.Transport;
using Microsoft.Extensions.Logging;

namespace DesktopClient.Tunnel;

/// <summary>
/// Iterates through ICE candidates in priority order for establishing tunnel connections.
/// </summary>
public sealed class CandidateIterator
{
    /// <summary>
    /// May be null; every log call goes through ?. so the iterator runs without logging.
    /// </summary>
    private readonly ILogger<CandidateIterator>? _logger;

    /// <summary>Default timeout for each candidate attempt.</summary>
    public static readonly TimeSpan DefaultCandidateTimeout = TimeSpan.FromSeconds(10);

    public CandidateIterator(ILogger<CandidateIterator>? logger = null)
    {
        _logger = logger;
    }

    /// <summary>
    /// Optional UdpTransport already bound and hole-punched by NatTraversalCoordinator.
    /// When set, TryUdpCandidateAsync reuses the punched transport instead of opening a new socket.
    /// </summary>
    public ConnectivityPlane.Tunnel.Transport.UdpTransport? PunchedTransport { get; set; }

    /// <summary>
    /// Try candidates in priority order until one succeeds.
    /// </summary>
    public async Task<CandidateConnectionResult> TryConnectAsync(
        ImmutableArray<IceCandidateDto> candidates,
        TimeSpan? candidateTimeout = null,
        CancellationToken cancellationToken = default)
    {
        // The timeout applies to each attempt, not to the whole run, and it only bounds the
        // TCP/TLS connect, not DNS. With the 10 s default, three unreachable TCP candidates can
        // take about 30 s plus lookup time.
        var timeout = candidateTimeout ?? DefaultCandidateTimeout;
        // Counts attempts across all passes. Helpers always report 0, and each success or final
        // failure is given this running total.
        var attemptCount = 0;

        // Covers both an uninitialised (default) array and an empty one, returning before any LINQ
        // runs over it.
        if (candidates.IsDefaultOrEmpty)
        {
            return CandidateConnectionResult.Failed("No ICE candidates provided", 0);
        }

        // Sort by priority (highest first)
        var sortedCandidates = candidates.OrderByDescending(c => c.Priority).ToList();
        // sortedCandidates is built once, and every pass filters it. OrderByDescending is stable,
        // so equal priorities keep their input order. Priority decides order only within a pass;
        // pass order wins across passes.
        _logger?.LogInformation("Starting ICE candidate iteration with {CandidateCount} candidates, timeout: {Timeout}s",
            sortedCandidates.Count, timeout.TotalSeconds);

        // Pass 0: Agent (keyed) candidates tried directly with their own transport.
        // Keyed candidates whose address parses as an IP with no plausible route from this machine are skipped.
        var keyedCandidates = sortedCandidates.Where(c => !string.IsNullOrEmpty(c.GatewayPublicKeyBase64)).ToList();
        // Only literal IP addresses are checked for a route. Hostnames are kept because they
        // cannot be judged without resolving them. A skipped keyed candidate is never retried,
        // since passes 1–4 exclude keyed candidates.
        var reachableKeyedCandidates = keyedCandidates.Where(c =>
        {
            if (IPAddress.TryParse(c.Address, out var ip))
                return LocalReachability.IsPlausiblyReachable(ip);
            return true;
        }).ToList();
        // The difference is the number of keyed candidates dropped as unreachable, used only for
        // the debug log.
        var skippedKeyed = keyedCandidates.Count - reachableKeyedCandidates.Count;
        if (skippedKeyed > 0)
            _logger?.LogDebug("Pass 0: skipping {Skipped} agent LAN candidate(s) with no route from this machine", skippedKeyed);

        _logger?.LogDebug("Pass 0: Trying {Count} agent (keyed) candidates", reachableKeyedCandidates.Count);
        // Keyed candidates of any transport are tried here in priority order, each dispatched by
        // its own transport type.
        foreach (var candidate in reachableKeyedCandidates)
        {
            // The helpers catch every exception, including cancellation, and return it as a
            // failure. A cancel during an attempt therefore surfaces here on the next iteration of
            // any pass, or as a Failed result if that was the last candidate.
            cancellationToken.ThrowIfCancellationRequested();

            attemptCount++;

            var result = await TryCandidateByTransportAsync(candidate, timeout, cancellationToken).ConfigureAwait(false);
            if (result.Success)
            {
                _logger?.LogInformation(
                    "Connected via agent candidate {Transport} to {Address}:{Port} (attempt {Attempt})",
                    candidate.Transport, candidate.Address, candidate.Port, attemptCount);
                // The with-expression copies the result with the running count. For example, two
                // failing keyed candidates followed by a TcpTls success yield AttemptCount 3.
                return result with { AttemptCount = attemptCount };
            }

            _logger?.LogDebug("Agent candidate {Address}:{Port} failed: {Error}",
                candidate.Address, candidate.Port, result.ErrorMessage);
        }

        // Pass 1: TcpTls candidates (best for corporate networks)
        var tcpTlsCandidates = sortedCandidates.Where(c => c.IsTcpTls && string.IsNullOrEmpty(c.GatewayPublicKeyBase64)).ToList();
        _logger?.LogDebug("Pass 1: Trying {Count} TcpTls candidates", tcpTlsCandidates.Count);

        // Only unkeyed TcpTls candidates run here; keyed ones were already handled in pass 0.
        foreach (var candidate in tcpTlsCandidates)
        {
            cancellationToken.ThrowIfCancellationRequested();

            attemptCount++;

            var result = await TryTcpTlsCandidateAsync(candidate, timeout, cancellationToken).ConfigureAwait(false);
            if (result.Success)
            {
                _logger?.LogInformation("Connected via TcpTls to {Address}:{Port} (attempt {Attempt})",
                    candidate.Address, candidate.Port, attemptCount);
                return result with { AttemptCount = attemptCount };
            }

            _logger?.LogDebug("TcpTls candidate {Address}:{Port} failed: {Error}",
                candidate.Address, candidate.Port, result.ErrorMessage);
        }

        // Pass 2: Native TCP candidates (raw)
        var tcpCandidates = sortedCandidates.Where(c => c.IsTcp && string.IsNullOrEmpty(c.GatewayPublicKeyBase64)).ToList();
        _logger?.LogDebug("Pass 2: Trying {Count} native TCP candidates", tcpCandidates.Count);

        // Native TCP attempts use the same helper that pass 4 uses for its fallback.
        foreach (var candidate in tcpCandidates)
        {
            cancellationToken.ThrowIfCancellationRequested();

            attemptCount++;

            var result = await TryTcpCandidateAsync(candidate, timeout, cancellationToken).ConfigureAwait(false);
            if (result.Success)
            {
                _logger?.LogInformation("Connected via TCP to {Address}:{Port} (attempt {Attempt})",
                    candidate.Address, candidate.Port, attemptCount);
                return result with { AttemptCount = attemptCount };
            }

            _logger?.LogDebug("TCP candidate {Address}:{Port} failed: {Error}",
                candidate.Address, candidate.Port, result.ErrorMessage);
        }

        // Pass 3: UDP candidates without an agent key.
        var udpCandidates = sortedCandidates.Where(c => c.IsUdp && string.IsNullOrEmpty(c.GatewayPublicKeyBase64)).ToList();
        _logger?.LogDebug("Pass 3: Trying {Count} UDP candidates", udpCandidates.Count);

        // The UDP helper sends nothing. It succeeds as soon as the address resolves and a
        // transport is available, so the first resolvable UDP candidate ends the search. Pass 4 is
        // reached only when every UDP attempt fails to resolve or throws.
        foreach (var candidate in udpCandidates)
        {
            cancellationToken.ThrowIfCancellationRequested();

            attemptCount++;

            var result = await TryUdpCandidateAsync(candidate, timeout, cancellationToken).ConfigureAwait(false);
            if (result.Success)
            {
                _logger?.LogInformation("Connected via UDP to {Address}:{Port} (attempt {Attempt})",
                    candidate.Address, candidate.Port, attemptCount);
                return result with { AttemptCount = attemptCount };
            }

            _logger?.LogDebug("UDP candidate {Address}:{Port} failed: {Error}",
                candidate.Address, candidate.Port, result.ErrorMessage);
        }

        // Pass 4: TCP fallback — try UDP candidates as TCP connections to the same address and port.
        // This allows clients behind restricted corporate networks to connect via TCP
        // when only UDP candidates are available.
        _logger?.LogDebug("Pass 4: Trying TCP fallback on {Count} UDP candidate addresses", udpCandidates.Count);
        
        // Reuses the unkeyed UDP list, and each entry counts as a fresh attempt. Two UDP
        // candidates failing in pass 3 and again here give an attempt count of 4.
        foreach (var candidate in udpCandidates)
        {
            cancellationToken.ThrowIfCancellationRequested();

            attemptCount++;

            // Convert UDP candidate to TCP candidate (same address, TCP transport)
            var tcpFallbackCandidate = candidate with { Transport = "Tcp" };
            // The copy changes only Transport. TryTcpCandidateAsync is called directly, so the TCP
            // path is taken whatever the candidate's flags say.
            var result = await TryTcpCandidateAsync(tcpFallbackCandidate, timeout, cancellationToken).ConfigureAwait(false);
            if (result.Success)
            {
                _logger?.LogInformation("Connected via TCP fallback to {Address}:{Port} (attempt {Attempt})",
                    candidate.Address, candidate.Port, attemptCount);
                // Overrides the "Tcp" set by the helper so callers can tell a fallback connection
                // from a native TCP candidate.
                return result with { AttemptCount = attemptCount, TransportType = "TcpFallback" };
            }

            _logger?.LogDebug("TCP fallback to {Address}:{Port} failed: {Error}",
                candidate.Address, candidate.Port, result.ErrorMessage);
        }

        _logger?.LogWarning("All {AttemptCount} ICE candidate connection attempts failed", attemptCount);
        // The count can be 0, for example when the only candidates were keyed and all were
        // filtered as unreachable.
        return CandidateConnectionResult.Failed($"All {attemptCount} candidate connection attempts failed", attemptCount);
    }

    /// <summary>
    /// Try a candidate using the appropriate transport type.
    /// </summary>
    private Task<CandidateConnectionResult> TryCandidateByTransportAsync(IceCandidateDto candidate, TimeSpan timeout, CancellationToken cancellationToken)
    {
        // Checks TcpTls before Tcp. Any candidate that is neither, including an unrecognised
        // transport, goes down the UDP path.
        if (candidate.IsTcpTls)
            return TryTcpTlsCandidateAsync(candidate, timeout, cancellationToken);
        if (candidate.IsTcp)
            return TryTcpCandidateAsync(candidate, timeout, cancellationToken);
        return TryUdpCandidateAsync(candidate, timeout, cancellationToken);
    }

    /// <summary>
    /// Try to connect via UDP candidate.
    /// </summary>
    private async Task<CandidateConnectionResult> TryUdpCandidateAsync(
        IceCandidateDto candidate,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        // All failures, including DNS errors, bind errors and cancellation, are turned into a
        // Failed result rather than thrown.
        try
        {
            // Resolve address
            if (!IPAddress.TryParse(candidate.Address, out var ipAddress))
            {
                // Only the first resolved address is used. An empty result is reported as a
                // resolution failure.
                var addresses = await Dns.GetHostAddressesAsync(candidate.Address, cancellationToken).ConfigureAwait(false);
                if (addresses.Length == 0)
                {
                    return CandidateConnectionResult.Failed($"Cannot resolve {candidate.Address}", 0);
                }
                ipAddress = addresses[0];
            }

            var endpoint = new IPEndPoint(ipAddress, candidate.Port);

            // Reuse the transport that hole-punched the NAT before the handshake when available.
            var udpTransport = PunchedTransport;
            // A hole-punched transport is shared, not created here. The same instance is returned
            // for every UDP success. Without it, a new socket is bound to any IPv4 address.
            if (udpTransport is null)
            {
                udpTransport = new UdpTransport();
                udpTransport.BindAny(AddressFamily.InterNetwork);
            }

            // Return the transport
            return CandidateConnectionResult.Succeeded(udpTransport, candidate, "Udp", 0);
        }
        catch (Exception ex)
        {
            // Attempt count 0; TryConnectAsync stamps the real value.
            return CandidateConnectionResult.Failed(ex.Message, 0);
        }
    }

    /// <summary>
    /// Try to connect via TCP candidate.
    /// </summary>
    private async Task<CandidateConnectionResult> TryTcpCandidateAsync(
        IceCandidateDto candidate,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        // Declared outside the try so the catch block can dispose a transport that was created
        // before the failure.
        TcpTransport? transport = null;

        try
        {
            // Resolve address
            if (!IPAddress.TryParse(candidate.Address, out var ipAddress))
            {
                var addresses = await Dns.GetHostAddressesAsync(candidate.Address, cancellationToken).ConfigureAwait(false);
                if (addresses.Length == 0)
                {
                    return CandidateConnectionResult.Failed($"Cannot resolve {candidate.Address}", 0);
                }
                ipAddress = addresses[0];
            }

            var endpoint = new IPEndPoint(ipAddress, candidate.Port);

            // Create and connect TCP transport
            transport = new TcpTransport();

            // The per-candidate timeout bounds this connect; the earlier DNS lookup is not
            // included.
            await transport.ConnectAsync(endpoint, timeout, cancellationToken).ConfigureAwait(false);

            // Disposes the socket before reporting failure so nothing is left open when no
            // transport is handed back.
            if (!transport.IsConnected)
            {
                await transport.DisposeAsync();
                return CandidateConnectionResult.Failed("Connection failed", 0);
            }

            // Success - return the transport
            return CandidateConnectionResult.Succeeded(transport, candidate, "Tcp", 0);
        }
        catch (Exception ex)
        {
            // Still null when the failure happened during DNS resolution, before any transport
            // existed.
            if (transport != null)
            {
                await transport.DisposeAsync();
            }
            // On success, ownership of the transport passes to the caller through the result; on
            // failure, nothing is returned to dispose.
            return CandidateConnectionResult.Failed(ex.Message, 0);
        }
    }

    /// <summary>
    /// Try to connect via TcpTls candidate (TLS over TCP - bypasses corporate firewalls).
    /// </summary>
    private async Task<CandidateConnectionResult> TryTcpTlsCandidateAsync(
        IceCandidateDto candidate,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        // Same resolve, connect and dispose-on-failure pattern as the plain TCP helper, with a TLS
        // handshake added.
        TcpTransport? transport = null;

        try
        {
            // Resolve address
            if (!IPAddress.TryParse(candidate.Address, out var ipAddress))
            {
                var addresses = await Dns.GetHostAddressesAsync(candidate.Address, cancellationToken).ConfigureAwait(false);
                if (addresses.Length == 0)
                {
                    return CandidateConnectionResult.Failed($"Cannot resolve {candidate.Address}", 0);
                }
                ipAddress = addresses[0];
            }

            var endpoint = new IPEndPoint(ipAddress, candidate.Port);

            // Create and connect TCP followed by TLS
            transport = new TcpTransport();

            // Connect with TLS - the hostname used for SNI
            var tlsHostname = candidate.TlsHostname ?? candidate.Address;
            // SNI uses TlsHostname when set and otherwise falls back to the candidate's Address
            // string, which may be a literal IP.
            await transport.ConnectWithTlsAsync(endpoint, tlsHostname, timeout, cancellationToken).ConfigureAwait(false);

            // A handshake that completes without leaving the transport connected is still a
            // failure, and the socket is released.
            if (!transport.IsConnected)
            {
                await transport.DisposeAsync();
                return CandidateConnectionResult.Failed("TLS connection failed", 0);
            }

            // Success - return the transport
            return CandidateConnectionResult.Succeeded(transport, candidate, "TcpTls", 0);
        }
        catch (Exception ex)
        {
            if (transport != null)
            {
                await transport.DisposeAsync();
            }
            // Exceptions from either the TCP connect or the TLS handshake end up here with their
            // message.
            return CandidateConnectionResult.Failed(ex.Message, 0);
        }
    }

    /// <summary>
    /// Get list of endpoints to try from available candidates.
    /// </summary>
    public static List<EndPoint> GetEndpointsFromCandidates(ImmutableArray<IceCandidateDto> candidates)
    {
        // Unlike TryConnectAsync, this lists endpoints without connecting and returns them in
        // priority order.
        var endpoints = new List<EndPoint>();

        foreach (var candidate in candidates.OrderByDescending(c => c.Priority))
        {
            // Only UDP candidates contribute; TCP and TcpTls entries are ignored.
            if (candidate.IsUdp)
            {
                if (IPAddress.TryParse(candidate.Address, out var ip))
                {
                    endpoints.Add(new IPEndPoint(ip, candidate.Port));
                }
                else
                {
                    try
                    {
                        // NOTE: synchronous GetHostAddresses can block; acceptable here.
                        var resolved = Dns.GetHostAddresses(candidate.Address);
                        // Unlike the connect helpers, every resolved address is added. A hostname
                        // with two addresses yields two endpoints on the same port.
                        foreach (var addr in resolved)
                        {
                            endpoints.Add(new IPEndPoint(addr, candidate.Port));
                        }
                    }
                    catch
                    {
                        // Ignore unresolved addresses; caller can still proceed with other ICE candidates.
                    }
                }
            }
        }

        // Empty when there are no UDP candidates or none of them resolve.
        return endpoints;
    }

    /// <summary>
    /// Result of candidate connection attempt.
    /// </summary>
    public sealed record CandidateConnectionResult
    {
        /// <summary>
        /// Required, so every instance states its outcome; the two factories below set it.
        /// </summary>
        public required bool Success { get; init; }
        /// <summary>
        /// Non-null only on success. The caller owns a created TcpTransport or UdpTransport, but a
        /// reused PunchedTransport is shared.
        /// </summary>
        public ITunnelTransport? Transport { get; init; }
        public IceCandidateDto? UsedCandidate { get; init; }
        /// <summary>
        /// One of "Udp", "Tcp", "TcpTls" or "TcpFallback" on success, and null on failure.
        /// </summary>
        public string? TransportType { get; init; }
        /// <summary>
        /// Set only on failure; it holds an exception message or a fixed reason.
        /// </summary>
        public string? ErrorMessage { get; init; }
        /// <summary>
        /// Helpers pass 0 here; TryConnectAsync replaces it with the total across passes.
        /// </summary>
        public int AttemptCount { get; init; }

        /// <summary>
        /// Builds a success result and leaves ErrorMessage null.
        /// </summary>
        public static CandidateConnectionResult Succeeded(ITunnelTransport transport, IceCandidateDto candidate, string transportType, int attemptCount)
        {
            return new CandidateConnectionResult
            {
                Success = true,
                Transport = transport,
                UsedCandidate = candidate,
                TransportType = transportType,
                AttemptCount = attemptCount
            };
        }

        /// <summary>
        /// Builds a failure result with no transport, candidate or transport type.
        /// </summary>
        public static CandidateConnectionResult Failed(string error, int attemptCount)
        {
            return new CandidateConnectionResult
            {
                Success = false,
                ErrorMessage = error,
                AttemptCount = attemptCount
            };
        }
    }
}
