/*
 * Session event recording that a session ended, with its end reason.
 */
using Shared.Contracts.Sessions;

namespace Shared.Contracts.Events;

public sealed record SessionEndedEvent : SessionEvent
{
    public override string EventType => "SessionEnded";
    public required SessionEndReason Reason { get; init; }
}
