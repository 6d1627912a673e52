using System.Text.Json.Serialization;

namespace ConnectivityPlane.Contracts;

/// <summary>
/// Represents a control event message for the Gateway ↔ Coordinator control channel.
/// </summary>
/// <param name="EventType">The type identifier for the event payload (e.g., "HeartbeatRequest", "SessionStatus").</param>
/// <param name="Sequence">Monotonically increasing sequence number for message ordering and replay protection.</param>
/// <param name="Timestamp">UTC timestamp when the event was created.</param>
/// <param name="Payload">The event-specific data payload. Must be JSON-serializable.</param>
public sealed record ControlEvent
{
    /// <summary>
    /// The JSON names are fixed by these attributes, so renaming a property leaves the wire format
    /// unchanged.
    /// </summary>
    [JsonPropertyName("eventType")]
    public required string EventType { get; init; }

    [JsonPropertyName("sequence")]
    public required long Sequence { get; init; }

    [JsonPropertyName("timestamp")]
    public required DateTimeOffset Timestamp { get; init; }

    /// <summary>
    /// The declared type is object, so System.Text.Json writes the runtime type's properties and
    /// reads this field back as a JsonElement, not as the original type.
    /// </summary>
    [JsonPropertyName("payload")]
    public object? Payload { get; init; }
}
