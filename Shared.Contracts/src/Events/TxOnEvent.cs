/*
 * Session event recording Tx going on under a lease, with frequency in hertz, a mode string and
 * power in watts.
 */
using Shared.Ids;

namespace Shared.Contracts.Events;

public sealed record TxOnEvent : SessionEvent
{
    public override string EventType => "TxOn";
    public required TxLeaseId LeaseId { get; init; }
    public required long FrequencyHz { get; init; }
    public required string Mode { get; init; }
    public required int PowerWatts { get; init; }
}
