using System.Runtime.InteropServices;

namespace ConnectivityPlane.Contracts;

/// <summary>
/// Event emitted for billing/metering purposes when receive media traffic flows.
/// Independent from transmit billing — sent to a separate metering stream or log.
/// </summary>
public sealed class RxMediaEvent
{
    public Guid SessionId { get; init; }
    public Guid LeaseId { get; init; }
    public RxMediaEventType EventType { get; init; }
    public string MediaType { get; init; } = string.Empty;
    public DateTimeOffset Timestamp { get; init; }
    /// <summary>
    /// Stats and Quality are optional, so consumers must handle events that carry neither.
    /// </summary>
    public RxStreamStatsSnapshot? Stats { get; init; }
    public RxStreamQualitySnapshot? Quality { get; init; }
}

/// <summary>
/// Hook interface for receive-side billing events.
/// The host application provides an implementation that bridges to the
/// actual billing/metering system.
/// </summary>
public interface IRxMediaBillingHook
{
    /// <summary>Called when a receive media event occurs for billing purposes.</summary>
    ValueTask OnRxMediaEventAsync(RxMediaEvent evt, CancellationToken cancellationToken = default);
}

/// <summary>
/// Null object billing hook for testing and development.
/// </summary>
public sealed class NullRxMediaBillingHook : IRxMediaBillingHook
{
    /// <summary>
    /// The hook keeps no state, so one shared instance serves every caller.
    /// </summary>
    public static NullRxMediaBillingHook Instance { get; } = new();

    /// <summary>
    /// The event is discarded and the call completes synchronously.
    /// </summary>
    public ValueTask OnRxMediaEventAsync(RxMediaEvent evt, CancellationToken cancellationToken = default)
        => ValueTask.CompletedTask;
}
