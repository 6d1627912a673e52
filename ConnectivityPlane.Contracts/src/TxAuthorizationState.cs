namespace ConnectivityPlane.Contracts;

/// <summary>
/// Itemized state of a transmit authorization.
/// </summary>
public enum TxAuthorizationState
{
    /// <summary>
    /// Authorization request has been submitted and is awaiting processing.
    /// </summary>
    Pending = 0,

    /// <summary>
    /// Authorization is valid and transmit is permitted.
    /// </summary>
    Granted,

    /// <summary>
    /// Authorization was denied by policy or other criteria.
    /// </summary>
    Denied,

    /// <summary>
    /// Authorization is no longer valid due to time expiration.
    /// </summary>
    Expired,

    /// <summary>
    /// Authorization was actively revoked (e.g., by license lapse, safety override).
    /// </summary>
    Revoked,

    /// <summary>
    /// Authorization is temporarily suspended (e.g., during station configuration changes).
    /// </summary>
    Suspended
}
