using System.Collections.Immutable;

namespace ConnectivityPlane.Contracts;

/// <summary>
/// Request from Gateway to register with Route service.
/// </summary>
/// <remarks>
/// Registration proves the Gateway controls the station by signing with the
/// private key whose public component the Station expects.
/// </remarks>
public sealed record GatewayRegistrationRequest
{
    /// <summary>
    /// Station ID this Gateway is registering for.
    /// </summary>
    public required Guid StationId { get; init; }

    /// <summary>
    /// Public key for signature verification (same key as in TicketResponse).
    /// </summary>
    public required string PublicKey { get; init; }

    /// <summary>
    /// Ed25519 signature over canonical message (base64url).
    /// Canonical message: "REG:" + stationId + ":" + timestamp (Unix seconds).
    /// </summary>
    public required string Signature { get; init; }

    /// <summary>
    /// ISO 8601 timestamp of registration request.
    /// </summary>
    public required DateTimeOffset Timestamp { get; init; }

    /// <summary>
    /// Gateway capability information.
    /// </summary>
    public required GatewayCapabilities Capabilities { get; init; }

    /// <summary>
    /// Gateway software version.
    /// </summary>
    public required string Version { get; init; }

    /// <summary>
    /// Optional human-readable name for this Gateway instance.
    /// </summary>
    public string? DisplayName { get; init; }

}

/// <summary>
/// Response from Route to Gateway registration.
/// </summary>
public sealed record GatewayRegistrationResult
{
    /// <summary>
    /// Whether registration was successful.
    /// </summary>
    public required bool Success { get; init; }

    /// <summary>
    /// Numeric status code (see ReasonCodes).
    /// </summary>
    public required int ReasonCode { get; init; }

    /// <summary>
    /// Human-readable message.
    /// </summary>
    public required string Message { get; init; }

    /// <summary>
    /// Assigned Gateway ID (if successful).
    /// </summary>
    public Guid? GatewayId { get; init; }

    /// <summary>
    /// Refresh token for ongoing heartbeat authentication (if successful).
    /// </summary>
    public string? RefreshToken { get; init; }

    /// <summary>
    /// When the refresh token expires (refresh before this).
    /// </summary>
    public DateTimeOffset? TokenExpiresAt { get; init; }

    /// <summary>
    /// Updated STUN server list.
    /// </summary>
    public ImmutableArray<StunServer> StunServers { get; init; } = ImmutableArray<StunServer>.Empty;

    /// <summary>
    /// Recommended heartbeat interval.
    /// </summary>
    public TimeSpan HeartbeatInterval { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Creates a successful registration result.
    /// </summary>
    public static GatewayRegistrationResult Succeeded(
        Guid gatewayId,
        string refreshToken,
        DateTimeOffset expiresAt,
        ImmutableArray<StunServer> stunServers) => new()
    {
        Success = true,
        ReasonCode = ReasonCodes.Registration.Success,
        Message = ReasonCodes.GetUserMessage(ReasonCodes.Registration.Success),
        GatewayId = gatewayId,
        RefreshToken = refreshToken,
        TokenExpiresAt = expiresAt,
        StunServers = stunServers
    };

    /// <summary>
    /// Creates a failed registration result.
    /// </summary>
    public static GatewayRegistrationResult Failed(int reasonCode) => new()
    {
        Success = false,
        ReasonCode = reasonCode,
        Message = ReasonCodes.GetUserMessage(reasonCode)
    };
}
