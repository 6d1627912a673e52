namespace ConnectivityPlane.Tunnel.Multiplexing;

/// <summary>
/// Channel state in the multiplexer.
/// </summary>
public enum ChannelState
{
    /// <summary>
    /// Opening is the zero value, so an unset state reads as Opening.
    /// </summary>
    Opening,
    Open,
    Closing,
    Closed
}
