namespace ConnectivityPlane.Contracts;

/// <summary>
/// Emergency stop request initiated by Cancel TX button.
/// </summary>
public sealed class EmergencyStopRequest
{
    /// <summary>
    /// Unique identifier for this emergency stop request.
    /// </summary>
    public Guid RequestId { get; init; } = Guid.CreateVersion7();

    /// <summary>
    /// Session identifier for which TX is being stopped.
    /// </summary>
    public required Guid SessionId { get; init; }

    /// <summary>
    /// Timestamp when the request was initiated (UTC).
    /// </summary>
    public DateTimeOffset RequestedAt { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// Source of the emergency stop (UI button, automatic timeout, or violation detected).
    /// </summary>
    public required EmergencyStopSource Source { get; init; }

    /// <summary>
    /// Actor ID requesting the stop (user ID or service account).
    /// </summary>
    public required string ActorId { get; init; }

    /// <summary>
    /// Reason for the emergency stop (for logging/auditing).
    /// </summary>
    public required string Reason { get; init; }

    /// <summary>
    /// Indicates whether the stop should be permanent or if the session can be re-attached.
    /// </summary>
    public bool AllowReattach { get; init; }
}

/// <summary>
/// Emergency stop execution acknowledgment.
/// </summary>
public sealed class EmergencyStopExecuted
{
    /// <summary>
    /// Corresponds to the request ID.
    /// </summary>
    public required Guid RequestId { get; init; }

    /// <summary>
    /// Session identifier.
    /// </summary>
    public required Guid SessionId { get; init; }

    /// <summary>
    /// Timestamp when execution completed.
    /// </summary>
    public DateTimeOffset ExecutedAt { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// Source of the emergency stop.
    /// </summary>
    public required EmergencyStopSource Source { get; init; }

    /// <summary>
    /// Actor ID that initiated the stop.
    /// </summary>
    public required string ActorId { get; init; }

    /// <summary>
    /// Reason for the emergency stop.
    /// </summary>
    public required string Reason { get; init; }

    /// <summary>
    /// Indicates whether TX was actually stopped (could be false if no TX was active).
    /// </summary>
    public bool TxWasActive { get; init; }

    /// <summary>
    /// Total time from request to execution.
    /// </summary>
    public TimeSpan ExecutionLatency { get; init; }

    /// <summary>
    /// List of channel IDs that were closed as part of the stop.
    /// </summary>
    public IReadOnlyList<ushort> ClosedChannels { get; init; } = Array.Empty<ushort>();
}
