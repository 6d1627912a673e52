using ConnectivityPlane.Contracts;

namespace ConnectivityPlane.Rendezvous.Domain;

/// <summary>
/// Rendezvous session aggregate root.
/// Manages the connection setup process between client and gateway.
/// </summary>
public sealed class RendezvousSession
{
    /// <summary>
    /// This lock guards the session state and the candidate fields. The service lock does not cover
    /// callers that hold a session reference.
    /// </summary>
    private readonly Lock _lock = new();
    private readonly List<RendezvousEvent> _uncommittedEvents = [];
    private RendezvousState _state;
    private CandidateExchange? _clientCandidates;
    private CandidateExchange? _gatewayCandidates;
    private int _connectAttempts;

    /// <summary>
    /// Session identifier.
    /// </summary>
    public Guid Id { get; }

    /// <summary>
    /// User requesting the connection.
    /// </summary>
    public Guid UserId { get; }

    /// <summary>
    /// Target station.
    /// </summary>
    public Guid StationId { get; }

    /// <summary>
    /// Gateway serving the session.
    /// </summary>
    public Guid GatewayId { get; }

    /// <summary>
    /// Optional lease.
    /// </summary>
    public Guid? LeaseId { get; }

    /// <summary>
    /// The ticket authorizing this session.
    /// </summary>
    public ConnectTicket Ticket { get; }

    /// <summary>
    /// When the session was created.
    /// </summary>
    public DateTimeOffset CreatedAt { get; }

    /// <summary>
    /// When the connection was established.
    /// </summary>
    public DateTimeOffset? ConnectedAt { get; private set; }

    /// <summary>
    /// When the session ended.
    /// </summary>
    public DateTimeOffset? EndedAt { get; private set; }

    /// <summary>
    /// Current session state.
    /// </summary>
    public RendezvousState State
    {
        get { lock (_lock) { return _state; } }
    }

    /// <summary>
    /// Client's candidate exchange.
    /// </summary>
    public CandidateExchange? ClientCandidates
    {
        get { lock (_lock) { return _clientCandidates; } }
    }

    /// <summary>
    /// Gateway's candidate exchange.
    /// </summary>
    public CandidateExchange? GatewayCandidates
    {
        get { lock (_lock) { return _gatewayCandidates; } }
    }

    /// <summary>
    /// Number of connection attempts.
    /// </summary>
    public int ConnectAttempts
    {
        get { lock (_lock) { return _connectAttempts; } }
    }

    /// <summary>
    /// Gets uncommitted events for persistence.
    /// </summary>
    public IReadOnlyList<RendezvousEvent> UncommittedEvents
    {
        get { lock (_lock) { return [.. _uncommittedEvents]; } }
    }

    private RendezvousSession(
        Guid id,
        Guid userId,
        Guid stationId,
        Guid gatewayId,
        Guid? leaseId,
        ConnectTicket ticket,
        DateTimeOffset createdAt)
    {
        Id = id;
        UserId = userId;
        StationId = stationId;
        GatewayId = gatewayId;
        LeaseId = leaseId;
        Ticket = ticket;
        CreatedAt = createdAt;
    }

    /// <summary>
    /// Creates a new rendezvous session.
    /// </summary>
    public static RendezvousSession Create(ConnectTicket ticket)
    {
        var now = DateTimeOffset.UtcNow;
        var session = new RendezvousSession(
            id: Guid.CreateVersion7(),
            userId: ticket.UserId,
            stationId: ticket.StationId,
            gatewayId: ticket.GatewayId,
            leaseId: ticket.LeaseId,
            ticket: ticket,
            createdAt: now);

        session.AddEvent(new RendezvousSessionCreatedEvent
        {
            SessionId = session.Id,
            TicketId = ticket.TicketId,
            UserId = ticket.UserId,
            StationId = ticket.StationId,
            GatewayId = ticket.GatewayId,
            IsReattach = ticket.IsReattach,
            Timestamp = now
        });

        return session;
    }

