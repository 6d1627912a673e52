namespace ConnectivityPlane.Tunnel.Multiplexing;

/// <summary>
/// Identifier of a channel within the tunnel multiplex.
/// IDs 1-256 are reserved for well-known channels; the multiplexer allocates from 257 up.
/// </summary>
public readonly record struct ChannelId(ushort Value)
{
    /// <summary>
    /// Highest reserved channel ID.
    /// </summary>
    public const ushort MaxReserved = 256;

    // Fixed IDs of the FlexRadio channels, numbered like their ChannelType.
    public static readonly ChannelId FlexDiscovery = new(16);
    public static readonly ChannelId FlexRuntime = new(17);
    public static readonly ChannelId FlexAudioRx = new(18);
    public static readonly ChannelId FlexWaterfall = new(19);
    public static readonly ChannelId FlexTx = new(20);
    public static readonly ChannelId FlexTcp = new(21);
    public static readonly ChannelId FlexFFT = new(22);
    public static readonly ChannelId FlexMeter = new(23);

    /// <summary>
    /// Whether the ID lies in the reserved range, which local allocation skips.
    /// </summary>
    public bool IsReserved => Value is > 0 and <= MaxReserved;

    public override string ToString() => Value.ToString();
}
