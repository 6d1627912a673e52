/*
 * Keeps gateway registrations and rendezvous sessions in memory and answers the rendezvous
 * operations against them, with lifetimes, freshness windows and STUN servers taken from
 * RendezvousConfig. A gateway first registers with a recent, validly signed request and gets back
 * an id and refresh token. Heartbeats then reach the gateway through that id. A client asks for a
 * ticket by station, which creates a session seeded with the gateway's candidates and, if
 * supplied, the client's. One lock guards all three dictionaries, and the two gateway maps index
 * the same registration objects, so they must be updated together.
 */
using System.Collections.Immutable;
using ConnectivityPlane.Contracts;

namespace ConnectivityPlane.Rendezvous.Domain;

/// <summary>
/// Rendezvous service configuration.
/// </summary>
public sealed record RendezvousConfig
{
    public TimeSpan GatewayTokenLifetime { get; init; } = TimeSpan.FromHours(1);
    /// <summary>
    /// Passed to the crypto service as the validity of every ticket issued by RequestTicketAsync.
    /// </summary>
    public TimeSpan TicketValidity { get; init; } = TimeSpan.FromMinutes(5);
    public TimeSpan HeartbeatInterval { get; init; } = TimeSpan.FromSeconds(30);
    public TimeSpan StaleThreshold { get; init; } = TimeSpan.FromSeconds(90);
    public TimeSpan OfflineThreshold { get; init; } = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Bounds the age of a registration request's timestamp; a request older than this is refused
    /// as expired.
    /// </summary>
    public TimeSpan MaxRegistrationAge { get; init; } = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Returned with every successful registration so the gateway can gather its candidates.
    /// </summary>
    public ImmutableArray<StunServer> StunServers { get; init; } =
    [
        StunServer.Create("stun.l.google.com", 19302),
        StunServer.Create("stun1.l.google.com", 19302)
    ];

    /// <summary>
    /// Builds a fresh instance on each access, so every field holds its declared default.
    /// </summary>
    public static RendezvousConfig Default => new();
}

/// <summary>
/// In-memory rendezvous service for prototype and testing.
/// </summary>
public sealed class InMemoryRendezvousService : IRendezvousService
{
    private readonly RendezvousConfig _config;
    private readonly CryptoService _crypto;
    /// <summary>
    /// Keyed by station, so each station has at most one current registration; the same objects
    /// also sit in the map below under their gateway id.
    /// </summary>
    private readonly Dictionary<Guid, GatewayRegistration> _gatewaysByStation;
    private readonly Dictionary<Guid, GatewayRegistration> _gatewaysById;
    /// <summary>
    /// Sessions are keyed by session id; ticket requests add them and the lookup and candidate
    /// methods find them here.
    /// </summary>
    private readonly Dictionary<Guid, RendezvousSession> _sessions;
    private readonly Lock _lock = new();

    public InMemoryRendezvousService(RendezvousConfig? config = null, CryptoService? crypto = null)
    {
        _config = config ?? RendezvousConfig.Default;
        _crypto = crypto ?? new CryptoService();
        _gatewaysByStation = [];
        _gatewaysById = [];
        _sessions = [];
    }

    /// <summary>
    /// Gets the crypto service (for gateway token validation).
    /// </summary>
    public CryptoService Crypto => _crypto;

    /// <inheritdoc />
    public Task<GatewayRegistrationResult> RegisterGatewayAsync(
        GatewayRegistrationRequest request,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Verify request is not too old
        var age = DateTimeOffset.UtcNow - request.Timestamp;
        // A timestamp 6 minutes old gives an age above the default 5 minutes and fails. A
        // timestamp 10 seconds in the future gives a negative age and fails as well.
        if (age > _config.MaxRegistrationAge || age < TimeSpan.Zero)
        {
            return Task.FromResult(GatewayRegistrationResult.Failed(ReasonCodes.Registration.RegistrationExpired));
        }

        // Verify signature
        if (!GatewaySignatureVerifier.VerifyRegistrationSignature(request))
        {
            return Task.FromResult(GatewayRegistrationResult.Failed(ReasonCodes.Registration.InvalidSignature));
        }

        // The age and signature checks run before taking the lock; the lookup, replacement and
        // insert below must happen as one step so two registrations for a station cannot
        // interleave.
        lock (_lock)
        {
            // Check for existing registration
            if (_gatewaysByStation.TryGetValue(request.StationId, out var existing))
            {
                // If same public key, update and issue new token
                if (existing.PublicKey == request.PublicKey)
                {
                    // The same key keeps the same gateway id, so the by-id entry stays valid and
                    // only the token and its expiry change.
                    existing.RefreshRegistration(_config.GatewayTokenLifetime);
                    return Task.FromResult(GatewayRegistrationResult.Succeeded(
                        gatewayId: existing.Id,
                        refreshToken: existing.RefreshToken,
                        expiresAt: existing.TokenExpiresAt,
                        stunServers: _config.StunServers));
                }

                // Different key - revoke old and create new
                existing.Revoke("Replaced by new gateway");
                // Dropping the old id makes later heartbeats carrying it find nothing; the
                // by-station entry is overwritten further down.
                _gatewaysById.Remove(existing.Id);
            }

            // Create new registration
            var registration = GatewayRegistration.Create(
                request.StationId,
                request.PublicKey,
                request.Capabilities,
                request.Version,
                request.DisplayName,
                _config.GatewayTokenLifetime);

            _gatewaysByStation[request.StationId] = registration;
            _gatewaysById[registration.Id] = registration;

            return Task.FromResult(GatewayRegistrationResult.Succeeded(
                gatewayId: registration.Id,
                refreshToken: registration.RefreshToken,
                expiresAt: registration.TokenExpiresAt,
                stunServers: _config.StunServers));
        }
    }

