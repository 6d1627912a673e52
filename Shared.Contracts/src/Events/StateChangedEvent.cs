/*
 * Session event recording a session state transition, with both the previous and new states.
 */
using Shared.Contracts.Sessions;

namespace Shared.Contracts.Events;

public sealed record StateChangedEvent : SessionEvent
{
    public override string EventType => "StateChanged";
    public required SessionState FromState { get; init; }
    public required SessionState ToState { get; init; }
}
