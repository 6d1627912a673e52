namespace ConnectivityPlane.Rendezvous.Domain;

/// <summary>
/// Base class for rendezvous domain events.
/// </summary>
public abstract record RendezvousEvent
{
    public required Guid SessionId { get; init; }
    /// <summary>
    /// Each event carries its own timestamp. For candidate events it is the exchange's timestamp,
    /// not the time of receipt.
    /// </summary>
    public required DateTimeOffset Timestamp { get; init; }
}

/// <summary>
/// Event: Session created and user has selected a station.
/// </summary>
public sealed record RendezvousSessionCreatedEvent : RendezvousEvent
{
    public required Guid TicketId { get; init; }
    public required Guid UserId { get; init; }
    public required Guid StationId { get; init; }
    public required Guid GatewayId { get; init; }
    /// <summary>
    /// True when this session reattaches instead of starting fresh, copied from the session's
    /// IsReattach flag.
    /// </summary>
    public required bool IsReattach { get; init; }
}

/// <summary>
/// Event: Candidates received from client or gateway.
/// </summary>
public sealed record CandidatesReceivedEvent : RendezvousEvent
{
    public required CandidateSource Source { get; init; }
    /// <summary>
    /// Only the count is recorded, so the event holds no candidate addresses.
    /// </summary>
    public required int CandidateCount { get; init; }
}

public enum CandidateSource
{
    Client,
    Gateway
}

/// <summary>
/// Event: Rendezvous state changed.
/// </summary>
public sealed record RendezvousStateChangedEvent : RendezvousEvent
{
    public required RendezvousState OldState { get; init; }
    public required RendezvousState NewState { get; init; }
}

/// <summary>
/// Event: Connection established.
/// </summary>
public sealed record RendezvousConnectedEvent : RendezvousEvent
{
    public required ConnectionPath Path { get; init; }
    /// <summary>
    /// Elapsed milliseconds held in an int, which bounds it at about 24.8 days.
    /// </summary>
    public required int ConnectDurationMs { get; init; }
    public required int Attempts { get; init; }
}

public enum ConnectionPath
{
    DirectUdp,
    RelayUdp,
    TcpFallback
}

/// <summary>
/// Event: Connection failed.
/// </summary>
public sealed record RendezvousFailedEvent : RendezvousEvent
{
    /// <summary>
    /// A numeric code with no meaning fixed here, so consumers need a shared table of codes.
    /// </summary>
    public required int ReasonCode { get; init; }
    public required int Attempts { get; init; }
}

/// <summary>
/// Event: Session ended.
/// </summary>
public sealed record RendezvousEndedEvent : RendezvousEvent
{
    /// <summary>
    /// Records the state the session left, which may be any state including Pending.
    /// </summary>
    public required RendezvousState PreviousState { get; init; }
    public required string Reason { get; init; }
}
