using System;
using System.Threading;
using System.Threading.Tasks;

namespace ConnectivityPlane.Contracts;

/// <summary>
/// Abstraction for transmit authorization verification.
/// </summary>
public interface ITxAuthorizationProvider
{
    /// <summary>
    /// Request authorization to transmit on a station for a given session.
    /// </summary>
    ValueTask<TxAuthorizationResult> RequestAuthorizationAsync(
        Guid sessionId,
        string callsign,
        LicenseClass licenseClass,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Revoke an existing authorization (e.g., license lapsed, manual revocation).
    /// </summary>
    ValueTask RevokeAuthorizationAsync(
        Guid authorizationId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Check if an authorization is still valid and not expired.
    /// </summary>
    ValueTask<bool> IsAuthorizationValidAsync(
        Guid authorizationId,
        CancellationToken cancellationToken = default);
}