    /// <inheritdoc />
    public Task ProcessHeartbeatAsync(
        GatewayHeartbeat heartbeat,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        lock (_lock)
        {
            // Heartbeats for unknown gateway ids are dropped without error, and the caller gets a
            // completed task either way.
            if (_gatewaysById.TryGetValue(heartbeat.GatewayId, out var gateway))
            {
                gateway.ProcessHeartbeat(heartbeat);
            }
        }

        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task<ConnectTicketResult> RequestTicketAsync(
        ConnectTicketRequest request,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        lock (_lock)
        {
            // Find gateway for station
            if (!_gatewaysByStation.TryGetValue(request.StationId, out var gateway))
            {
                return Task.FromResult(ConnectTicketResult.Failed(ReasonCodes.Ticket.GatewayNotRegistered));
            }

            // Checks run in order: not registered, then offline or revoked, then capacity. Any
            // other gateway status may receive tickets.
            if (gateway.Status is GatewayStatus.Offline or GatewayStatus.Revoked)
            {
                return Task.FromResult(ConnectTicketResult.Failed(ReasonCodes.Ticket.StationOffline));
            }

            if (!gateway.HasCapacity)
            {
                return Task.FromResult(ConnectTicketResult.Failed(ReasonCodes.Ticket.NoCapacity));
            }

            // Create ticket
            var ticket = _crypto.CreateTicket(
                userId: request.UserId,
                stationId: request.StationId,
                gatewayId: gateway.Id,
                leaseId: request.LeaseId,
                permissions: request.RequestedPermissions,
                validity: _config.TicketValidity,
                radioSerial: request.RadioSerial,
                radioIpAddress: request.RadioIpAddress);

            // Create session
            var session = RendezvousSession.Create(ticket);
            _sessions[session.Id] = session;

            // Set client candidates if provided
            if (request.ClientCandidates.Length > 0 && request.ClientCredentials != null)
            {
                // Client candidates are attached now only when there is at least one candidate and
                // credentials are present; otherwise the client sends them later through
                // SubmitClientCandidatesAsync.
                var clientExchange = new CandidateExchange
                {
                    EntityId = request.UserId,
                    Candidates = request.ClientCandidates,
                    Credentials = request.ClientCredentials,
                    Timestamp = DateTimeOffset.UtcNow
                };
                session.SetClientCandidates(clientExchange);
            }

            // Set gateway candidates
            var gatewayExchange = new CandidateExchange
            {
                EntityId = gateway.Id,
                Candidates = gateway.Candidates,
                Credentials = IceCredentials.Generate(),
                Timestamp = DateTimeOffset.UtcNow
            };
            // If client candidates were already set above, the session now holds both sides and
            // moves from Pending to Connecting within this call.
            session.SetGatewayCandidates(gatewayExchange);

            // The gateway exchange returned here carries the freshly generated ICE credentials,
            // which the session stores as well.
            return Task.FromResult(ConnectTicketResult.Succeeded(ticket, gatewayExchange));
        }
    }

    /// <inheritdoc />
    public Task<GatewayRegistration?> GetGatewayAsync(
        Guid gatewayId,
        CancellationToken cancellationToken = default)
    {
        lock (_lock)
        {
            // Yields null when no registration has this gateway id, including one replaced by a
            // different key.
            return Task.FromResult(_gatewaysById.GetValueOrDefault(gatewayId));
        }
    }

    /// <inheritdoc />
    public Task<GatewayRegistration?> GetGatewayForStationAsync(
        Guid stationId,
        CancellationToken cancellationToken = default)
    {
        lock (_lock)
        {
            return Task.FromResult(_gatewaysByStation.GetValueOrDefault(stationId));
        }
    }

    /// <inheritdoc />
    public Task<RendezvousSession?> GetSessionAsync(
        Guid sessionId,
        CancellationToken cancellationToken = default)
    {
        lock (_lock)
        {
            return Task.FromResult(_sessions.GetValueOrDefault(sessionId));
        }
    }

    /// <inheritdoc />
    public Task SubmitClientCandidatesAsync(
        Guid sessionId,
        CandidateExchange candidates,
        CancellationToken cancellationToken = default)
    {
        lock (_lock)
        {
            // An unknown session id is ignored. Setting candidates on a known one records an event
            // and starts connecting once the gateway side is also present.
            if (_sessions.TryGetValue(sessionId, out var session))
            {
                session.SetClientCandidates(candidates);
            }
        }

        return Task.CompletedTask;
    }
}
