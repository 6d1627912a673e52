using ConnectivityPlane.Contracts;

namespace ConnectivityPlane.Rendezvous.Domain;

/// <summary>
/// Base type for registration lifecycle events.
/// </summary>
public abstract record RegistrationEvent
{
    /// <summary>
    /// Gets the gateway identifier.
    /// </summary>
    public required Guid GatewayId { get; init; }

    /// <summary>
    /// Gets the event timestamp.
    /// </summary>
    public required DateTimeOffset Timestamp { get; init; }
}

/// <summary>
/// Event raised when a gateway registers.
/// </summary>
public sealed record GatewayRegisteredEvent : RegistrationEvent
{
    /// <summary>
    /// Gets the station ID.
    /// </summary>
    public required Guid StationId { get; init; }

    /// <summary>
    /// Gets the public key.
    /// </summary>
    public required string PublicKey { get; init; }

    /// <summary>
    /// Gets the capabilities.
    /// </summary>
    public required GatewayCapabilities Capabilities { get; init; }
}
