using System.Collections.Immutable;
using System.Security.Cryptography;
using ConnectivityPlane.Contracts;

namespace ConnectivityPlane.Rendezvous.Domain;

/// <summary>
/// Aggregate root representing a gateway registration.
/// Manages gateway lifecycle and raises domain events.
/// </summary>
public sealed class GatewayRegistration
{
    /// <summary>
    /// Gets the unique gateway identifier.
    /// </summary>
    public Guid Id { get; }

    /// <summary>
    /// Gets the associated station ID.
    /// </summary>
    public Guid StationId { get; }

    /// <summary>
    /// Gets the Ed25519 public key for ticket verification.
    /// </summary>
    public string PublicKey { get; }

    /// <summary>
    /// Gets the gateway capabilities.
    /// </summary>
    public GatewayCapabilities Capabilities { get; }

    /// <summary>
    /// Gets the gateway software version.
    /// </summary>
    public string Version { get; }

    /// <summary>
    /// Gets the gateway display name.
    /// </summary>
    public string DisplayName { get; }

    /// <summary>
    /// Gets the registration timestamp.
    /// </summary>
    public DateTimeOffset RegisteredAt { get; }

    /// <summary>
    /// Gets the current refresh token.
    /// </summary>
    public string RefreshToken { get; private set; }

    /// <summary>
    /// Gets the refresh token expiration time.
    /// </summary>
    public DateTimeOffset TokenExpiresAt { get; private set; }

    /// <summary>
    /// Gets the current status.
    /// </summary>
    public GatewayStatus Status
    {
        // Mutable health state is read under the same lock that heartbeats and status changes
        // write under, so readers never see a torn DateTimeOffset or a half-applied heartbeat.
        get
        {
            lock (_lock) return _status;
        }
    }

    /// <summary>
    /// Gets the current candidate addresses.
    /// </summary>
    public ImmutableArray<IceCandidate> Candidates
    {
        get
        {
            lock (_lock) return _candidates;
        }
    }

    /// <summary>
    /// Gets the last heartbeat time.
    /// </summary>
    public DateTimeOffset LastHeartbeat
    {
        get
        {
            lock (_lock) return _lastHeartbeat;
        }
    }

    /// <summary>
    /// Gets the current active connection count.
    /// </summary>
    public int ActiveConnections
    {
        get
        {
            lock (_lock) return _activeConnections;
        }
    }

    /// <summary>
    /// Gets the maximum connection capacity.
    /// </summary>
    public int MaxConnections
    {
        get
        {
            lock (_lock) return _maxConnections;
        }
    }

    /// <summary>
    /// Gets whether the gateway has capacity for new connections.
    /// </summary>
    public bool HasCapacity
    {
        get
        {
            // Both counts are read under one lock, so the comparison uses values from the same
            // heartbeat. A gateway reporting a max of zero or less never has capacity.
            lock (_lock) return _activeConnections < _maxConnections;
        }
    }

    /// <summary>
    /// Gets the uncommitted domain events.
    /// </summary>
    public IReadOnlyList<RegistrationEvent> UncommittedEvents
    {
        get
        {
            lock (_lock) return [.. _uncommittedEvents];
        }
    }

    private readonly Lock _lock = new();
    private readonly List<RegistrationEvent> _uncommittedEvents = [];
    private GatewayStatus _status;
    private ImmutableArray<IceCandidate> _candidates = ImmutableArray<IceCandidate>.Empty;
    private DateTimeOffset _lastHeartbeat;
    private int _activeConnections;
    /// <summary>
    /// Default capacity of 4 applies only until the first heartbeat replaces it.
    /// </summary>
    private int _maxConnections = 4;

    /// <summary>
    /// Status starts at the enum's default value, and the last heartbeat starts at registration
    /// time so staleness is measured from registration until a heartbeat arrives.
    /// </summary>
    private GatewayRegistration(
        Guid id,
        Guid stationId,
        string publicKey,
        GatewayCapabilities capabilities,
        string version,
        string displayName,
        DateTimeOffset registeredAt,
        string refreshToken,
        DateTimeOffset tokenExpiresAt)
    {
        Id = id;
        StationId = stationId;
        PublicKey = publicKey;
        Capabilities = capabilities;
        Version = version;
        DisplayName = displayName;
        RegisteredAt = registeredAt;
        RefreshToken = refreshToken;
        TokenExpiresAt = tokenExpiresAt;
        _lastHeartbeat = registeredAt;
    }

