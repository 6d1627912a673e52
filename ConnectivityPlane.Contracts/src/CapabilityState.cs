namespace ConnectivityPlane.Contracts;

/// <summary>
/// Operational health state of a capability.
/// </summary>
public enum CapabilityState
{
    /// <summary>
    /// Fully operational.
    /// </summary>
    Operational = 0,

    /// <summary>
    /// Degraded but functional.
    /// </summary>
    Degraded,

    /// <summary>
    /// No longer reliable; should not be used until recovery.
    /// </summary>
    Failed,

    /// <summary>
    /// Temporarily unavailable due to instability (e.g., radio switching).
    /// </summary>
    Recovering,

    /// <summary>
    /// Administratively disabled.
    /// </summary>
    Disabled
}
