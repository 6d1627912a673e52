/*
 * Session event reporting a fault by code, message and severity, and flagging whether the session
 * was terminated.
 */
namespace Shared.Contracts.Events;

public sealed record FaultRaisedEvent : SessionEvent
{
    public override string EventType => "FaultRaised";
    public required string FaultCode { get; init; }
    public required string Message { get; init; }
    public required FaultSeverity Severity { get; init; }
    public required bool SessionTerminated { get; init; }
}
