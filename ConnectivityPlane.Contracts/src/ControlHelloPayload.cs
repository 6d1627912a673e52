using System.Text.Json.Serialization;

namespace ConnectivityPlane.Contracts;

/// <summary>
/// Payload for the Hello control message — sent by client to server on control channel open.
/// </summary>
public sealed record ControlHelloPayload
{
    [JsonPropertyName("sessionId")]
    public required Guid SessionId { get; init; }

    [JsonPropertyName("leaseId")]
    public required Guid LeaseId { get; init; }

    [JsonPropertyName("clientVersion")]
    public required string ClientVersion { get; init; }

    /// <summary>
    /// Stays an empty list when the JSON omits the property.
    /// </summary>
    [JsonPropertyName("capabilities")]
    public IReadOnlyList<string> Capabilities { get; init; } = [];

    /// <summary>
    /// Both resume fields are optional; leaving them out means no earlier tunnel is named.
    /// </summary>
    [JsonPropertyName("previousTunnelId")]
    public Guid? PreviousTunnelId { get; init; }

    [JsonPropertyName("reconnectToken")]
    public string? ReconnectToken { get; init; }
}
