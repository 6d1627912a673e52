namespace ConnectivityPlane.Contracts;

/// <summary>
/// Policy for determining which frames to drop during RX stream quality degradation.
/// </summary>
public enum RxDropPolicy
{
    /// <summary>
    /// Drop oldest frames (age-based).
    /// </summary>
    DropOldest,

    /// <summary>
    /// Drop newest frames (retain history).
    /// </summary>
    DropNewest
}
