namespace ConnectivityPlane.Contracts;

/// <summary>
/// Event published when a path migration occurs (NAT rebind, handover, etc.).
/// </summary>
public sealed class PathMigrationEvent
{
    /// <summary>
    /// Unique identifier for this migration event.
    /// </summary>
    public Guid EventId { get; init; } = Guid.CreateVersion7();

    /// <summary>
    /// Session identifier.
    /// </summary>
    public required Guid SessionId { get; init; }

    /// <summary>
    /// Previous remote endpoint.
    /// </summary>
    public required string PreviousEndpoint { get; init; }

    /// <summary>
    /// New remote endpoint.
    /// </summary>
    public required string NewEndpoint { get; init; }

    /// <summary>
    /// Timestamp when migration was detected (UTC).
    /// </summary>
    public DateTimeOffset MigrationStarted { get; init; }

    /// <summary>
    /// Timestamp when migration completed (UTC), if completed.
    /// </summary>
    public DateTimeOffset? MigrationCompleted { get; init; }

    /// <summary>
    /// Migration success status.
    /// </summary>
    public bool Succeeded { get; init; }

    /// <summary>
    /// Reason code if migration failed (6300-6399 range).
    /// </summary>
    public int? ReasonCode { get; init; }

    /// <summary>
    /// Total packets lost during migration.
    /// </summary>
    public int PacketsLost { get; init; }

    /// <summary>
    /// Duration of the migration, if completed.
    /// </summary>
    public TimeSpan? Latency => MigrationCompleted.HasValue 
        ? MigrationCompleted.Value - MigrationStarted 
        : null;
}
