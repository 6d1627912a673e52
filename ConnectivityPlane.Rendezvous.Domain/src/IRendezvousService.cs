/*
 * Declares the asynchronous contract for gateway registration, gateway heartbeats, connect-ticket
 * requests, client candidate submission for a session, and lookups of gateways and sessions; every
 * member accepts an optional cancellation token.
 */
using ConnectivityPlane.Contracts;

namespace ConnectivityPlane.Rendezvous.Domain;

public interface IRendezvousService
{
    Task<GatewayRegistrationResult> RegisterGatewayAsync(
        GatewayRegistrationRequest request,
        CancellationToken cancellationToken = default);

    Task ProcessHeartbeatAsync(GatewayHeartbeat heartbeat, CancellationToken cancellationToken = default);

    Task<ConnectTicketResult> RequestTicketAsync(
        ConnectTicketRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The result is nullable, so callers must handle a null registration.
    /// </summary>
    Task<GatewayRegistration?> GetGatewayAsync(Guid gatewayId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Looks a gateway up by station identifier rather than gateway identifier, and may also yield
    /// null.
    /// </summary>
    Task<GatewayRegistration?> GetGatewayForStationAsync(Guid stationId, CancellationToken cancellationToken = default);

    Task<RendezvousSession?> GetSessionAsync(Guid sessionId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Candidates are tied to an existing session through its identifier.
    /// </summary>
    Task SubmitClientCandidatesAsync(
        Guid sessionId,
        CandidateExchange candidates,
        CancellationToken cancellationToken = default);
}
