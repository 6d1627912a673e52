namespace ConnectivityPlane.Tunnel.Multiplexing;

/// <summary>
/// Type of a multiplexed tunnel channel.
/// </summary>
public enum ChannelType : byte
{
    /// <summary>
    /// No member is zero, so a default value matches no channel type.
    /// </summary>
    Control = 1,
    Audio = 2,
    Waterfall = 3,
    Telemetry = 4,

    // FlexRadio channel types
    FlexDiscoveryUdp = 16,
    FlexRuntimeUdp = 17,
    FlexAudioRxUdp = 18,
    FlexWaterfallUdp = 19,
    FlexTxUdp = 20,
    FlexTcpPassthrough = 21,
    FlexFFTUdp = 22,
    FlexMeterUdp = 23,

    Custom = 255
}
