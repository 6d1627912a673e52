namespace ConnectivityPlane.Contracts;

/// <summary>
/// Quality level of RX media stream as perceived by receiver.
/// </summary>
public enum RxStreamQualityLevel
{
    /// <summary>
    /// Receiving at full speed with minimal loss.
    /// </summary>
    Good,

    /// <summary>
    /// Receiving with burst loss or high latency, but still functional.
    /// </summary>
    Degraded,

    /// <summary>
    /// Unable to reliably receive due to severe loss.
    /// </summary>
    Unusable
}
