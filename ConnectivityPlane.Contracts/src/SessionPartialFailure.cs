namespace ConnectivityPlane.Contracts;

/// <summary>
/// Per-session partial failure state.
/// </summary>
public sealed class SessionPartialFailureState
{
    /// <summary>
    /// Session identifier.
    /// </summary>
    public required Guid SessionId { get; init; }

    /// <summary>
    /// Control plane failure state.
    /// </summary>
    public CapabilityState ControlState { get; set; }

    /// <summary>
    /// RX audio plane failure state.
    /// </summary>
    public CapabilityState RxAudioState { get; set; }

    /// <summary>
    /// TX audio plane failure state.
    /// </summary>
    public CapabilityState TxAudioState { get; set; }

    /// <summary>
    /// Waterfall plane failure state.
    /// </summary>
    public CapabilityState WaterfallState { get; set; }

    /// <summary>
    /// RadioLAN TCP proxy failure state.
    /// </summary>
    public CapabilityState RadioLanState { get; set; }

    /// <summary>
    /// Timestamp of the last state change (UTC).
    /// </summary>
    public DateTimeOffset LastUpdated { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// Overall failure reason for each subsystem (if any).
    /// </summary>
    public Dictionary<string, int> FailureReasons { get; init; } = new();

    /// <summary>
    /// Indicates if any subsystem is in partial or full failure state.
    /// </summary>
    public bool HasPartialFailure =>
        ControlState != CapabilityState.Operational ||
        RxAudioState != CapabilityState.Operational ||
        TxAudioState != CapabilityState.Operational ||
        WaterfallState != CapabilityState.Operational ||
        RadioLanState != CapabilityState.Operational;

    /// <summary>
    /// Indicates if the entire session is considered failed (control or RadioLAN down).
    /// </summary>
    public bool IsCompletelyFailed =>
        ControlState == CapabilityState.Failed ||
        RadioLanState == CapabilityState.Failed;

    /// <summary>
    /// Overall capability state derived from the subsystem states.
    /// </summary>
    public CapabilityState OverallState =>
        IsCompletelyFailed
            ? CapabilityState.Failed
            : HasPartialFailure
                ? CapabilityState.Degraded
                : CapabilityState.Operational;

    /// <summary>
    /// Gets the reason code for partial failure (6450-6499 range, 0 if none).
    /// </summary>
    public int GetReasonCode()
    {
        // Checks run in priority order and the first match wins. Any TX problem, failed or
        // degraded, yields 6454 even when RX, waterfall or RadioLAN are also unhealthy. Reordering
        // these checks changes which code a multi-fault session reports.
        if (TxAudioState == CapabilityState.Failed || TxAudioState == CapabilityState.Degraded)
            return ReasonCodes.SessionHardening.PartialFailureTxDegraded;

        // Only the Degraded state of RX audio or waterfall maps to 6456. A Failed RX or waterfall
        // state falls through to the later checks, and when RadioLAN is fine it reports 0.
        if (RxAudioState == CapabilityState.Degraded || WaterfallState == CapabilityState.Degraded)
            return ReasonCodes.SessionHardening.PartialFailureMediaDegraded;

        // This is reached only when TX is operational and neither RX nor waterfall is degraded.
        // Only a Failed RadioLAN maps to 6457; a degraded RadioLAN falls through to 0.
        if (RadioLanState == CapabilityState.Failed)
            return ReasonCodes.SessionHardening.PartialFailureRadioUnreachable;

        // Zero means no mapped code, not that every subsystem is operational. Control state is
        // never consulted here, so HasPartialFailure or IsCompletelyFailed can be true while this
        // returns 0.
        return 0;
    }

    /// <summary>
    /// Gets a copy of this state.
    /// </summary>
    public SessionPartialFailureState Snapshot() => new()
    {
        SessionId = SessionId,
        ControlState = ControlState,
        RxAudioState = RxAudioState,
        TxAudioState = TxAudioState,
        WaterfallState = WaterfallState,
        RadioLanState = RadioLanState,
        LastUpdated = LastUpdated,
        FailureReasons = new Dictionary<string, int>(FailureReasons),
    };
}

/// <summary>
/// Capability state change event for a specific subsystem.
/// </summary>
public sealed class CapabilityChangedEvent
{
    /// <summary>
    /// Unique identifier for this event.
    /// </summary>
    public Guid EventId { get; init; } = Guid.CreateVersion7();

    /// <summary>
    /// Session identifier.
    /// </summary>
    public required Guid SessionId { get; init; }

    /// <summary>
    /// Subsystem that changed state.
    /// </summary>
    public required string Subsystem { get; init; }

    /// <summary>
    /// Previous state.
    /// </summary>
    public required CapabilityState PreviousState { get; init; }

    /// <summary>
    /// New state.
    /// </summary>
    public required CapabilityState NewState { get; init; }

    /// <summary>
    /// Associated reason code.
    /// </summary>
    public int ReasonCode { get; init; }

    /// <summary>
    /// Additional details about the state change.
    /// </summary>
    public string Detail { get; init; }

    /// <summary>
    /// Timestamp when the change was detected (UTC).
    /// </summary>
    public DateTimeOffset ChangedAt { get; init; } = DateTimeOffset.UtcNow;
}

/// <summary>
/// Configuration for session hardening behavior.
/// </summary>
public sealed class SessionHardeningConfig
{
    /// <summary>
    /// Re-attach timeout duration after sudden disconnect.
    /// </summary>
    public TimeSpan ReattachTtl { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Session state retention period for background cleanup.
    /// </summary>
    public TimeSpan StateRetentionPeriod { get; init; } = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Whether to allow automatic path migration.
    /// </summary>
    public bool AllowPathMigration { get; init; } = true;

    /// <summary>
    /// Maximum number of path migration attempts.
    /// </summary>
    public int MaxPathMigrations { get; init; } = 5;

    /// <summary>
    /// Whether to downgrade capabilities on partial failure instead of full session drop.
    /// </summary>
    public bool DowngradeOnPartialFailure { get; init; } = true;

    /// <summary>
    /// Health check interval for subsystem monitoring.
    /// </summary>
    public TimeSpan HealthCheckInterval { get; init; } = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Number of consecutive failures before marking a subsystem as degraded.
    /// </summary>
    public int DegradedThreshold { get; init; } = 3;

    /// <summary>
    /// Number of consecutive failures before marking a subsystem as failed.
    /// </summary>
    public int FailedThreshold { get; init; } = 10;
}