    /// <summary>
    /// Creates a new gateway registration.
    /// </summary>
    public static GatewayRegistration Create(
        Guid stationId,
        string publicKey,
        GatewayCapabilities capabilities,
        string version,
        string displayName,
        TimeSpan tokenLifetime)
    {
        var now = DateTimeOffset.UtcNow;
        var gatewayId = Guid.CreateVersion7();
        var refreshToken = GenerateRefreshToken();

        var registration = new GatewayRegistration(
            gatewayId,
            stationId,
            publicKey,
            capabilities,
            version,
            displayName,
            now,
            refreshToken,
            now + tokenLifetime);

        // The registration event is queued before the object is returned, so callers always get it
        // with one uncommitted event.
        registration.AddEvent(new GatewayRegisteredEvent
        {
            GatewayId = gatewayId,
            StationId = stationId,
            PublicKey = publicKey,
            Capabilities = capabilities,
            Timestamp = now
        });

        return registration;
    }

    /// <summary>
    /// Processes a heartbeat update.
    /// </summary>
    public void ProcessHeartbeat(GatewayHeartbeat heartbeat)
    {
        lock (_lock)
        {
            // Heartbeat values are taken as reported; the timestamp is the gateway's own, and an
            // older heartbeat arriving late overwrites newer state.
            _lastHeartbeat = heartbeat.Timestamp;
            _candidates = heartbeat.Candidates;
            _activeConnections = heartbeat.ActiveConnections;
            _maxConnections = heartbeat.MaxConnections;

            // If gateway was stale, it's back online
            if (_status == GatewayStatus.Stale)
            {
                _status = GatewayStatus.Online;
                AddEvent(new GatewayStatusChangedEvent
                {
                    GatewayId = Id,
                    OldStatus = GatewayStatus.Stale,
                    NewStatus = GatewayStatus.Online,
                    Timestamp = heartbeat.Timestamp
                });
            }
        }
    }

    /// <summary>
    /// Marks the gateway as stale.
    /// </summary>
    public void MarkStale()
    {
        lock (_lock)
        {
            // Only Online moves to Stale, so repeated calls raise at most one event per
            // transition.
            if (_status == GatewayStatus.Online)
            {
                var oldStatus = _status;
                _status = GatewayStatus.Stale;
                AddEvent(new GatewayStatusChangedEvent
                {
                    GatewayId = Id,
                    OldStatus = oldStatus,
                    NewStatus = GatewayStatus.Stale,
                    Timestamp = DateTimeOffset.UtcNow
                });
            }
        }
    }

    /// <summary>
    /// Marks the gateway as offline.
    /// </summary>
    public void MarkOffline()
    {
        lock (_lock)
        {
            // Offline and Revoked are terminal for this method; calling it again raises no
            // duplicate event.
            if (_status != GatewayStatus.Offline && _status != GatewayStatus.Revoked)
            {
                var oldStatus = _status;
                _status = GatewayStatus.Offline;
                AddEvent(new GatewayStatusChangedEvent
                {
                    GatewayId = Id,
                    OldStatus = oldStatus,
                    NewStatus = GatewayStatus.Offline,
                    Timestamp = DateTimeOffset.UtcNow
                });
            }
        }
    }

    /// <summary>
    /// Revokes the gateway registration.
    /// </summary>
    public void Revoke(string reason)
    {
        lock (_lock)
        {
            // Revocation applies from any status and raises an event on every call, including when
            // already revoked.
            _status = GatewayStatus.Revoked;
            AddEvent(new GatewayRevokedEvent
            {
                GatewayId = Id,
                Reason = reason,
                Timestamp = DateTimeOffset.UtcNow
            });
        }
    }

    /// <summary>
    /// Refreshes the registration (new token, reset expiry).
    /// </summary>
    public void RefreshRegistration(TimeSpan tokenLifetime)
    {
        // Token fields are updated outside the lock, so a concurrent reader can see the new token
        // with the old expiry.
        var now = DateTimeOffset.UtcNow;
        RefreshToken = GenerateRefreshToken();
        TokenExpiresAt = now + tokenLifetime;
    }

    /// <summary>
    /// Checks if the refresh token has expired.
    /// </summary>
    public bool IsTokenExpired => DateTimeOffset.UtcNow > TokenExpiresAt;

    /// <summary>
    /// Clears uncommitted domain events.
    /// </summary>
    public void ClearUncommittedEvents()
    {
        // Events are listed and cleared under the same lock that status changes add them under.
        lock (_lock)
        {
            _uncommittedEvents.Clear();
        }
    }

    private void AddEvent(RegistrationEvent @event)
    {
        _uncommittedEvents.Add(@event);
    }

    private static string GenerateRefreshToken()
    {
        // 32 random bytes give a 44-character Base64 token, regenerated on every refresh so the
        // previous token is replaced.
        var tokenBytes = new byte[32];
        RandomNumberGenerator.Fill(tokenBytes);
        return Convert.ToBase64String(tokenBytes);
    }
}
