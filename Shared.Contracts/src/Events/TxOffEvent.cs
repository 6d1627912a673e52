/*
 * Session event recording Tx going off, with a reason and a duration.
 */
using Shared.Contracts.Sessions;

namespace Shared.Contracts.Events;

public sealed record TxOffEvent : SessionEvent
{
    public override string EventType => "TxOff";
    public required TxOffReason Reason { get; init; }
    public required TimeSpan Duration { get; init; }
}
