/*
 * Event record with event type "TxLeaseRevoked" that names the revoked lease and gives a text
 * reason.
 */
using Shared.Ids;

namespace Shared.Contracts.Events;

public sealed record TxLeaseRevokedEvent : SessionEvent
{
    public override string EventType => "TxLeaseRevoked";

    public TxLeaseRevokedEvent()
    {
    }

    /// <summary>
    /// Both properties are required, so object initializers must set them even though the
    /// constructor is empty.
    /// </summary>
    public required TxLeaseId LeaseId { get; init; }

    public required string Reason { get; init; }
}