    /// <summary>
    /// Sets client candidates and potentially starts connecting.
    /// </summary>
    public void SetClientCandidates(CandidateExchange candidates)
    {
        lock (_lock)
        {
            _clientCandidates = candidates;
            AddEvent(new CandidatesReceivedEvent
            {
                SessionId = Id,
                Source = CandidateSource.Client,
                CandidateCount = candidates.Candidates.Length,
                Timestamp = candidates.Timestamp
            });

            // This runs inside the lock. StartConnecting takes the same lock again, which relies
            // on Lock allowing re-entry by the thread that already holds it.
            CheckReadyToConnect();
        }
    }

    /// <summary>
    /// Sets gateway candidates and potentially starts connecting.
    /// </summary>
    public void SetGatewayCandidates(CandidateExchange candidates)
    {
        lock (_lock)
        {
            _gatewayCandidates = candidates;
            AddEvent(new CandidatesReceivedEvent
            {
                SessionId = Id,
                Source = CandidateSource.Gateway,
                CandidateCount = candidates.Candidates.Length,
                Timestamp = candidates.Timestamp
            });

            CheckReadyToConnect();
        }
    }

    /// <summary>
    /// Starts the ICE connection process.
    /// </summary>
    public void StartConnecting()
    {
        lock (_lock)
        {
            // Only a Pending session moves to Connecting. Later candidate updates add a
            // CandidatesReceived event but do not bump the attempt count.
            if (_state == RendezvousState.Pending)
            {
                _state = RendezvousState.Connecting;
                _connectAttempts++;
                AddEvent(new RendezvousStateChangedEvent
                {
                    SessionId = Id,
                    OldState = RendezvousState.Pending,
                    NewState = RendezvousState.Connecting,
                    Timestamp = DateTimeOffset.UtcNow
                });
            }
        }
    }

    /// <summary>
    /// Marks the session as connected.
    /// </summary>
    public void MarkConnected(ConnectionPath path)
    {
        lock (_lock)
        {
            // A session that already failed or ended stays finished.
            if (_state is RendezvousState.Failed or RendezvousState.Ended)
                return;

            _state = RendezvousState.Connected;
            ConnectedAt = DateTimeOffset.UtcNow;

            AddEvent(new RendezvousConnectedEvent
            {
                SessionId = Id,
                Path = path,
                ConnectDurationMs = (int)(ConnectedAt.Value - CreatedAt).TotalMilliseconds,
                Attempts = _connectAttempts,
                Timestamp = ConnectedAt.Value
            });
        }
    }

    /// <summary>
    /// Marks the session as failed.
    /// </summary>
    public void MarkFailed(int reasonCode)
    {
        lock (_lock)
        {
            // This sets EndedAt and Failed from any state but Ended. A later End call still records
            // an Ended event for a failed session.
            if (_state == RendezvousState.Ended)
                return;

            _state = RendezvousState.Failed;
            EndedAt = DateTimeOffset.UtcNow;

            AddEvent(new RendezvousFailedEvent
            {
                SessionId = Id,
                ReasonCode = reasonCode,
                Attempts = _connectAttempts,
                Timestamp = EndedAt.Value
            });
        }
    }

    /// <summary>
    /// Ends the session.
    /// </summary>
    public void End(string reason)
    {
        lock (_lock)
        {
            // A repeated End is a no-op, so a second event is never emitted.
            if (_state == RendezvousState.Ended)
                return;

            var oldState = _state;
            _state = RendezvousState.Ended;
            EndedAt = DateTimeOffset.UtcNow;

            AddEvent(new RendezvousEndedEvent
            {
                SessionId = Id,
                PreviousState = oldState,
                Reason = reason,
                Timestamp = EndedAt.Value
            });
        }
    }

    /// <summary>
    /// Clears uncommitted events after persistence.
    /// </summary>
    public void ClearUncommittedEvents()
    {
        lock (_lock)
        {
            _uncommittedEvents.Clear();
        }
    }

    private void CheckReadyToConnect()
    {
        // Ready when both sides have submitted candidates
        if (_clientCandidates != null && _gatewayCandidates != null)
        {
            StartConnecting();
        }
    }

    private void AddEvent(RendezvousEvent @event)
    {
        _uncommittedEvents.Add(@event);
    }
}
