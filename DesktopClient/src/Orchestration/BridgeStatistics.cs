/*
 * Holds one immutable snapshot of bridge counters for discovery, FFT, runtime packets, TCP, audio,
 * waterfall and meter traffic, plus RX and TX seconds.
 */
namespace DesktopClient.Orchestration;

/// <summary>
/// Init-only properties on a record give value equality, and with-expressions yield a changed copy.
/// </summary>
public sealed record BridgeStatistics
{
    public long DiscoveryRequestsForwarded { get; init; }
    public long DiscoveryAnnouncementsReceived { get; init; }
    public long FFTFramesReceived { get; init; }
    public long FFTFramesDropped { get; init; }
    public double FFTFps { get; init; }
    public long RuntimePacketsClientToGateway { get; init; }
    public long RuntimePacketsGatewayToClient { get; init; }
    public int TcpConnectionsTotal { get; init; }
    public int TcpConnectionsActive { get; init; }
    public long TcpBytesSent { get; init; }
    public long TcpBytesReceived { get; init; }
    public long AudioRxPacketsReceived { get; init; }
    public long AudioRxPacketsDropped { get; init; }
    public long WaterfallFramesReceived { get; init; }
    public long WaterfallFramesDropped { get; init; }
    public double WaterfallFps { get; init; }
    public long MeterPacketsReceived { get; init; }
    public long MeterPacketsDropped { get; init; }
    /// <summary>
    /// Stored as given, so nothing here keeps it equal to the per-stream dropped counts.
    /// </summary>
    public long TotalDropped { get; init; }
    public int RxSeconds { get; init; }
    public int TxSeconds { get; init; }
}
