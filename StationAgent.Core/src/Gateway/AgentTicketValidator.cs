using System.Text;
using System.Text.Json;
using ConnectivityPlane.Contracts;
using ConnectivityPlane.Rendezvous.Domain;
using ConnectivityPlane.Tunnel;
using Microsoft.Extensions.Logging;

namespace StationAgent.Core.Gateway;

/// <summary>
/// Checks and deserializes the cloud-issued ticket a client presents to the
/// agent-tunnel gateway.
/// </summary>
public sealed class AgentTicketValidator
{
    private readonly string _cloudPublicKeyBase64;
    private readonly ILogger _logger;

    private readonly Dictionary<Guid, ConnectTicket> _pending;
    private readonly Lock _gate;

    public AgentTicketValidator(string cloudPublicKeyBase64, ILogger logger)
    {
        _cloudPublicKeyBase64 = cloudPublicKeyBase64;
        _logger = logger;
        _pending = new Dictionary<Guid, ConnectTicket>();
        _gate = new Lock();
    }

    /// <summary>
    /// Validates a received ticket, stashing the deserialized <see cref="ConnectTicket"/>
    /// so the session creator can read <c>RadioSerial</c>/<c>RadioIpAddress</c>
    /// once the ticket is valid.
    /// </summary>
    public TicketValidationResult Validate(ReadOnlySpan<byte> ticketBytes)
    {
        ConnectTicket? ticket;
        try
        {
            ticket = JsonSerializer.Deserialize<ConnectTicket>(Encoding.UTF8.GetString(ticketBytes));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Rejected tunnel: ticket did not deserialize");
            // Malformed input and a bad signature share 6002; only expiry gets its own code 6001.
            return TicketValidationResult.Invalid(ReasonCodes.Handshake.TicketInvalidSignature);
        }

        if (ticket is null)
        {
            return TicketValidationResult.Invalid(ReasonCodes.Handshake.TicketInvalidSignature);
        }
        // Expiry is checked before the signature, so an expired ticket is reported as expired even
        // if its signature is also invalid.
        if (ticket.IsExpired)
        {
            _logger.LogWarning(
                "Rejected tunnel: ticket {TicketId} expired at {ExpiresAt}", ticket.TicketId, ticket.ExpiresAt);
            return TicketValidationResult.Invalid(ReasonCodes.Handshake.TicketExpired);
        }
        if (!CryptoService.VerifyTicket(ticket, _cloudPublicKeyBase64))
        {
            _logger.LogWarning("Rejected tunnel: ticket {TicketId} signature invalid", ticket.TicketId);
            return TicketValidationResult.Invalid(ReasonCodes.Handshake.TicketInvalidSignature);
        }

        // Keyed by the lease when it has one, so the session that later claims
        // the connection is the one the operator actually authorized.
        var key = ticket.LeaseId ?? ticket.TicketId;
        lock (_gate)
        {
            // A second valid ticket for the same key overwrites the first; only the latest is
            // handed over.
            _pending[key] = ticket;
        }

        return TicketValidationResult.Valid(key);
    }

    /// <summary>
    /// Hands over (and removes) the ticket the session body will drive.
    /// </summary>
    public ConnectTicket? TakePending(Guid sessionId)
    {
        lock (_gate)
        {
            // Removal makes each ticket claimable once; a second call or an unknown id returns
            // null.
            return _pending.Remove(sessionId, out var ticket) ? ticket : null;
        }
    }
}
