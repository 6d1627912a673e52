namespace ConnectivityPlane.Contracts;

/// <summary>
/// TX stream statistics for a session.
/// Thread-safe counters using Interlocked operations.
/// </summary>
public sealed class TxStreamStats
{
    /// <summary>
    /// Counters are read and written only through Interlocked so 64-bit values do not tear on
    /// 32-bit platforms.
    /// </summary>
    private long _packetsSent;
    private long _packetsBlocked;
    private long _bytesSent;
    private long _txStartCount;
    private long _txStopCount;
    private long _violationCount;
    /// <summary>
    /// Timestamps are plain fields; a reader may see a count and a timestamp from different
    /// moments.
    /// </summary>
    private DateTimeOffset _lastTxStart;
    private DateTimeOffset _lastTxStop;

    /// <summary>Total packets forwarded to upstream.</summary>
    public long PacketsSent => Interlocked.Read(ref _packetsSent);

    /// <summary>Total packets blocked by gating policy.</summary>
    public long PacketsBlocked => Interlocked.Read(ref _packetsBlocked);

    /// <summary>Total bytes sent.</summary>
    public long BytesSent => Interlocked.Read(ref _bytesSent);

    /// <summary>Number of TX START events.</summary>
    public long TxStartCount => Interlocked.Read(ref _txStartCount);

    /// <summary>Number of TX STOP events.</summary>
    public long TxStopCount => Interlocked.Read(ref _txStopCount);

    /// <summary>Number of authorization violations.</summary>
    public long ViolationCount => Interlocked.Read(ref _violationCount);

    /// <summary>Last TX start timestamp.</summary>
    public DateTimeOffset LastTxStart => _lastTxStart;

    /// <summary>Last TX stop timestamp.</summary>
    public DateTimeOffset LastTxStop => _lastTxStop;

    /// <summary>Last packet activity timestamp.</summary>
    public DateTimeOffset LastActivity { get; private set; }

    /// <summary>Record a forwarded packet.</summary>
    public void RecordSent(int payloadSize)
    {
        Interlocked.Increment(ref _packetsSent);
        Interlocked.Add(ref _bytesSent, payloadSize);
        // LastActivity is set without synchronization, so with concurrent callers the last writer
        // wins and it may lag slightly behind the counters.
        LastActivity = DateTimeOffset.UtcNow;
    }

    /// <summary>Record a blocked packet.</summary>
    public void RecordBlocked(int reasonCode)
    {
        Interlocked.Increment(ref _packetsBlocked);
        LastActivity = DateTimeOffset.UtcNow;
    }

    /// <summary>Record a violation.</summary>
    public void RecordViolation()
    {
        Interlocked.Increment(ref _violationCount);
        LastActivity = DateTimeOffset.UtcNow;
    }

    /// <summary>Record TX start.</summary>
    public void RecordTxStart()
    {
        Interlocked.Increment(ref _txStartCount);
        _lastTxStart = DateTimeOffset.UtcNow;
        // Shares one clock reading so LastActivity and LastTxStart are equal after a start.
        LastActivity = _lastTxStart;
    }

    /// <summary>Record TX stop.</summary>
    public void RecordTxStop()
    {
        Interlocked.Increment(ref _txStopCount);
        _lastTxStop = DateTimeOffset.UtcNow;
        LastActivity = _lastTxStop;
    }

    /// <summary>Get snapshot of statistics.</summary>
    public TxStreamStatsSnapshot GetSnapshot() => new()
    {
        PacketsSent = PacketsSent,
        PacketsBlocked = PacketsBlocked,
        BytesSent = BytesSent,
        TxStartCount = TxStartCount,
        TxStopCount = TxStopCount,
        ViolationCount = ViolationCount,
        LastTxStart = LastTxStart,
        LastTxStop = LastTxStop,
        LastActivity = LastActivity
    };
}

/// <summary>
/// Snapshot of TX stream statistics.
/// </summary>
public sealed class TxStreamStatsSnapshot
{
    /// <summary>Total packets forwarded to upstream.</summary>
    public long PacketsSent { get; init; }

    /// <summary>Total packets blocked by gating policy.</summary>
    public long PacketsBlocked { get; init; }

    /// <summary>Total bytes sent.</summary>
    public long BytesSent { get; init; }

    /// <summary>Number of TX START events.</summary>
    public long TxStartCount { get; init; }

    /// <summary>Number of TX STOP events.</summary>
    public long TxStopCount { get; init; }

    /// <summary>Number of authorization violations.</summary>
    public long ViolationCount { get; init; }

    /// <summary>Last TX start timestamp.</summary>
    public DateTimeOffset LastTxStart { get; init; }

    /// <summary>Last TX stop timestamp.</summary>
    public DateTimeOffset LastTxStop { get; init; }

    /// <summary>Last packet activity timestamp.</summary>
    public DateTimeOffset LastActivity { get; init; }

    /// <summary>Total packets processed (sent + blocked).</summary>
    public long TotalPackets => PacketsSent + PacketsBlocked;

    /// <summary>Percentage of packets blocked.</summary>
    public double BlockRate => TotalPackets > 0
        ? (PacketsBlocked * 100.0) / TotalPackets
        : 0.0;
}

/// <summary>
/// TX gating billing event.
/// </summary>
public sealed class TxBillingEvent
{
    /// <summary>Session ID.</summary>
    public Guid SessionId { get; init; }

    /// <summary>Lease ID.</summary>
    public Guid LeaseId { get; init; }

    /// <summary>Authorization ID (for start/grant events).</summary>
    public Guid? AuthorizationId { get; init; }

    /// <summary>Unique event ID.</summary>
    public Guid EventId { get; init; } = Guid.CreateVersion7();

    /// <summary>Event timestamp.</summary>
    public DateTimeOffset Timestamp { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>Event type.</summary>
    public TxBillingEventType EventType { get; init; }

    /// <summary>Callsign for authorization events.</summary>
    public string? Callsign { get; init; }

    /// <summary>Power level in watts.</summary>
    public int? PowerWatts { get; init; }

    /// <summary>Band being used.</summary>
    public TxBand? Band { get; init; }

    /// <summary>Mode being used.</summary>
    public TxMode? Mode { get; init; }

    /// <summary>Block reason code.</summary>
    public int? BlockReasonCode { get; init; }

    /// <summary>Block detail message.</summary>
    public string? BlockDetail { get; init; }

    /// <summary>Final statistics (for stop events).</summary>
    public TxStreamStatsSnapshot? Stats { get; init; }

    /// <summary>Sequence number for ordering.</summary>
    public long SequenceNumber { get; init; }
}

/// <summary>Default null implementation for TX billing hook.</summary>
public sealed class NullTxBillingHook : ITxBillingHook
{
    /// <summary>Singleton instance.</summary>
    public static NullTxBillingHook Instance { get; } = new();

    /// <inheritdoc />
    public ValueTask OnTxBillingEventAsync(TxBillingEvent evt, CancellationToken cancellationToken = default)
    {
        // No-op - billing is optional
        return ValueTask.CompletedTask;
    }
}
