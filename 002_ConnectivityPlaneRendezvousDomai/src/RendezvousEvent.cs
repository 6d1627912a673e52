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
