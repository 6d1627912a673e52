namespace Shared.Contracts.Sessions;

/// <summary>
/// Session lifecycle; Draining sits between Active and Ended while the session winds down.
/// </summary>
public enum SessionState
{
    Pending,
    Ready,
    Active,
    Draining,
    Ended,
}
