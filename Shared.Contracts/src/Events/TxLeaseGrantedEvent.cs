/*
 * Session event recording a granted Tx lease, with its lease identifier and expiry time.
 */
using Shared.Ids;

namespace Shared.Contracts.Events;

public sealed record TxLeaseGrantedEvent : SessionEvent
{
    public override string EventType => "TxLeaseGranted";
    public required TxLeaseId LeaseId { get; init; }
    public required DateTimeOffset ExpiresAt { get; init; }
}
