namespace ConnectivityPlane.Rendezvous.Domain;

/// <summary>
/// Event: Gateway status changed.
/// </summary>
public sealed record GatewayStatusChangedEvent : RegistrationEvent
{
    /// <summary>
    /// Both the previous and the new status are recorded, so a consumer can follow each transition
    /// without replaying earlier events.
    /// </summary>
    public required GatewayStatus OldStatus { get; init; }
    public required GatewayStatus NewStatus { get; init; }
}

/// <summary>
/// Event: Gateway connection revoked.
/// </summary>
public sealed record GatewayRevokedEvent : RegistrationEvent
{
    public required string Reason { get; init; }
}
