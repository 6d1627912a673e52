/*
 * Session event with no payload beyond the shared base fields.
 */
namespace Shared.Contracts.Events;

public sealed record HeartbeatEvent : SessionEvent
{
    public override string EventType => "Heartbeat";
}
